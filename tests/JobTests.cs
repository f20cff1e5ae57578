using System.Text.Json;
using System.Text.Json.Nodes;
using Evergreen.Core;
using Xunit;

namespace Evergreen.Tests;

/// <summary>One test a job, through the program's own code on the winget stand-in.</summary>
public sealed class JobTests : World
{
    /// <summary>
    /// Of the snapshot's three programs only the editor has an update, and the whole snapshot is
    /// also stored in Db under "snapshot".
    /// </summary>
    [Fact]
    public void CheckFindsTheWaitingUpdate()
    {
        Start();
        Check();

        var update = Assert.Single(Engine.Updates);
        Assert.Equal(("Acme.Editor", "1.0", "2.0", "winget"), (update.Id, update.Installed, update.Available, update.Source));
        Assert.True(App("Acme.Viewer").Tracked && !App("Acme.Viewer").HasUpdate);
        Assert.False(Engine.Snap.Apps.Single(a => a.Name == "Printer Driver").Tracked);
        Assert.Equal(3, Db.GetState<Snapshot>("snapshot")!.Apps.Count);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("old")]
    public async Task MissingOrOldWingetIsToldAndNothingIsScanned(string fake)
    {
        // The fake value is set for the process before Start; the check then reports it as
        // Status.Problem and, with Snap.Ts still 0, has taken no snapshot.
        Environment.SetEnvironmentVariable("EVERGREEN_FAKE_WINGET", fake);
        Start();
        await Engine.CheckAsync("manual");

        Assert.False(Engine.Status.Ok);
        Assert.Equal(fake, Engine.Status.Problem);
        Assert.Equal(0, Engine.Snap.Ts);
    }

    [Fact]
    public void UpdatingOneAppRecordsItNotifiesAndChecksAgain()
    {
        var notices = Notices();
        Start();
        Check();
        var before = Engine.Snap;

        Engine.Enqueue([App("Acme.Editor")]);
        AfterJobs(before);

        Assert.Equal(JobState.Done, Assert.Single(Engine.Jobs).State);
        var row = Assert.Single(Db.History(0, long.MaxValue));
        Assert.Equal(("1.0", "2.0", "ok"), (row.FromVersion, row.ToVersion, row.Result));
        Assert.Equal("2.0", InstalledVersion("Acme.Editor"));
        Assert.Contains(notices, n => n.Title == "Acme Editor was updated");
        Assert.Empty(Engine.Updates);
        Assert.Equal("2.0", App("Acme.Editor").Installed);

        // A withdrawn offer: winget installs its default, the version already there, and reports success.
        Stub(s => Package(s, "Acme.Viewer")["Versions"] = new JsonArray("4.0"));
        // This check sees 3.0 installed and 4.0 offered, so the viewer gets an update; the next
        // line takes 4.0 away again before the job runs.
        Check();
        Stub(s => Package(s, "Acme.Viewer")["Versions"] = new JsonArray("3.0"));
        before = Engine.Snap;
        Engine.Enqueue([App("Acme.Viewer")]);
        AfterJobs(before);

        // Engine.Jobs still holds the editor's finished job, so the viewer's job is picked by id,
        // and the history lookup likewise filters by package.
        var stale = Engine.Jobs.Single(j => j.App.Id == "Acme.Viewer");
        Assert.Contains("still shows version 3.0", stale.Message);
        Assert.Equal(("3.0", true), (stale.App.Installed, stale.App.HasUpdate));
        Assert.Equal("3.0", Db.History(0, long.MaxValue).Single(h => h.PackageId == "Acme.Viewer").ToVersion);
    }

    [Fact]
    public void InstallerFailureOnASystemWideAppPointsAtTheOneAdminPromptBatch()
    {
        // The stub's upgrade exits with this code and reports 1603 as the installer's, leaving the
        // installed version at 1.0; with System scope the job's message points at the batch that
        // needs one admin prompt.
        var failure = unchecked((int)0x8A150006);
        Stub(s =>
        {
            Package(s, "Acme.Editor")["FailCode"] = failure;
            Package(s, "Acme.Editor")["FailInstallerCode"] = 1603;
            Installed(s, "Acme.Editor")["Scope"] = "System";
        });
        Start();
        Check();
        var before = Engine.Snap;

        Engine.Enqueue([App("Acme.Editor")]);
        AfterJobs(before);

        var job = Assert.Single(Engine.Jobs);
        Assert.Equal(JobState.Failed, job.State);
        Assert.Contains("Update all (one admin prompt)", job.Message);
        var row = Assert.Single(Db.History(0, long.MaxValue));
        Assert.Equal(("failed", failure, 1603L), (row.Result, row.Code, row.InstallerCode));
        Assert.Equal("1.0", InstalledVersion("Acme.Editor"));
    }

