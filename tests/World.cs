/*
 * Gives each test a fresh temporary folder and points the Engine's data directory and the winget
 * state file at it through environment variables. It seeds that file with two catalog packages and
 * three installed entries. Tests edit the state through Stub, call Start to run the Engine on a
 * new Db, and wait for results with Check or AfterJobs. Because Engine is static, handlers added
 * through Notices and OnChange are recorded and removed on Dispose, which also waits for work to
 * stop before deleting the folder.
 */
using System.Text.Json.Nodes;
using Evergreen.Core;
using Xunit;

// Engine is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evergreen.Tests;

/// <summary>Each test's own world: a data folder, a winget stand-in state file, and the Engine started on them.</summary>
public abstract class World : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("evergreen-test-").FullName;
    protected Db Db = null!;
    /// <summary>
    /// Unsubscribe actions gathered by Notices and OnChange, so a handler from one test never fires
    /// during the next.
    /// </summary>
    private readonly List<Action> _undo = [];

    static World()
    {
        // Winget.ExePath splits PATH on ';', so off Windows this entry finds the stand-in's winget.exe.
        Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + AppContext.BaseDirectory);
        // No size look-ups against the network in the background.
        Engine.LongRunning = false;
    }

    protected World()
    {
        // These are set per instance, before any Start call, so the Engine reads this test's
        // folder rather than a previous test's.
        Environment.SetEnvironmentVariable("EVERGREEN_DATA_DIR", Path.Combine(Dir, "data"));
        Environment.SetEnvironmentVariable("WINGET_STUB_STATE", StateFile);
        File.WriteAllText(StateFile, """
            {
              "Version": "1.9.25200",
              "Catalogs": [{ "Name": "winget", "Id": "Microsoft.Winget.Source_8wekyb3d8bbwe", "Argument": "https://cdn.winget.microsoft.com/cache",
                "Packages": [
                  { "Id": "Acme.Editor", "Name": "Acme Editor", "Publisher": "Acme", "Versions": ["1.0", "2.0"], "DownloadSize": 2048 },
                  { "Id": "Acme.Viewer", "Name": "Acme Viewer", "Publisher": "Acme", "Versions": ["3.0"] }
                ] }],
              "Installed": [
                { "LocalId": "ARP\\User\\X64\\Editor", "PackageId": "Acme.Editor", "Name": "Acme Editor", "Publisher": "Acme", "Version": "1.0" },
                { "LocalId": "ARP\\User\\X64\\Viewer", "PackageId": "Acme.Viewer", "Name": "Acme Viewer", "Publisher": "Acme", "Version": "3.0" },
                { "LocalId": "ARP\\Machine\\X64\\Printer", "Name": "Printer Driver", "Publisher": "Ink Co", "Version": "2.90", "Scope": "System" }
              ]
            }
            """);
    }

    private string StateFile => Path.Combine(Dir, "winget.json");

    /// <summary>Changes the stand-in's world.</summary>
    protected void Stub(Action<JsonObject> change)
    {
        // Each call reparses and rewrites the whole file, so edits from earlier Stub calls carry
        // over.
        var state = JsonNode.Parse(File.ReadAllText(StateFile))!.AsObject();
        change(state);
        File.WriteAllText(StateFile, state.ToJsonString());
    }

    /// <summary>
    /// Searches the Packages of every catalog; First throws if no package has the id.
    /// </summary>
    protected static JsonObject Package(JsonObject state, string id) =>
        state["Catalogs"]!.AsArray().SelectMany(c => c!["Packages"]!.AsArray()).First(p => (string?)p!["Id"] == id)!.AsObject();

    /// <summary>
    /// Matches on PackageId, so the Printer Driver entry, which has none, can't be reached this
    /// way.
    /// </summary>
    protected static JsonObject Installed(JsonObject state, string packageId) =>
        state["Installed"]!.AsArray().First(i => (string?)i!["PackageId"] == packageId)!.AsObject();

    protected string InstalledVersion(string packageId) =>
        (string)Installed(JsonNode.Parse(File.ReadAllText(StateFile))!.AsObject(), packageId)["Version"]!;

    protected void Start() => Engine.Start(Db = new Db());

    protected static void Check(string reason = "manual")
    {
        // Blocks on the async check; a non-empty CheckError afterwards fails the test.
        Engine.CheckAsync(reason).Wait();
        Assert.Equal("", Engine.CheckError);
    }

    protected static AppInfo App(string id) => Engine.Snap.Apps.Single(a => a.Id == id);

    protected static void WaitFor(Func<bool> condition)
    {
        // Polls every 20 ms for at most 30 seconds, so a condition that never holds fails the test
        // instead of hanging it.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for the queue to finish and for the check that follows it.</summary>
    protected static void AfterJobs(Snapshot before) => WaitFor(() => !ReferenceEquals(Engine.Snap, before) && !Engine.Checking && !Engine.Busy);

    protected List<Notice> Notices()
    {
        var notices = new List<Notice>();
        // The lock guards the list in case Notify is raised on several threads at once.
        Action<Notice> add = n => { lock (notices) notices.Add(n); };
        Engine.Notify += add;
        _undo.Add(() => Engine.Notify -= add);
        return notices;
    }

    protected void OnChange(Action<Change> handler)
    {
        Engine.Changed += handler;
        _undo.Add(() => Engine.Changed -= handler);
    }

    public void Dispose()
    {
        _undo.ForEach(u => u());
        // Lets running jobs and checks finish so nothing still uses Db or the folder when they are
        // removed.
        WaitFor(() => !Engine.Busy && !Engine.Checking);
        Engine.ClearFinished();
        Environment.SetEnvironmentVariable("EVERGREEN_FAKE_WINGET", null);
        Db?.Dispose();
        // A folder that is still held open is left behind rather than failing the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
