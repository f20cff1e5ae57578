/*
 * Lists installed programs from Engine.Snap, narrowed by a filter pill and a search box, and gives
 * tracked programs their rule actions. Typing restarts a 220 ms timer, so Build runs once after a
 * pause; the filter pills, Shown and Refresh(Change.List) rebuild at once. Build redraws every row
 * from the current snapshot, and AppRow lays each program into the same six-column grid the header
 * uses. Import compares a chosen list with the snapshot, asks for consent, then queues the missing
 * apps through Engine.Enqueue and switches to the Updates page.
 */
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;

namespace Evergreen.Ui;

/// <summary>Every installed program from the registry. Tracked programs show the rule that applies to them, one click away.</summary>
public sealed class InstalledPage : PageBase
{
    public override string Title => "Installed";

    /// <summary>
    /// These values match the filter pill values and the switch in Build.
    /// </summary>
    int _filter; // 0 all, 1 tracked, 2 untracked, 3 update available

    readonly TextBox _search = new() { Width = 260, TextAlignment = TextAlignment.Left };
    /// <summary>
    /// Placeholder text overlaid on the search box in the same grid cell; it is made click-through
    /// in the constructor so clicks reach the TextBox.
    /// </summary>
    readonly TextBlock _hint = Kit.T("Search by name, publisher or id", 13, Kit.Faint);
    readonly TextBlock _count = Kit.T("", 12.5, Kit.Dim);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, true);
    readonly StackPanel _rows = new();
    /// <summary>
    /// Delay timer that batches keystrokes into a single rebuild.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(220) };

    public InstalledPage()
    {
        _hint.IsHitTestVisible = false;
        _hint.Margin = new Thickness(11, 0, 0, 0);
        _hint.VerticalAlignment = VerticalAlignment.Center;

        var field = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        field.Children.Add(_search);
        field.Children.Add(_hint);
        // Stop then Start resets the countdown, so typing "fire" quickly causes one Build 220 ms
        // after the last key.
        _search.TextChanged += (_, _) => { _hint.Visibility = _search.Text == "" ? Visibility.Visible : Visibility.Collapsed; _typing.Stop(); _typing.Start(); };
        // Stopping first makes the timer fire once per pause instead of repeating.
        _typing.Tick += (_, _) => { _typing.Stop(); Build(); };

        var filter = Kit.Pills(new[] { ("All", 0), ("Managed by winget", 1), ("Not tracked", 2), ("Update available", 3) }, _filter, v => { _filter = v; Build(); });

        var export = Kit.Ghost("Export to CSV");
        var appList = Kit.Ghost("Export app list");
        var import = Kit.Ghost("Import app list");
        export.Click += (_, _) => Kit.RunExport(_note, "evergreen-installed", "csv", "CSV file", "apps", f => Export.Installed(Engine.Snap.Apps, f));
        appList.Click += (_, _) => Kit.RunExport(_note, "evergreen-app-list", "json", "App list", "apps that winget can install on another PC", f => Export.AppList(Engine.Snap, f));
        appList.ToolTip = "Saves the apps winget manages as a list. Import it in Evergreen on another PC, or run \"winget import\" there, to install the same set.";
        import.Click += (_, _) => Import();
        import.ToolTip = "Reads an app list and installs, through winget, the apps in it that this PC does not have.";

        var head = RowGrid();
        var heads = new[] { "", "App", "Version", "Installed on", "Managed by", "" };
        // Only columns 1 to 4 get headings; the icon and action columns have empty titles and are
        // skipped.
        for (int c = 1; c < 5; c++)
        {
            var h = Kit.T(heads[c], 11.5, Kit.Dim, true);
            Grid.SetColumn(h, c);
            head.Children.Add(h);
        }

        Content = Kit.Stack(14,
            Kit.Bar(field, _note, export, appList, import),
            filter,
            Kit.Card(Kit.Stack(0, _count, Gap(head, 12), _rows), 16));
    }

    /// <summary>
    /// Sets a top margin and returns the same element, so it can be used inline.
    /// </summary>
    static T Gap<T>(T e, double top) where T : FrameworkElement { e.Margin = new Thickness(0, top, 0, 0); return e; }

    // Icon, name, version, date, where it comes from, and what applies to it.
    static Grid RowGrid() => new()
    {
        ColumnDefinitions =
        {
            new() { Width = new GridLength(42) },            // icon
            new() { Width = new GridLength(3.2, GridUnitType.Star) },
            new() { Width = new GridLength(1.5, GridUnitType.Star) },
            new() { Width = new GridLength(1.1, GridUnitType.Star) },
            new() { Width = new GridLength(2.2, GridUnitType.Star) },
            new() { Width = new GridLength(110) },
        },
    };

    public override void Shown() { _note.Text = ""; Build(); }
    public override void Refresh(Change what) { if (what == Change.List) Build(); }

    void Build()
    {
        var snap = Engine.Snap;
        string q = _search.Text.Trim();
        // Applies the filter first, then the search: name and publisher match case-insensitively
        // under the current culture, id ordinally ignoring case. An empty query keeps everything.
        var shown = snap.Apps.Where(a => _filter switch { 1 => a.Tracked, 2 => !a.Tracked, 3 => a.HasUpdate, _ => true })
                             .Where(a => q == "" || a.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || a.Publisher.Contains(q, StringComparison.CurrentCultureIgnoreCase) || a.Id.Contains(q, StringComparison.OrdinalIgnoreCase))
                             .ToList();
        // Counted over the whole snapshot, not the filtered list, so the totals stay fixed while
        // filtering.
        int tracked = snap.Apps.Count(a => a.Tracked);

        // A snapshot timestamp of 0 means no check has finished yet. The "showing N" part appears
        // only when the filter or search hides some programs.
        _count.Text = snap.Ts == 0 ? (Engine.Checking ? "Looking at what is installed…" : "Not checked yet.")
            : $"{snap.Apps.Count} programs installed  ·  {tracked} managed by winget  ·  {snap.Apps.Count - tracked} not tracked"
              + (shown.Count != snap.Apps.Count ? $"  ·  showing {shown.Count}" : "");

        _rows.Children.Clear();
        foreach (var app in shown)
        {
            _rows.Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 8, 0, 8) });
            _rows.Children.Add(AppRow(app));
        }
    }

    static UIElement AppRow(AppInfo app)
    {
        var g = RowGrid();
        void put(FrameworkElement e, int col) { e.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(e, col); g.Children.Add(e); }

        var icon = AppIcons.For(app, 28);
        icon.HorizontalAlignment = HorizontalAlignment.Left;               // not stretched across the whole cell
        put(icon, 0);

        // Tracked apps show publisher and id, skipping empty parts; for example an empty publisher
        // with id "A.B" gives just "A.B". Untracked apps show only the publisher.
        var sub = app.Tracked ? string.Join("  ·  ", new[] { app.Publisher, app.Id }.Where(s => s != "")) : app.Publisher;
        // When there is no subtitle the name stands alone instead of in a two-line stack.
        put(sub == "" ? Kit.T(app.Name, 13.5, null, true) : Kit.Stack(1, Kit.T(app.Name, 13.5, null, true), Kit.T(sub, 12, Kit.Dim)), 1);
        put(Kit.T(app.UnknownVersion ? "Unknown" : app.Installed, 12.5, Kit.Dim), 2);
        put(Kit.T(app.InstalledOn == 0 ? "–" : Fmt.Local(app.InstalledOn).ToString("d MMM yyyy"), 12.5, Kit.Dim), 3);

        // Rules are looked up only for tracked apps; untracked ones never get rule actions.
        var rule = app.Tracked ? Engine.RuleFor(app.Id) : null;
        if (!app.Tracked)
        {
            var note = Kit.T("Not tracked", 12.5, Kit.Faint);
            note.ToolTip = "winget found no package in its catalogues that matches this program, so it cannot check or update it.";
            put(note, 4);
        }
        else
        {
            // Order of precedence: an existing rule's description, then an available update, else
            // "Up to date". The text colour follows the same order.
            string says = rule != null ? rule.Describe() : app.HasUpdate ? "Update available: " + app.Available : "Up to date";
            put(Kit.Stack(1, Kit.T(Kit.SourceName(app.Source), 12.5), Kit.T(says, 12, rule != null ? Kit.Watch : app.HasUpdate ? Kit.Accent : Kit.Dim)), 4);

            // With a rule, the only action is removing it. Without one, Ignore is always offered,
            // and Pin is replaced by null when the installed version is unknown.
            var act = rule != null
                ? Kit.Dotted(Kit.Link("Remove rule", () => Engine.RemoveRule(app.Id), 12.5))
                : Kit.Dotted(app.UnknownVersion ? null : Kit.Link("Pin", () => Engine.SetRule(app, "pin"), 12.5), Kit.Link("Ignore", () => Engine.SetRule(app, "ignore"), 12.5));
            act.HorizontalAlignment = HorizontalAlignment.Right;
            put(act, 5);
        }
        return g;
    }

    /// <summary>
    /// Reads an exported app list and installs, through winget, whatever is in it that this PC does not have.
    /// Nothing is installed until the list is on screen and the person has agreed to it.
    /// </summary>
    void Import()
    {
        // Comparing a list needs a successful engine status and a finished snapshot, because the
        // missing apps are worked out against Engine.Snap.
        if (!Engine.Status.Ok || Engine.Snap.Ts == 0)
        { Say("Evergreen has to finish a check before it can compare a list with this PC.", true); return; }

        var f = new Microsoft.Win32.OpenFileDialog { Filter = "App list (*.json)|*.json", Title = "Import app list" };
        // Cancelling the dialog returns without any message.
        if (f.ShowDialog() != true) return;

        List<AppInfo> missing;
        int inList;
        try
        {
            (missing, inList) = Export.ReadAppList(f.FileName, Engine.Snap);

            if (missing.Count == 0)
            {
                // An empty list and a fully installed list get different messages.
                Say(inList == 0 ? "The list has no apps in it." : $"All {inList} apps in the list are already on this PC.", false);
                return;
            }

            // One bullet per missing app: its id, its version when known, and its source name.
            var named = string.Join("\n", missing.Select(m => "•  " + m.Id + (m.Available == "" ? "" : "  " + m.Available) + "   (" + Kit.SourceName(m.Source) + ")"));
            var pick = Ask.Show(Window.GetWindow(this), "Import app list",
                $"The list has {inList} apps. {missing.Count} of them {(missing.Count == 1 ? "is" : "are")} not on this PC:\n\n{named}\n\n" +
                $"Evergreen will install {(missing.Count == 1 ? "it" : "them")} through winget, one at a time. Windows may ask for an administrator for some.", missing.Count == 1 ? "Install it" : $"Install {missing.Count} apps", "Cancel");
            // Only the first button, the install choice, goes ahead; Cancel or closing the dialog
            // stops here.
            if (pick != 0) return;

            // The missing apps are queued for install, then the page switches to Updates if a
            // navigation handler is set.
            Engine.Enqueue(missing, false, false, "install");
            Kit.Navigate?.Invoke("Updates");
        }
        catch (Exception ex) { Say("That file could not be read as an app list: " + ex.Message, true); }
    }

    /// <summary>
    /// Colours the note as a problem or a success, then shows the text.
    /// </summary>
    void Say(string text, bool problem) { _note.Foreground = problem ? Kit.Bad : Kit.Good; _note.Text = text; }
}