    [Fact]
    public void TheElevatedHelperRunsItsBatchThroughTheCommandLine()
    {
        var batch = Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(batch, "job.json"), JsonSerializer.Serialize(new[]
        {
            new Elevated.Item { Index = 0, Id = "Acme.Editor", Source = "winget", Version = "2.0" },
            new Elevated.Item { Index = 1, Id = "Acme.Viewer", Source = "winget", Version = "3.0" },
        }));
        // An empty file named cancel-1 is enough: item 1 is reported cancelled with no start
        // event, while item 0 runs.
        File.WriteAllText(Path.Combine(batch, "cancel-1"), "");

        Assert.Equal(0, Elevated.HelperMain(batch));

        // Each line of out.jsonl is one Report; after the last item comes an end report with index
        // -1, and reports[1], item 0's done event, carries its RunResult.
        var reports = File.ReadAllLines(Path.Combine(batch, "out.jsonl")).Select(l => JsonSerializer.Deserialize<Elevated.Report>(l)!).ToList();
        Assert.Equal(["0 start", "0 done", "1 cancelled", "-1 end"], reports.Select(r => $"{r.Index} {r.Event}"));
        Assert.True(reports[1].Result!.Ok);
        Assert.Equal("2.0", InstalledVersion("Acme.Editor"));
    }

    [Fact]
    public void AQueuedUpdateCanBeCancelledAndFinishedOnesCleared()
    {
        // With 4.0 offered for the viewer there are two updates, so Enqueue creates two jobs.
        Stub(s => Package(s, "Acme.Viewer")["Versions"]!.AsArray().Add("4.0"));
        Start();
        Check();
        var before = Engine.Snap;
        // While the first job starts, on the worker's own thread, the second is still queued.
        OnChange(what =>
        {
            // Both conditions are needed: right after Enqueue both jobs are queued and none is
            // starting, so the handler cancels only once the worker has begun the first, and after
            // that no queued job is left.
            if (what == Change.Jobs && Engine.Jobs.FirstOrDefault(j => j.State == JobState.Queued) is { } queued && Engine.Jobs.Any(j => j.State == JobState.Starting))
                Engine.Cancel(queued);
        });

        Engine.Enqueue([App("Acme.Editor"), App("Acme.Viewer")]);
        AfterJobs(before);

        Assert.Equal([JobState.Done, JobState.Cancelled], Engine.Jobs.Select(j => j.State));
        // The cancelled job never ran winget, so the stub still has 3.0; ClearFinished then
        // removes both the done and the cancelled job.
        Assert.Equal("3.0", InstalledVersion("Acme.Viewer"));
        Engine.ClearFinished();
        Assert.Empty(Engine.Jobs);
    }

    /// <summary>The viewer and a tool have updates waiting too.</summary>
    private void ThreeUpdates() => Stub(s =>
    {
        Package(s, "Acme.Viewer")["Versions"]!.AsArray().Add("4.0");
        // Acme.Tool goes into the first catalogue with 5.0 and 6.0; fields left out keep the stub
        // classes' defaults when the state is loaded.
        s["Catalogs"]![0]!["Packages"]!.AsArray().Add(new { Id = "Acme.Tool", Name = "Acme Tool", Versions = new[] { "5.0", "6.0" } });
        s["Installed"]!.AsArray().Add(new { LocalId = @"ARP\User\X64\Tool", PackageId = "Acme.Tool", Name = "Acme Tool", Version = "5.0" });
    });

    [Fact]
    public void RulesHoldUpdatesBackAndAreTidiedAtEachCheck()
    {
        ThreeUpdates();
        Start();
        Check();
        Assert.Equal(3, Engine.Updates.Count);

        // Each kind holds its update back: Updates becomes empty and all three apps move to Held,
        // whose order the assertion sets aside with Order().
        Engine.SetRule(App("Acme.Editor"), "skip");
        Engine.SetRule(App("Acme.Viewer"), "ignore");
        Engine.SetRule(App("Acme.Tool"), "pin");
        Assert.Empty(Engine.Updates);
        Assert.Equal(["Acme.Editor", "Acme.Tool", "Acme.Viewer"], Engine.Held.Select(h => h.App.Id).Order());

        // A newer release drops the skip; a pin follows the version Windows now has.
        Stub(s =>
        {
            Package(s, "Acme.Editor")["Versions"]!.AsArray().Add("2.1");
            Installed(s, "Acme.Tool")["Version"] = "5.5";
        });
        Check();
        Assert.Null(Engine.RuleFor("Acme.Editor"));
        // Only the editor's new release comes back; the ignore on the viewer and the pin on the
        // tool still hold.
        Assert.Equal("2.1", Assert.Single(Engine.Updates).Available);
        Assert.Equal("5.5", Engine.RuleFor("Acme.Tool")!.Version);
    }

    [Fact]
    public async Task TickQueuesTheChosenUpdatesAutomaticallyInsideTheAllowedHours()
    {
        ThreeUpdates();
        Start();
        Check();
        // The tool's automatic update to 6.0 failed before; the viewer is not chosen.
        Db.AddHistory(new HistoryRow { Ts = Fmt.Now, PackageId = "Acme.Tool", Name = "Acme Tool", ToVersion = "6.0", Result = "failed", Auto = true });
        // The window starts an hour after the current one and ends an hour later, wrapping with %
        // 24; at 23:xx it runs from 0 to 1, so the first Tick falls outside it and queues nothing.
        var hour = DateTime.Now.Hour;
        var settings = Engine.Settings;
        settings.AutoMode = "selected";
        settings.AutoApps = ["Acme.Editor", "Acme.Tool"];
        (settings.AutoFrom, settings.AutoTo) = ((hour + 1) % 24, (hour + 2) % 24);
        Db.SaveSettings(settings);

        await Engine.Tick();
        Assert.Empty(Engine.Jobs);

        // Equal bounds mean all day; Tick now queues only the editor, since the tool's 6.0 already
        // failed automatically and the viewer is not in AutoApps.
        settings.AutoFrom = settings.AutoTo = 0;
        Db.SaveSettings(settings);
        var before = Engine.Snap;
        await Engine.Tick();
        var job = Assert.Single(Engine.Jobs);
        Assert.Equal("Acme.Editor", job.App.Id);
        Assert.True(job.Auto);
        AfterJobs(before);
        Assert.True(Db.History(0, long.MaxValue).Single(r => r.PackageId == "Acme.Editor").Auto);
    }

    [Fact]
    public async Task TickChecksOnceCheckEveryHoursHasPassed()
    {
        Start();
        Db.SetState("snapshot", new Snapshot { Ts = Fmt.Now - 7200 });
        // Start runs again after the old snapshot is stored, so the engine begins from one taken
        // 7200 s, two hours, ago, past the one-hour interval set next.
        Start();
        var settings = Engine.Settings;
        settings.CheckEveryHours = 1;
        Db.SaveSettings(settings);

        await Engine.Tick();

        // Fmt.Now counts seconds, so a Ts under 60 s old means the Tick itself ran the check.
        Assert.True(Fmt.Now - Engine.Snap.Ts < 60);
        Assert.Single(Engine.Updates);
    }

    [Fact]
    public void AScheduledCheckAnnouncesNewUpdatesOnce()
    {
        var notices = Notices();
        Start();

        Check("schedule");
        // The second scheduled check finds the same update as the first, so no second notice is
        // sent; the one notice counts updates in its title and names the app in its text.
        Check("schedule");

        var notice = Assert.Single(notices);
        Assert.Equal(("1 update is available", "Acme Editor", "Updates"), (notice.Title, notice.Text, notice.Page));
    }

    [Fact]
    public void DownloadSizesAreLookedUpOnceKeptPerVersionAndTakenFromTheDownload()
    {
        // An https installer on this machine where nothing listens.
        var nobody = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the system pick a free port; stopping the listener right after leaves that
        // port closed, so the size lookup for the https installer URL fails.
        nobody.Start();
        Stub(s => Package(s, "Acme.Editor")["InstallerUrl"] = $"https://localhost:{((System.Net.IPEndPoint)nobody.LocalEndpoint).Port}/editor.exe");
        nobody.Stop();
        Start();
        Dictionary<string, long>? Sizes() => Db.GetState<Dictionary<string, long>>("sizes");
        Engine.LongRunning = true;
        try
        {
            Check("schedule");
            WaitFor(() => Sizes()?.ContainsKey("Acme.Editor@2.0") == true);
            // Sizes are kept per package and version as "Id@Version"; the failed lookup stores 0,
            // and the app's Size stays null rather than showing 0.
            Assert.Equal(0, Sizes()!["Acme.Editor@2.0"]);
            Assert.Null(App("Acme.Editor").Size);

            // The next look-up asks only about the viewer's new update, not the editor again.
            Stub(s => { Package(s, "Acme.Viewer")["Versions"]!.AsArray().Add("4.0"); Package(s, "Acme.Viewer")["DownloadSize"] = 1024; });
            Check("schedule");
            WaitFor(() => Sizes()?.ContainsKey("Acme.Viewer@4.0") == true);
        }
        finally { Engine.LongRunning = false; }
        // One log line for the editor shows that the second check looked up only the viewer's new
        // 4.0.
        Assert.Single(File.ReadAllLines(Paths.LogFile), l => l.Contains("Size of Acme.Editor"));

        // Replacing the stored sizes shows that Check takes each app's size from this state by id
        // and available version.
        Db.SetState("sizes", new Dictionary<string, long> { ["Acme.Editor@2.0"] = 4096 });
        Check();
        Assert.Equal(4096, App("Acme.Editor").Size);

        var before = Engine.Snap;
        Engine.Enqueue([App("Acme.Viewer")]);
        AfterJobs(before);
        Assert.Equal(1024, Assert.Single(Engine.Jobs).App.Size);
    }

    [Fact]
    public void AnAppListInstallsWhatThisPCLacks()
    {
        Start();
        Check();
        var list = Path.Combine(Dir, "apps.json");
        // Two of the snapshot's three programs go into the list; the same two are counted back as
        // inList below.
        Assert.Equal(2, Export.AppList(Engine.Snap, list));
        Stub(s => s["Installed"]!.AsArray().Remove(Installed(s, "Acme.Viewer")));
        Check();

        var (missing, inList) = Export.ReadAppList(list, Engine.Snap);
        Assert.Equal(2, inList);
        var viewer = Assert.Single(missing);
        Assert.Equal(("Acme.Viewer", "winget"), (viewer.Id, viewer.Source));

        var before = Engine.Snap;
        // The history row records this kind with ok and 3.0, the viewer's only version.
        Engine.Enqueue(missing, kind: "install");
        AfterJobs(before);
        Assert.Equal("3.0", InstalledVersion("Acme.Viewer"));
        var row = Assert.Single(Db.History(0, long.MaxValue));
        Assert.Equal(("install", "ok", "3.0"), (row.Kind, row.Result, row.ToVersion));
        Assert.Equal("3.0", App("Acme.Viewer").Installed);
    }

    [Fact]
    public void CsvExportsQuoteEveryField()
    {
        Start();
        var file = Path.Combine(Dir, "out.csv");
        var app = new AppInfo { Id = "Say.Hi", Name = "Say \"Hi\", Inc", Installed = "1.0" };

        // Every field is quoted, a quote inside one is doubled, and an empty Publisher becomes "":
        // Say "Hi", Inc turns into "Say ""Hi"", Inc".
        Assert.Equal(1, Export.Installed([app], file));
        var lines = File.ReadAllLines(file);
        Assert.StartsWith("\"Name\",\"Publisher\",\"Id\"", lines[0]);
        Assert.StartsWith("\"Say \"\"Hi\"\", Inc\",\"\",\"Say.Hi\",\"1.0\"", lines[1]);

        Db.AddHistory(new HistoryRow { Ts = Fmt.Now, PackageId = "Say.Hi", Name = "Say", FromVersion = "1.0", ToVersion = "2.0", Result = "failed", Code = unchecked((int)0x8A150101) });
        // Writing to the same file replaces it: a header and one row, which ends in its kind,
        // versions, result and the code in 0x hex.
        Assert.Equal(1, Export.History(Db.History(0, long.MaxValue), file));
        lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith("\"update\",\"1.0\",\"2.0\",\"failed\",\"no\",\"no\",\"\",\"0x8A150101\"", lines[1]);
    }

    [Fact]
    public void DemoModeSeedsRulesHistoryAndSnapshot()
    {
        // With --shot and --demo, Start seeds three rules (one of them a pin), nine history rows
        // and 25 apps.
        Demo.Init(["--shot", "--demo"]);
        try
        {
            Start();
            Assert.Equal(3, Engine.Rules.Count);
            Assert.Equal(9, Db.History(0, long.MaxValue).Count);
            Assert.Equal(25, Engine.Snap.Apps.Count);
            Assert.Contains(Engine.Held, h => h.Rule.Kind == "pin");
        }
        finally
        {
            Demo.Init([]);
            // The demo's jobs never run; they are only there for the screenshot.
            foreach (var job in Engine.Jobs) job.State = JobState.Cancelled;
        }
    }
}
