/*
 * Shows past update runs from App.Data.History for a chosen period, with tiles counting runs,
 * successes and failures. The range pills, Shown and Refresh(Change.Jobs) all call Build, which
 * loads the history again and redraws the tiles and rows from scratch. Each drawn entry is a
 * separator plus a two-row grid: the outcome line, then any message and error codes underneath.
 * Export calls Load again, so the CSV covers the same period without the on-screen row cap.
 */
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;

namespace Evergreen.Ui;

/// <summary>Everything Evergreen has run, with the winget error for anything that failed.</summary>
public sealed class HistoryPage : PageBase
{
    public override string Title => "History";
    /// <summary>
    /// Limits only the rows drawn on screen; the tiles and the CSV export use the full loaded list.
    /// </summary>
    const int MaxRows = 300;

    readonly Stat _run = new("Updates run", 24), _ok = new("Succeeded", 24), _failed = new("Failed", 24);
    readonly StackPanel _rows = new();
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good), _more = Kit.T("", 12, Kit.Faint);
    /// <summary>
    /// Period in days; 0 means "All", with no lower bound on the timestamp.
    /// </summary>
    int _days = 30;

    public HistoryPage()
    {
        var export = Kit.Ghost("Export to CSV");
        export.Click += (_, _) => Kit.RunExport(_note, "evergreen-history", "csv", "CSV file", "updates", f => Export.History(Load(), f));

        var range = Kit.Pills(new[] { ("30 days", 30), ("1 year", 365), ("All", 0) }, _days, v => { _days = v; Build(); });

        Content = Kit.Stack(14,
            Kit.Bar(range, _note, export),
            Kit.Tiles(_run, _ok, _failed),
            Kit.Titled("Every update Evergreen ran", Kit.Stack(10, _rows, _more)));
    }

    /// <summary>
    /// The start is Fmt.Now minus 86400 per day, so 30 days gives Fmt.Now - 2,592,000; with _days 0
    /// the start is 0. The very large upper bound leaves the end open.
    /// </summary>
    List<HistoryRow> Load() => App.Data.History(_days == 0 ? 0 : Fmt.Now - _days * 86400L, long.MaxValue / 2);

    public override void Shown() { _note.Text = ""; Build(); }
    public override void Refresh(Change what) { if (what == Change.Jobs) Build(); }

    void Build()
    {
        var all = Load();
        // Anything whose Result is not exactly "ok" is counted as failed below, including
        // unexpected result values.
        int ok = all.Count(r => r.Result == "ok");
        // Subtitle by period: 0 gives "since Evergreen was installed", 365 gives "in the last
        // year", 30 gives "in the last 30 days".
        _run.Set(all.Count.ToString("N0"), _days == 0 ? "since Evergreen was installed" : "in the last " + (_days == 365 ? "year" : _days + " days"), null);
        _ok.Set(ok.ToString("N0"), null, ok > 0 ? Kit.Good : null);
        _failed.Set((all.Count - ok).ToString("N0"), null, all.Count - ok > 0 ? Kit.Bad : null);

        _rows.Children.Clear();
        // The column header is added only when there is at least one entry, so an empty period
        // shows just this message.
        if (all.Count == 0) { _rows.Children.Add(Kit.T("No updates have been run in this period.", 12.5, Kit.Faint)); }
        else
        {
            var head = RowGrid();
            var heads = new[] { "Date", "App", "From  →  to", "Result" };
            for (int c = 0; c < heads.Length; c++) { var h = Kit.T(heads[c], 11.5, Kit.Dim, true); Grid.SetColumn(h, c); head.Children.Add(h); }
            _rows.Children.Add(head);
        }

        // Draws only the first MaxRows entries in the order Load returns them.
        foreach (var r in all.Take(MaxRows))
        {
            // A separator goes before every entry, including the first, so one also sits between
            // the header and the first row.
            _rows.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 8, 0, 8) });
            var g = RowGrid();
            // Two rows: the line itself, then the winget error underneath it. Spanning the last three columns keeps
            // the error readable instead of squeezing it into a single column.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            bool good = r.Result == "ok";
            // Local helper that places an element at a column and row with a column span,
            // defaulting to row 0 and span 1.
            void cell(FrameworkElement e, int col, int row = 0, int span = 1) { Grid.SetColumn(e, col); Grid.SetRow(e, row); Grid.SetColumnSpan(e, span); g.Children.Add(e); }
            cell(Kit.T(Fmt.Local(r.Ts).ToString("d MMM yyyy, HH:mm"), 12.5, Kit.Dim), 0);
            cell(Kit.T(r.Name, 13, null, true), 1);
            // An install with an empty ToVersion shows just "Installed" because TrimEnd removes
            // the trailing space.
            cell(Kit.T(r.Kind == "install" ? ("Installed " + r.ToVersion).TrimEnd() : r.FromVersion + "  →  " + r.ToVersion, 12.5, Kit.Dim), 2);

            // The first flag is the outcome, and optional qualifiers follow, for example "Updated
            // ·  as administrator  ·  automatic".
            var flags = new List<string> { good ? (r.Kind == "install" ? "Installed" : "Updated") : "Failed" };
            if (r.Elevated) flags.Add("as administrator");
            if (r.Auto) flags.Add("automatic");
            cell(Kit.T(string.Join("  ·  ", flags), 12.5, good ? Kit.Good : Kit.Bad, true), 3);

            string codes = Errors.Codes(r.Code, r.InstallerCode);
            // Codes are appended in parentheses only when Errors.Codes returns a non-empty string.
            string msg = r.Message + (codes == "" ? "" : " (" + codes + ")");
            // The second grid row stays empty when there is no message or code. Successful rows
            // that do have text show it dimmed rather than in the failure colour.
            if (msg.Trim() != "")
            {
                FrameworkElement text = Kit.T(msg, 12.5, good ? Kit.Dim : Kit.Bad, false, true);
                text.Margin = new Thickness(0, 4, 0, 0);
                cell(text, 1, 1, 3);
            }

            _rows.Children.Add(g);
        }

        // With 450 entries this reads "Showing the latest 300 of 450…". The line is collapsed when
        // empty so it leaves no gap.
        _more.Text = all.Count > MaxRows ? $"Showing the latest {MaxRows} of {all.Count:N0}. Export to CSV for all of them." : "";
        _more.Visibility = _more.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The header and every entry share these four star-sized columns, so the columns line up down
    /// the list.
    /// </summary>
    static Grid RowGrid() => new()
    {
        ColumnDefinitions =
        {
            new() { Width = new GridLength(1.3, GridUnitType.Star) },
            new() { Width = new GridLength(2.2, GridUnitType.Star) },   // app
            new() { Width = new GridLength(2.2, GridUnitType.Star) },   // versions
            new() { Width = new GridLength(1.8, GridUnitType.Star) },   // result
        },
    };
}
