/*
 * Shows the apps with pending updates, lets the user start them one at a time or all at once
 * (optionally under a single administrator approval), and reports each job's progress. Refresh is
 * the entry point: a Progress change only restyles rows already recorded in _jobRows, while any
 * other change rebuilds the headline, the problem card, the activity rows and both lists.
 * BuildActivity is the only place that fills _jobRows, so a progress refresh reaches only jobs
 * present at the last full rebuild. Every start goes through Start, which skips apps that already
 * have an active job, asks about running apps, then hands the rest to Engine.Enqueue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;
using static Evergreen.Core.JobState;

namespace Evergreen.Ui;

/// <summary>Apps with updates waiting: start them, and see what is happening.</summary>
public sealed class UpdatesPage : PageBase
{
    /// <summary>
    /// The three stat tiles are rewritten by Headline on every Tick and on every full Refresh.
    /// </summary>
    readonly Stat _waiting = new("Updates waiting");
    readonly Stat _upToDate = new("Apps up to date");
    readonly Stat _checked = new("Last checked");
    readonly Button _check = Kit.Ghost("Check now");
    readonly Button _all = new(){Content = "Update all"};
    readonly Button _allAdmin = Kit.Ghost("Update all (one admin prompt)");
    /// <summary>
    /// Shared message line: the Check now button and Start clear it, and Headline writes check
    /// errors or snapshot warnings into it through Say.
    /// </summary>
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly StackPanel _problemBody = new();
    readonly StackPanel _activity = new();
    readonly StackPanel _list = new();
    readonly StackPanel _held = new();
    readonly Border _problem, _activityCard, _listCard, _heldCard;
    /// <summary>
    /// Maps each job shown under Activity to its row controls, so progress can be redrawn in place
    /// without rebuilding the rows; BuildActivity clears and refills it.
    /// </summary>
    readonly Dictionary<Job, (TextBlock status, Meter meter, TextBlock cancel)> _jobRows = new();

    public override string Title => "Updates";

    public UpdatesPage()
    {
        // Clearing the note first matters because Headline writes a snapshot warning only into an
        // empty note.
        _check.Click += async (_, __) => { _note.Text = ""; await Engine.CheckAsync("manual"); };

        // Both buttons pass the whole update list; Start drops apps that already have an active
        // job.
        _all.Click += async (_, __) => await Start(Engine.Updates, false);
        _allAdmin.Click += async (_, __) => await Start(Engine.Updates, true);
        _allAdmin.ToolTip = "Windows asks for an administrator once, then every update runs under that one approval. Use it when several apps would each ask.";

        _problem = Kit.Card(_problemBody, 20);

        var caption = Kit.Caption("Activity");
        // The link is docked right and added before the caption, so the caption, as the
        // DockPanel's last child, fills the remaining width.
        var clear = Kit.Link("Clear finished", () => Engine.ClearFinished(), 12.5);
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        var head = new DockPanel();
        DockPanel.SetDock(clear, Dock.Right);
        head.Children.Add(clear);
        head.Children.Add(caption);
        _activityCard = Kit.Card(Kit.Stack(0, head, _activity), 16);

        _listCard = Kit.Card(_list, 16);
        _heldCard = Kit.Titled("Held back by your rules", _held);

        Content = Kit.Stack(14, _problem, Kit.Tiles(_waiting, _upToDate, _checked),
            Kit.Bar(Kit.Inline(0, _all, Gap(_allAdmin)), _note, _check),
            _activityCard, _listCard, _heldCard);
    }

    static UIElement Gap(FrameworkElement e) { e.Margin = new(10, 0, 0, 0); return e; }

    /// <summary>
    /// Shown forces a full rebuild, while Tick only refreshes the headline so the "Last checked"
    /// age keeps advancing.
    /// </summary>
    public override void Shown() => Refresh(Change.List);
    public override void Tick() => Headline();

    public override void Refresh(Change what)
    {
        // On the progress path, jobs added or removed since the last full rebuild stay unseen
        // until a non-progress Refresh.
        if (what == Change.Progress) { foreach (var (job, (status, meter, cancel)) in _jobRows) ShowJob(job, status, meter, cancel); return; }
        Headline();
        BuildProblem();
        BuildActivity();
        BuildList();
    }

    void Headline()
    {
        var snap = Engine.Snap;
        var updates = Engine.Updates.Count;
        var held = Engine.Held.Count;
        var managed = snap.Apps.Count(a => a.Tracked);
        // A snapshot timestamp of zero is treated as "never checked", and the tiles then show a
        // dash.
        var never = snap.Ts == 0;

        // Example: 3 updates and 2 held gives "3" with "and 2 held back by your rules", in the
        // accent colour because the count is above zero.
        _waiting.Set(never ? "–" : updates.ToString(), held == 0 ? null : $"and {held} held back by your rules",
            updates > 0 ? Kit.Accent : null);
        _upToDate.Set(never ? "–" : Engine.UpToDate.ToString(), never ? null : $"of {managed} that winget can manage");
        // "Checking…" takes precedence over "Never"; the subtitle gives the snapshot's local time
        // only once a check exists.
        _checked.Set(Engine.Checking ? "Checking…" : never ? "Never" : Fmt.Ago(Fmt.Now - snap.Ts),
            never ? null : Fmt.Local(snap.Ts).ToString("ddd d MMM, HH:mm"));

        var ready = Engine.Status.Ok && !Engine.Checking;
        _check.IsEnabled = !Engine.Checking;
        // The bulk buttons enable only while winget is OK, no check is running, and at least one
        // update has no active job, since Start would skip every other app anyway.
        _all.IsEnabled = _allAdmin.IsEnabled = ready && Engine.Updates.Any(a => Engine.ActiveJob(a) is null);
        // Example: 1 update reads "Update all" and 4 updates read "Update all 4".
        _all.Content = updates > 1 ? $"Update all {updates}" : "Update all";

        // A check error wins and is shown only while winget is OK, because otherwise the problem
        // card explains the failure. The snapshot warning never overwrites text already in the
        // note.
        if (Engine.CheckError != "" && Engine.Status.Ok) Say(Engine.CheckError, true);
        else if (snap.Warning != "" && _note.Text == "") Say(snap.Warning, true);
    }

    void Say(string text, bool problem)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Watch : Kit.Dim;
    }

    void BuildProblem()
    {
        var status = Engine.Status;
        // The card is hidden when winget is OK; otherwise its body is rebuilt from the current
        // status on every full refresh.
        _problem.Visibility = status.Ok ? Visibility.Collapsed : Visibility.Visible;
        if (status.Ok) return;

        var store = new Button {Content = "Open App Installer in the Microsoft Store"};
        // Tries the Store link first and falls back to the web page only when Kit.Open reports
        // failure.
        store.Click += (_, __) => { if (!Kit.Open(Winget.StoreUri)) Kit.Open(Winget.StoreWeb); };
        var retry = Kit.Ghost("Check again");
        retry.Click += async (_, __) => await Engine.CheckAsync("manual");

        _problemBody.Children.Clear();
        _problemBody.Children.Add(Kit.Stack(10,
            Kit.T(status.Problem == "missing" ? "Windows Package Manager is not installed" :
                  status.Problem == "old" ? "Windows Package Manager is too old" : "Windows Package Manager is not answering",
                16, Kit.Watch, bold: true),
            Kit.T(status.Message, 13.5, wrap: true),
            Kit.T("winget is part of \"App Installer\", a free app from Microsoft. Install or update it from the Microsoft Store, then choose Check again. Evergreen does not install it for you.",
                13, Kit.Dim, wrap: true),
            Kit.Inline(10, store, retry)));
    }

    void BuildActivity()
    {
        var jobs = Engine.Jobs;
        // Rows are rebuilt from scratch, so the map is cleared at the same time to stay in step
        // with the visible rows.
        _jobRows.Clear();
        _activity.Children.Clear();
        _activityCard.Visibility = jobs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        for (var i = 0; i < jobs.Count; i++)
        {
            var job = jobs[i];
            var grid = new Grid {Margin = new(0, i == 0 ? 0 : 10, 0, 0)};
            // Columns: a 42-px icon, then name and version and then status, which share the
            // remaining width 2.2 to 3.4, then a 130-px meter and a 64-px cancel link.
            grid.ColumnDefinitions.Add(new() {Width = new(42)});
            grid.ColumnDefinitions.Add(new() {Width = new(2.2, GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new() {Width = new(3.4, GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new() {Width = new(130)});
            grid.ColumnDefinitions.Add(new() {Width = new(64)});

            FrameworkElement icon = AppIcons.For(job.App, 30);
            icon.HorizontalAlignment = HorizontalAlignment.Left;

            var what = Kit.T(job.App.Name, 13.5, bold: true);
            // Jobs of kind "install" come from an imported list and have no version pair, so they
            // show a fixed phrase instead.
            var detail = Kit.T(job.Kind == "install" ? "Installing from an imported list" : $"{job.App.Installed}  →  {job.App.Available}", 12, Kit.Dim);
            var who = Kit.Stack(1, what, detail);

            var status = Kit.T("", 12.5, Kit.Dim, wrap: true);
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Margin = new(10, 0, 10, 0);

            var meter = new Meter();
            meter.VerticalAlignment = VerticalAlignment.Center;

            var cancel = Kit.Link("Cancel", () => Engine.Cancel(job), 12.5);
            cancel.HorizontalAlignment = HorizontalAlignment.Right;
            cancel.VerticalAlignment = VerticalAlignment.Center;

            Place(grid, icon, 0);
            Place(grid, who, 1);
            Place(grid, status, 2);
            Place(grid, meter, 3);
            Place(grid, cancel, 4);
            _activity.Children.Add(grid);
            _jobRows[job] = (status, meter, cancel);
            // The current state is applied at once, so a new row is not blank until the next
            // progress refresh.
            ShowJob(job, status, meter, cancel);
        }
    }

    /// <summary>
    /// Sets the column and row, and a span only when it is above one.
    /// </summary>
    static void Place(Grid g, UIElement e, int col, int row = 0, int span = 1)
    {
        Grid.SetColumn(e, col); Grid.SetRow(e, row);
        if (span > 1) Grid.SetColumnSpan(e, span);
        g.Children.Add(e);
    }

    static void ShowJob(Job job, TextBlock status, Meter meter, TextBlock cancel)
    {
        // Jobs in an elevated batch get different wording while installing.
        var admin = job.ElevatedBatch is not null;

        (string text, System.Windows.Media.SolidColorBrush color) = job.State switch
        {
            Queued => (job.Message != "" ? job.Message : "Waiting its turn", Kit.Dim),
            Starting => ("Starting…", Kit.Fg),
            Downloading => (double.IsNaN(job.Progress)
                ? "Downloading…"
                : $"Downloading  {job.Progress * 100:0}%  of {Fmt.Size(job.BytesTotal)}", Kit.Fg),
            Installing => (admin ? "Updating as administrator…" : "Installing…  Windows may ask for an administrator.", Kit.Fg),
            Done => (job.Message, Kit.Good),
            Failed => (job.Message, Kit.Bad),
            _ => (job.Message, Kit.Dim),
        };

        // Progress is a 0–1 fraction, with NaN meaning an unknown total; for example, 0.42 shows
        // "Downloading  42%" and the total size. A queued job shows its own message when it has
        // one.
        status.Text = text;
        status.Foreground = color;
        // Hidden rather than Collapsed, so the fixed meter column keeps its place in the row.
        meter.Visibility = job.State is Starting or Downloading or Installing
            ? Visibility.Visible : Visibility.Hidden;
        // The meter follows the download percentage (0 while unknown), sits full and grey while
        // installing, and is otherwise 0.
        meter.Set(job.State == Downloading ? double.IsNaN(job.Progress) ? 0 : job.Progress * 100
                 : job.State == Installing ? 100 : 0, job.State == Installing ? Kit.Grey : null);
        // Cancelling is offered only for queued jobs whose cancellation has not already been
        // requested.
        cancel.Visibility = job.State == Queued && !job.CancelRequested ? Visibility.Visible : Visibility.Hidden;
    }

    /// <summary>
    /// The same six columns serve the header, update rows and held rows so they line up: a 42-px
    /// icon, app 3.0*, versions 2.6*, source 1.1*, download 0.9*, and a 104-px button.
    /// </summary>
    static Grid RowGrid()
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new() {Width = new(42)});
        g.ColumnDefinitions.Add(new() {Width = new(3.0, GridUnitType.Star)});
        g.ColumnDefinitions.Add(new() {Width = new(2.6, GridUnitType.Star)});
        g.ColumnDefinitions.Add(new() {Width = new(1.1, GridUnitType.Star)});
        g.ColumnDefinitions.Add(new() {Width = new(0.9, GridUnitType.Star)});
        g.ColumnDefinitions.Add(new() {Width = new(104)});
        return g;
    }

    void BuildList()
    {
        _list.Children.Clear();
        var updates = Engine.Updates;
        var snap = Engine.Snap;
        // When winget is broken and nothing has ever been checked, only the problem card is
        // visible.
        _listCard.Visibility = Engine.Status.Ok || snap.Ts != 0 ? Visibility.Visible : Visibility.Collapsed;

        if (updates.Count == 0)
        {
            // The empty-list wording depends on state: never checked (checking now or not),
            // checked with tracked apps, or checked with no app winget can manage.
            var text = snap.Ts == 0
                ? Engine.Checking ? "Looking at what is installed…" : "Not checked yet. Choose Check now."
                : snap.Apps.Any(a => a.Tracked) ? "Everything winget can manage is up to date."
                : "winget does not manage any of the programs on this PC, so there is nothing to update. They are all listed under Installed.";
            _list.Children.Add(Kit.T(text, 13.5, Kit.Dim, wrap: true));
        }
        else
        {
            var header = RowGrid();
            var names = new[] {"", "App", "Installed  →  new version", "Source", "Download", ""};
            // Only columns 1–4 get labels; the icon and button columns stay blank.
            for (var i = 1; i < 5; i++) Place(header, Kit.T(names[i], 11.5, Kit.Dim, bold: true), i);
            _list.Children.Add(header);

            foreach (var app in updates)
            {
                // A rule goes before every row, including the first, which separates it from the
                // header.
                _list.Children.Add(Kit.Rule());
                _list.Children.Add(UpdateRow(app));
            }
        }

        _held.Children.Clear();
        var held = Engine.Held;
        _heldCard.Visibility = held.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        for (var i = 0; i < held.Count; i++)
        {
            // Each held entry pairs the app with the rule holding it back.
            var (app, rule) = held[i];
            var row = RowGrid();
            row.Margin = new(0, i == 0 ? 0 : 10, 0, 0);
            FrameworkElement heldIcon = AppIcons.For(app, 30);
            heldIcon.HorizontalAlignment = HorizontalAlignment.Left;
            Place(row, heldIcon, 0);
            Place(row, Centre(Kit.T(app.Name, 13.5, bold: true)), 1);
            Place(row, Centre(Kit.T($"{app.Installed}  →  {app.Available}", 12.5, Kit.Dim)), 2);

            var what = Centre(Kit.T(rule.Describe(), 12.5, Kit.Watch));
            // The rule's description spans the source and download columns.
            Place(row, what, 3, span: 2);

            // The label follows the rule kind: "pin" gives Unpin, "skip" gives Stop skipping, and
            // any other kind gives Stop ignoring. Removal is by rule Id.
            var undo = Kit.Link(rule.Kind == "pin" ? "Unpin" : rule.Kind == "skip" ? "Stop skipping" : "Stop ignoring", () => Engine.RemoveRule(rule.Id), 12.5);
            undo.HorizontalAlignment = HorizontalAlignment.Right;
            Place(row, Centre(undo), 5);

            _held.Children.Add(row);
        }
    }

    static T Centre<T>(T e) where T : FrameworkElement { e.VerticalAlignment = VerticalAlignment.Center; return e; }

    UIElement UpdateRow(AppInfo app)
    {
        var row = RowGrid();
        // Row 0 holds the name, versions and button, row 1 the details and controls, and row 2 an
        // optional caveat.
        row.RowDefinitions.Add(new() {Height = GridLength.Auto});
        row.RowDefinitions.Add(new() {Height = GridLength.Auto});
        row.RowDefinitions.Add(new() {Height = GridLength.Auto});

        FrameworkElement icon = AppIcons.For(app, 30);
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 2, 0, 0);
        // The icon and the Update button both span rows 0 and 1.
        Grid.SetRowSpan(icon, 2);
        Place(row, icon, 0);

        Place(row, Kit.T(app.Name, 14, bold: true), 1);

        var version = new TextBlock {FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(8, 1, 0, 0)};
        // An unknown installed version displays as "Unknown" instead of the raw string.
        version.Inlines.Add(new System.Windows.Documents.Run(app.UnknownVersion ? "Unknown" : app.Installed) {Foreground = Kit.Dim});
        version.Inlines.Add(new System.Windows.Documents.Run("  →  ") {Foreground = Kit.Faint});
        version.Inlines.Add(new System.Windows.Documents.Run(app.Available) {Foreground = Kit.Fg, FontWeight = FontWeights.SemiBold});
        Place(row, version, 2);

        var source = Kit.T(Kit.SourceName(app.Source), 12.5, Kit.Dim);
        source.Margin = new(8, 2, 0, 0);
        Place(row, source, 3);

        // An unknown size shows a dash, with a tooltip explaining why.
        var size = Kit.T(app.Size is { } b ? Fmt.Size(b) : "–", 12.5, Kit.Dim);
        size.Margin = new(8, 2, 0, 0);
        size.ToolTip = app.Size is null ? "The size is not known until the download starts." : null;
        Place(row, size, 4);

        // The button reflects the app's active job ("Queued" or "Updating") and stays disabled
        // while a job exists or winget is not OK.
        var job = Engine.ActiveJob(app);
        var one = new Button
        {
            Content = job is null ? "Update" : job.State == Queued ? "Queued" : "Updating",
            IsEnabled = job is null && Engine.Status.Ok,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 96,
        };
        // A single app, never elevated.
        one.Click += async (_, __) => await Start(new[] {app}, false);
        Grid.SetRowSpan(one, 2);
        Place(row, one, 5);

        // Details and the quiet ways out of an update, on their own line.
        var detail = Kit.Dotted(
            app.Publisher == "" ? null : Kit.T(app.Publisher, 12.5, Kit.Dim),
            app.ReleaseNotesUrl == "" ? null : Kit.Link("Release notes", () => Kit.Open(app.ReleaseNotesUrl), 12.5),
            app.Homepage == "" ? null : Kit.Link("Homepage", () => Kit.Open(app.Homepage), 12.5));
        detail.Margin = new(0, 4, 0, 0);
        Place(row, detail, 1, 1);

        if (NeedsAdmin(app))
        {
            var admin = Tip(Kit.T("Needs admin", 12.5, Kit.Faint), "Windows will ask for an administrator when this update installs.");
            admin.Margin = new(8, 4, 0, 0);
            Place(row, admin, 4, 1);
        }

        var controls = Kit.Dotted(
            Kit.Link("Skip this version", () => Engine.SetRule(app, "skip"), 12.5),
            Kit.Link("Ignore this app", () => Engine.SetRule(app, "ignore"), 12.5),
            app.UnknownVersion ? null : Kit.Link($"Pin to {app.Installed}", () => Engine.SetRule(app, "pin"), 12.5));
        controls.Margin = new(8, 4, 0, 0);
        // Controls sit under the versions and span the version and source columns.
        Place(row, controls, 2, 1, 2);

        if (app.Caveat != "")
        {
            var caveat = Kit.T(app.Caveat, 12.5, Kit.Watch, wrap: true);
            caveat.Margin = new(0, 6, 0, 0);
            // A caveat takes row 2 and spans columns 1 through 5.
            Place(row, caveat, 1, 2, 5);
        }
        return row;
    }

    static T Tip<T>(T e, string tip) where T : FrameworkElement { e.ToolTip = tip; return e; }

    /// <summary>
    /// Example: Elevation "", Scope "System" and Source "winget" gives true; the same with Source
    /// "msstore" gives false. An explicit "Required" or "SelfElevates" is always true.
    /// </summary>
    static bool NeedsAdmin(AppInfo app) =>
        app.Elevation is "Required" or "SelfElevates"
        || (app.Elevation == "" && app.Scope == "System" && app.Source != "msstore");

    /// <summary>Warns before an update touches an app that is already running.</summary>
    async Task Start(IReadOnlyList<AppInfo> apps, bool elevated)
    {
        // Start does nothing while winget is not OK.
        if (!Engine.Status.Ok) return;

        var chosen = new List<AppInfo>();
        var window = Window.GetWindow(this);
        // Apps with an active job are skipped. The running-process lookup runs off the UI thread,
        // and each app is awaited in turn, so at most one dialog is open at a time.
        foreach (var app in apps.Where(a => Engine.ActiveJob(a) is null))
        {
            var running = await Task.Run(() => Local.RunningFrom(app));
            if (running.Count == 0) { chosen.Add(app); continue; }

            // Multi-app choices are 0 skip, 1 update anyway, 2 cancel everything; single-app
            // choices are 0 don't update, 1 update anyway.
            var choice = Ask.Show(window, $"{app.Name} is running",
                $"{app.Name} is open right now ({string.Join(", ", running)}).\n\nUpdating it while it runs may close it without saving, fail, or only take effect after a restart. Close it first if you can.",
                apps.Count > 1 ? new[] {"Skip " + app.Name, "Update it anyway", "Cancel everything"} : new[] {"Don't update", "Update it anyway"});
            // With a single app, any answer other than 1 leaves nothing chosen. With several apps,
            // any value other than 0 or 1 abandons the whole batch.
            if (choice == 1) chosen.Add(app);
            else if (choice == 0 || apps.Count == 1) continue;
            else return;
        }
        // If every app was skipped or already running a job, nothing is enqueued and the note
        // keeps its text.
        if (chosen.Count == 0) return;

        _note.Text = "";
        Engine.Enqueue(chosen, elevated, false, "update");
    }
}
