using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Microsoft.Management.Deployment;

namespace Evergreen.Core;

/// <summary>Windows Package Manager (winget): finding the installed programs
/// with newer versions, and installing or updating them.</summary>
public static class Winget
{
    /// <summary>The App Installer page in the Microsoft Store app.</summary>
    public const string StoreUri = "ms-windows-store://pdp/?productid=9NBLGGH4NNS1";

    /// <summary>The App Installer page on the web Store — the address given to
    /// people on PCs that refuse store:// links.</summary>
    public const string StoreWeb = "https://apps.microsoft.com/detail/9NBLGGH4NNS1";

    /// <summary>The oldest winget this program works with.</summary>
    public static readonly Version MinVersion = new Version(1, 6, 0);

    /// <summary>A scan of the whole machine can take a while on a busy PC;
    /// a command that stops answering must not keep the program on hold.</summary>
    private const int Timeout = 180;

    /// <summary>The copy from App Installer, then any folder on the PATH.</summary>
    public static string? ExePath()
    {
        string store = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");
        // The App Installer copy is checked before PATH, so it wins even when PATH names another
        // winget.exe first.
        if (File.Exists(store)) return store;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // Path.Combine can throw on a PATH entry containing characters invalid in a path; such
            // an entry is skipped and the search goes on.
            try { string p = Path.Combine(dir.Trim(), "winget.exe"); if (File.Exists(p)) return p; }
            catch { /* a folder that is not really there */ }
        }
        return null;
    }

    /// <summary>What this PC's copy of winget is like — needed for scanning
    /// as well as updating, so it is checked before either.</summary>
    public static WingetStatus Probe()
    {
        string fake = Environment.GetEnvironmentVariable("EVERGREEN_FAKE_WINGET") ?? "";
        string text = "";
        if (fake == "" && ExePath() != null)
        {
            try { var (code, output) = Cli(["--version"], 20); if (code == 0) text = output.Trim(); }
            catch (Exception e) { Log.Write("winget --version: " + e.Message); }
        }
        if (fake == "old") text = "v1.2.10271";
        // Reached only when winget gave no usable version and no executable was found; a copy that
        // exists but answers badly falls through to "broken" below.
        if (fake == "missing" || (text == "" && ExePath() == null))
            return new WingetStatus { Problem = "missing", Message = "Windows Package Manager (winget) is not installed on this PC. Evergreen uses it to see what is installed and to run updates." };

        // The patch part is optional, so "v1.2" and "v1.6.10271" both match; a missing patch
        // counts as 0, making "1.6" equal to MinVersion and accepted.
        var m = Regex.Match(text, @"(\d+)\.(\d+)(?:\.(\d+))?");
        if (!m.Success)
            return new WingetStatus { Problem = "broken", Message = "Windows Package Manager (winget) is installed but did not answer. Updating \"App Installer\" from the Microsoft Store usually repairs it." };

        var v = new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                            m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0);
        string shown = v.ToString(3);
        if (v < MinVersion)
            return new WingetStatus { Version = shown, Problem = "old", Message = $"This PC has Windows Package Manager (winget) {shown}. Evergreen needs {MinVersion.ToString(2)} or newer." };
        return new WingetStatus { Ok = true, Version = shown };
    }

    /// <summary>Run the winget command line and return (exit code, output).</summary>
    public static (int Code, string Output) Cli(IEnumerable<string> args, int timeoutSec, string? exe = null)
    {
        exe ??= ExePath() ?? "winget.exe";
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("winget could not be started.");
        var output = new StringBuilder();
        // Output and error arrive on separate threads, so both handlers lock the one builder;
        // winget's error text then sits in order with its progress lines.
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // On timeout the whole process tree is killed before throwing, so a hung installer started
        // by winget does not outlive the call.
        if (!proc.WaitForExit(timeoutSec * 1000))
        {
            try { proc.Kill(true); } catch { /* already gone */ }
            throw new TimeoutException($"winget did not finish within {timeoutSec} seconds.");
        }
        // The timed WaitForExit above can return before the asynchronous output and error readers
        // have delivered their last lines; this untimed call waits for them, so the returned text
        // is not cut short.
        proc.WaitForExit(); // let the output readers finish
        lock (output) return (proc.ExitCode, output.ToString());
    }

    /// <summary>The last meaningful line of a winget error message. Winget
    /// prints its download progress bar with carriage returns, so a raw
    /// error is mostly progress-bar noise (full of block characters) with
    /// the real message at the end — strip those lines out, then take
    /// what is left.</summary>
    private static string Meaningful(string output)
    {
        var lines = output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 2 && !l.Any(c => c == '█' || c == '░' || c == '▒') && l.Any(char.IsLetter))
            .ToList();
        return string.Join(" ", lines.TakeLast(2));
    }

    // ---- Talking to winget directly through its COM server ------------

    private static List<T> Copy<T>(IReadOnlyList<T> source)
    {
        var list = new List<T>(source.Count);
        for (int i = 0; i < source.Count; i++)
            list.Add(source[i]);
        return list;
    }

    /// <summary>
    /// Every catalogue connect and search goes through here, so none blocks for longer than Timeout
    /// seconds; the operation is not cancelled and may still finish later.
    /// </summary>
    private static T Wait<T>(IAsyncOperation<T> operation, string what)
    {
        var task = operation.AsTask();
        if (!task.Wait(TimeSpan.FromSeconds(Timeout)))
            throw new TimeoutException($"winget did not finish {what} within {Timeout} seconds.");
        return task.Result;
    }

    private static string Meta(PackageVersionInfo v, PackageVersionMetadataField f)
    {
        try { return v.GetMetadata(f) ?? ""; } catch { return ""; }
    }

    /// <summary>The catalogues worth asking: not those marked explicit,
    /// which winget only searches when they are named.</summary>
    private static List<PackageCatalogReference> Catalogs(PackageManager pm)
        => Copy(pm.GetPackageCatalogs()).Where(c => !c.Info.Explicit).ToList();

    private static PackageCatalog? Open(PackageManager pm, IEnumerable<PackageCatalogReference> catalogs)
    {
        var options = new CreateCompositePackageCatalogOptions
        {
            CompositeSearchBehavior = CompositeSearchBehavior.LocalCatalogs,
        };
        // A composite with no catalogues is never created; null then means the same as an
        // unreachable one.
        foreach (var c in catalogs) options.Catalogs.Add(c);
        if (options.Catalogs.Count == 0) return null;
        try
        {
            var connected = Wait(pm.CreateCompositePackageCatalog(options).ConnectAsync(), "opening its catalogues");
            if (connected.Status == ConnectResultStatus.Ok)
                return connected.PackageCatalog;
            Log.Write($"winget catalogues: {connected.Status} {connected.ExtendedErrorCode?.Message}");
        }
        catch (Exception e) { Log.Write("winget catalogues: " + e.Message); }
        return null;
    }

    /// <summary>Everything installed on this PC, with anything newer.</summary>
    public static Snapshot Scan(bool includeUnknown)
    {
        var pm = new PackageManager();
        var snap = new Snapshot { Ts = Fmt.Now };
        try { snap.WingetVersion = pm.Version; } catch { /* nice to have only */ }

        // Every catalogue winget searches by default; asking them all in
        // one go is what winget does too.
        var catalogs = Catalogs(pm);
        snap.Sources = catalogs.Select(c => new SourceInfo
        {
            Name = c.Info.Name, Identifier = c.Info.Id, Argument = c.Info.Argument, Type = c.Info.Type,
        }).ToList();

        var catalog = Open(pm, catalogs);
        if (catalog == null)
        {
            // One of the catalogues could not be reached. The pre-indexed
            // ones often still can, so ask those alone; what is then
            // missing is the Microsoft Store catalogue.
            var preIndexed = catalogs.Where(c => c.Info.Type.Contains("PreIndexed", StringComparison.OrdinalIgnoreCase)).ToList();
            // Retried only when some catalogues are pre-indexed and others are not; if all or none
            // are, the second attempt would ask the same set again.
            if (preIndexed.Count > 0 && preIndexed.Count < catalogs.Count &&
                (catalog = Open(pm, preIndexed)) != null)
                snap.Warning = "The Microsoft Store catalogue could not be reached, so Store apps were not checked this time.";
        }
        if (catalog == null)
        {
            // Last resort: the local installed-packages catalogue needs no network, so the scan
            // still lists programs, but every AppInfo comes back with Tracked false and no update.
            var fallback = pm.GetLocalPackageCatalog(LocalPackageCatalog.InstalledPackages).Connect();
            if (fallback.Status != ConnectResultStatus.Ok)
                throw new InvalidOperationException("winget could not list the installed programs (" + fallback.Status + ").");
            catalog = fallback.PackageCatalog;
            snap.Warning = "winget's catalogues could not be reached, so the installed programs are listed without checking for updates.";
        }

        var found = Wait(catalog.FindPackagesAsync(new FindPackagesOptions()), "listing the installed programs");
        if (found.Status != FindPackagesResultStatus.Ok)
            throw new InvalidOperationException("winget could not list the installed programs (" + found.Status + ").");

        foreach (var match in Copy(found.Matches))
        {
            try
            {
                var app = Describe(match.CatalogPackage, includeUnknown);
                if (app != null) snap.Apps.Add(app);
            }
            catch (Exception e)
            {
                // One program that cannot be described must not stop the rest.
                Log.Write("Reading a package: " + e.Message);
            }
        }
        snap.Apps = snap.Apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        return snap;
    }

    private static AppInfo? Describe(CatalogPackage p, bool includeUnknown)
    {
        var installed = p.InstalledVersion;
        if (installed == null) return null;

        var app = new AppInfo
        {
            Id = p.Id,
            LocalId = installed.Id,
            Name = p.Name,
            Publisher = installed.Publisher ?? "",
            Installed = installed.Version ?? "",
            Scope = Meta(installed, PackageVersionMetadataField.InstalledScope),
            Location = Meta(installed, PackageVersionMetadataField.InstalledLocation),
            Tracked = p.AvailableVersions.Count > 0,
        };

        // Winget cannot always say which version is installed; such apps
        // are only offered an update when unknown versions are included.
        app.UnknownVersion = app.Installed == "" || app.Installed.Equals("Unknown", StringComparison.OrdinalIgnoreCase);

        // Registry details winget does not report: when it went on, its own
        // icon, and where it really lives.
        var d = Local.Read(app.LocalId);
        app.InstalledOn = d.InstalledOn;
        app.IconPath = d.IconPath;
        if (app.Location == "") app.Location = d.Location;

        if (!app.Tracked) return app;

        var avail = p.DefaultInstallVersion;
        app.Available = avail.Version;
        app.Source = avail.PackageCatalog.Info.Name;
        // With an unknown installed version there is nothing to compare, so the update is offered
        // exactly when the caller asked for unknown versions.
        app.HasUpdate = app.UnknownVersion
            ? includeUnknown
            : avail.CompareToVersion(app.Installed) == CompareResult.Greater;
        if (!app.HasUpdate) return app;

        try
        {
            var meta = avail.GetCatalogPackageMetadata();
            if (app.Publisher == "") app.Publisher = meta.Publisher ?? "";
            app.Homepage = Web(meta.PackageUrl) ?? Web(meta.PublisherUrl) ?? "";
            app.ReleaseNotesUrl = Web(meta.ReleaseNotesUrl) ?? "";
        }
        catch (Exception e) { Log.Write("Details of " + app.Id + ": " + e.Message); }

        try
        {
            var installer = avail.GetApplicableInstaller(new InstallOptions());
            app.InstallerType = installer.InstallerType.ToString();
            app.Elevation = installer.ElevationRequirement switch
            {
                ElevationRequirement.ElevationRequired => "Required",
                ElevationRequirement.ElevatesSelf => "SelfElevates",
                ElevationRequirement.ElevationProhibited => "Prohibited",
                _ => "",
            };
        }
        catch { /* not essential here */ }

        if (app.UnknownVersion)
            app.Caveat = "winget cannot read the installed version, so this may already be the newest.";
        else if (!p.IsUpdateAvailable)
            app.Caveat = "winget lists a newer version but does not offer it as a direct upgrade of the installed copy, so it may refuse this update.";
        return app;
    }

    private static string? Web(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u.ToString() : null;

    // ---- Updating ------------------------------------------------------

    /// <summary>The download address winget shows for this app's installer,
    /// or null when it shows none.</summary>
    public static string? InstallerUrl(AppInfo app)
    {
        try
        {
            var args = new List<string>
            {
                "show", "--id", app.Id, "--exact", "--source", app.Source,
                "--accept-source-agreements", "--disable-interactivity",
            };
            // Without --version, winget show describes its default version, which may differ from
            // the one the scan offered.
            if (app.Available != "") { args.Add("--version"); args.Add(app.Available); }
            var (code, output) = Cli(args, 60);
            if (code != 0) return null;
            // Only https addresses are taken; an http installer URL yields null.
            var m = Regex.Match(output, @"^\s*Installer Url:\s*(https://\S+)\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : null;
        }
        catch (Exception e) { Log.Write("winget show " + app.Id + ": " + e.Message); return null; }
    }

    private static CatalogPackage? FindInstalled(PackageManager pm, AppInfo app)
    {
        // Ask the catalogue the scan found the app in, or all of them if
        // that one is no longer there.
        var only = Catalogs(pm).Where(c => c.Info.Name == app.Source).ToList();
        // Catalogue names are compared exactly; if the scanned source is gone, every non-explicit
        // catalogue is searched again.
        var catalog = Open(pm, only.Count > 0 ? only : Catalogs(pm));
        if (catalog == null) return null;

        // Ask the catalogue for this one id rather than walking the whole
        // list again.
        var options = new FindPackagesOptions();
        options.Filters.Add(new PackageMatchFilter
        {
            Field = PackageMatchField.Id,
            Option = PackageFieldMatchOption.Equals,
            Value = app.Id,
        });
        var found = Wait(catalog.FindPackagesAsync(options), "finding " + app.Name);
        if (found.Status != FindPackagesResultStatus.Ok) return null;

        var with = Copy(found.Matches).Select(m => m.CatalogPackage).Where(p => p.InstalledVersion != null).ToList();
        // Prefers the copy whose local id the scan recorded, since one catalogue id can match
        // several installed entries; otherwise any installed match is taken.
        return with.FirstOrDefault(p => p.InstalledVersion!.Id == app.LocalId) ?? with.FirstOrDefault();
    }

    private static InstallOptions Options(AppInfo app, CatalogPackage package)
    {
        var options = new InstallOptions
        {
            PackageInstallMode = PackageInstallMode.Silent,
            AcceptPackageAgreements = true,
        };
        // Without this flag winget refuses to upgrade a package whose installed version it cannot
        // read.
        if (app.UnknownVersion)
            options.AllowUpgradeToUnknownVersion = true;
        if (app.Available != "")
        {
            // Pins the exact version the scan showed; if it is no longer listed, PackageVersionId
            // stays unset and winget chooses its default.
            foreach (var v in Copy(package.AvailableVersions))
                if (v.Version == app.Available) { options.PackageVersionId = v; break; }
        }
        // Each run writes its own log: the installer's own output is the
        // only account of why one refused. Kept for 30 days.
        try
        {
            Directory.CreateDirectory(Paths.InstallLogDir);
            // Pruning runs before each update, so logs older than 30 days disappear only when
            // another update happens.
            foreach (var old in new DirectoryInfo(Paths.InstallLogDir).GetFiles().Where(f => f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30)))
                old.Delete();
            // Every character other than a letter, digit, underscore, dot or hyphen becomes an
            // underscore, so an id such as "A/B" gives the file name "A_B-20240101-120000.log".
            string safe = Regex.Replace(app.Id, @"[^\w.\-]", "_");
            options.LogOutputPath = Path.Combine(Paths.InstallLogDir, $"{safe}-{DateTime.Now:yyyyMMdd-HHmmss}.log");
        }
        catch { /* a log that cannot be written should not stop the update */ }
        return options;
    }

    private static RunResult Failure(Exception e) => new()
    {
        Status = "Exception",
        Code = e.HResult,
        Text = e.Message,
    };

    private static RunResult Result(InstallResult r) => new()
    {
        Ok = r.Status == InstallResultStatus.Ok,
        Status = r.Status.ToString(),
        RebootRequired = r.RebootRequired,
        Code = r.ExtendedErrorCode?.HResult ?? 0,
        InstallerCode = r.InstallerErrorCode,
    };

    private static RunResult Run(PackageManager pm, CatalogPackage package, InstallOptions options,
                                 bool upgrade, Action<InstallProgress> progress)
    {
        var operation = upgrade ? pm.UpgradePackageAsync(package, options) : pm.InstallPackageAsync(package, options);
        // A throwing progress callback is swallowed so the UI cannot abort an install already in
        // progress.
        operation.Progress = (_, p) => { try { progress(p); } catch { } };
        // Blocks without a timeout: an install may take as long as the installer needs, unlike the
        // catalogue waits capped at Timeout.
        return Result(operation.AsTask().GetAwaiter().GetResult());
    }

    /// <summary>Update one app through winget's COM server, silently and
    /// with the package agreements accepted.</summary>
    public static RunResult Upgrade(AppInfo app, Action<InstallProgress> progress)
    {
        try
        {
            var pm = new PackageManager();
            var package = FindInstalled(pm, app);
            if (package == null)
                return new RunResult { Status = "NotFound", Text = "winget no longer finds this app installed." };
            var result = Run(pm, package, Options(app, package), upgrade: true, progress);
            if (result.Ok)
            {
                // Re-read the catalogue rather than trusting what was asked
                // for: an app that installs itself after running may not be
                // on the version that was offered.
                try { result.InstalledAfter = FindInstalled(new PackageManager(), app)?.InstalledVersion?.Version ?? ""; }
                catch { /* the log still names the version asked for */ }
            }
            return result;
        }
        catch (Exception e)
        {
            Log.Write($"Update of {app.Id}: {e}");
            return Failure(e);
        }
    }

    /// <summary>Install a program winget offers but this machine has not
    /// got, from the catalogue the scan found it in.</summary>
    public static RunResult Install(AppInfo app, Action<InstallProgress> progress)
    {
        try
        {
            var pm = new PackageManager();
            // An empty source falls back to the catalogue named "winget".
            var catalog = pm.GetPackageCatalogByName(app.Source == "" ? "winget" : app.Source);
            if (catalog == null) return new RunResult { Status = "NoCatalog", Text = "This PC's winget has no catalogue called \"" + app.Source + "\"." };
            var connect = Wait(catalog.ConnectAsync(), "opening the catalogue");
            if (connect.Status != ConnectResultStatus.Ok)
                return new RunResult { Status = "CatalogError", Code = connect.ExtendedErrorCode?.HResult ?? 0 };

            var options = new FindPackagesOptions();
            options.Filters.Add(new PackageMatchFilter
            {
                Field = PackageMatchField.Id,
                Option = PackageFieldMatchOption.Equals,
                Value = app.Id,
            });
            var found = Wait(connect.PackageCatalog.FindPackagesAsync(options), "finding " + app.Id);
            if (found.Status != FindPackagesResultStatus.Ok || found.Matches.Count == 0)
                return new RunResult { Status = "NotFound", Text = "The catalogue has no app with this id." };

            // The filter asks for an exact id, so the first match is taken as the package.
            var package = found.Matches[0].CatalogPackage;
            var result = Run(pm, package, Options(app, package), upgrade: false, progress);
            if (result.Ok)
                result.InstalledAfter = app.Available != "" ? app.Available : package.DefaultInstallVersion.Version;
            return result;
        }
        catch (Exception e)
        {
            Log.Write($"Install of {app.Id}: {e}");
            return Failure(e);
        }
    }

    // ---- For the command-line tool -------------------------------------

    /// <summary>The winget command line that updates one app.</summary>
    public static List<string> UpgradeArgs(string id, string source, string version, bool unknownVersion)
    {
        var args = new List<string>
        {
            "upgrade", "--id", id, "--exact", "--silent",
            "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity",
        };
        if (source != "") { args.Add("--source"); args.Add(source); }
        if (version != "") { args.Add("--version"); args.Add(version); }
        if (unknownVersion) args.Add("--include-unknown");
        return args;
    }

    /// <summary>Winget's outcome as the same result the other update paths
    /// return, so the log and the failure screen read alike.</summary>
    public static RunResult UpgradeCli(string id, string source, string version, bool unknownVersion, string? exe)
    {
        try
        {
            // Allows up to an hour, because this call covers the download and the installer run
            // together.
            var (code, output) = Cli(UpgradeArgs(id, source, version, unknownVersion), 3600, exe);
            // Output is kept only on failure, cut down to its last two meaningful lines.
            return new RunResult { Ok = code == 0, Status = code == 0 ? "Ok" : "Command", Code = code, Text = code == 0 ? "" : Meaningful(output) };
        }
        catch (Exception e) { return Failure(e); }
    }
}
