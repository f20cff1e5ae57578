/*
 * Builds made-up data for screenshot mode, which is on only when both --shot and --demo are
 * passed. Init deletes a fixed temp folder and points EVERGREEN_DATA_DIR at it, so it has to run
 * before anything reads that variable; a database opened afterwards then starts empty there.
 * Snapshot builds the app list, Jobs picks two of those apps for the job queue, and Seed writes
 * rules and history rows through a Db. Timestamps are counted back from Fmt.Now, so the data
 * always looks recent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evergreen.Core;

/// Seeded data for screenshots, enabled only with --shot --demo, so the screenshots show a
/// full window with no real scan behind it. Never on for a normal run.
public static class Demo
{
    /// <summary>
    /// False until Init runs, and Init is the only place that sets it.
    /// </summary>
    public static bool Enabled { get; private set; }

    public static void Init(string[] args)
    {
        // Both flags are required, and their order does not matter.
        Enabled = args.Contains("--shot") && args.Contains("--demo");
        if (!Enabled) return;
        var dir = Path.Combine(Path.GetTempPath(), "EvergreenDemo");
        // Clears the previous run's folder so each demo starts empty; if deleting fails, the run
        // goes on with whatever is left.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        // The variable is set for this process, so only code that reads it afterwards sees the
        // demo folder.
        Environment.SetEnvironmentVariable("EVERGREEN_DATA_DIR", dir);
    }

    /// <summary>
    /// Turns days ago into a timestamp in seconds using 86400 seconds a day: Days(0.5) is Fmt.Now -
    /// 43200.
    /// </summary>
    static long Days(double ago) => Fmt.Now - (long)(ago * 86400);

    /// <summary>
    /// An empty available string means no update: Available copies Installed, HasUpdate is false
    /// and Elevation is cleared. Sizes are in MB, so 68 becomes 71,303,168 bytes. A release notes
    /// link is built only when both site and an update are given.
    /// </summary>
    static AppInfo App(string id, string name, string publisher, string installed, string available,
        double installedDaysAgo, long sizeMb = 0, string scope = "System",
        string elevation = "SelfElevates", string type = "Inno",
        string source = "winget", string site = "") => new()
    {
        Id = id, LocalId = "demo:" + id, Name = name, Publisher = publisher,
        Installed = installed, Available = available == "" ? installed : available, Source = source,
        Tracked = true, HasUpdate = available != "", InstalledOn = Days(installedDaysAgo),
        Scope = scope, Elevation = available == "" ? "" : elevation, InstallerType = type,
        Size = sizeMb > 0 ? sizeMb * 1024 * 1024 : null,
        Homepage = site == "" ? "" : "https://" + site,
        ReleaseNotesUrl = site == "" || available == "" ? "" : "https://" + site + "/releases",
    };

    /// <summary>
    /// Untracked entries reuse the same id for Id and LocalId and leave the source, the available
    /// version and the update flags at their defaults.
    /// </summary>
    static AppInfo Untracked(string name, string publisher, string version, double installedDaysAgo) => new()
    {
        Id = "demo-local:" + name, LocalId = "demo-local:" + name, Name = name, Publisher = publisher,
        Installed = version, InstalledOn = Days(installedDaysAgo),
    };

    public static Snapshot Snapshot()
    {
        // Made-up apps: tracked ones with and without an update, and a few that winget does not know.
        var apps = new List<AppInfo>
        {
            App("Mozilla.Firefox", "Mozilla Firefox", "Mozilla", "143.0.1", "144.0", 21, 68, site: "www.mozilla.org/firefox"),
            App("VideoLAN.VLC", "VLC media player", "VideoLAN", "3.0.21", "3.0.22", 190, 44, site: "www.videolan.org/vlc"),
            App("Notepad++.Notepad++", "Notepad++", "Notepad++ Team", "8.8.5", "8.8.6", 34, 6, site: "notepad-plus-plus.org"),
            App("7zip.7zip", "7-Zip", "Igor Pavlov", "26.02", "26.04", 60, 2, elevation: "", type: "Wix", site: "www.7-zip.org"),
            App("Git.Git", "Git", "The Git Development Community", "2.55.0.3", "2.55.0.5", 12, 62, site: "gitforwindows.org"),
            App("Microsoft.VisualStudioCode", "Microsoft Visual Studio Code", "Microsoft Corporation", "1.104.2", "1.105.0", 9, 112, scope: "User", elevation: "", site: "code.visualstudio.com"),
            App("OBSProject.OBSStudio", "OBS Studio", "OBS Project", "31.1.2", "32.0.1", 75, 148, site: "obsproject.com"),
            App("Audacity.Audacity", "Audacity", "Audacity Team", "3.7.4", "3.7.5", 120, 31, site: "www.audacityteam.org"),
            App("KeePassXCTeam.KeePassXC", "KeePassXC", "KeePassXC Team", "2.7.9", "2.7.10", 240, 42, elevation: "", type: "Wix", site: "keepassxc.org"),
            App("Microsoft.PowerToys", "PowerToys", "Microsoft Corporation", "0.95.0", "", 6, scope: "User"),
            App("Python.Python.3.13", "Python 3.13", "Python Software Foundation", "3.13.8", "", 40, scope: "User"),
            App("OpenJS.NodeJS.LTS", "Node.js (LTS)", "Node.js Foundation", "24.20.0", "", 3),
            App("GIMP.GIMP", "GIMP", "The GIMP Team", "3.0.6", "", 88),
            App("Inkscape.Inkscape", "Inkscape", "Inkscape", "1.4.2", "", 150),
            App("TheDocumentFoundation.LibreOffice", "LibreOffice", "The Document Foundation", "25.8.2", "", 17),
            App("qBittorrent.qBittorrent", "qBittorrent", "The qBittorrent project", "5.1.2", "", 96),
            App("voidtools.Everything", "Everything", "voidtools", "1.4.1.1028", "", 310),
            App("WinSCP.WinSCP", "WinSCP", "Martin Prikryl", "6.5.4", "", 52),
            App("9WZDNCRFJ3TJ", "Netflix", "Netflix, Inc.", "6.99.5", "", 230, source: "msstore"),
            App("Zoom.Zoom", "Zoom Workplace", "Zoom Communications, Inc.", "6.6.0", "", 14, scope: "User"),
            // Software winget does not know.
            Untracked("Canon Printer Driver", "Canon Inc.", "2.90", 400),
            Untracked("Realtek Audio Console", "Realtek Semiconductor Corp.", "1.52.356.0", 420),
            Untracked("Intel Graphics Command Center", "Intel Corporation", "1.100.5688.0", 420),
            Untracked("Studio Accounts 2019", "Northwind Software", "19.4", 700),
            Untracked("Label Maker Pro", "Contoso Ltd.", "4.1.0", 510),
        };
        // Stamped 240 seconds before now, with the apps sorted by name without regard to case.
        return new()
        {
            Ts = Fmt.Now - 240, WingetVersion = "1.29.380",
            Apps = [.. apps.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)],
            Sources = [new() { Name = "winget" }, new() { Name = "msstore" }],
        };
    }

    /// Two jobs for the screenshot: one sixty-two percent through its download, and one more.
    public static List<Job> Jobs(Snapshot snap)
    {
        // Each job is added only if its app is found by id, so a snapshot without those apps
        // yields fewer jobs or none.
        var list = new List<Job>();
        if (snap.Apps.FirstOrDefault(a => a.Id == "Mozilla.Firefox") is { } ff)
            list.Add(new Job { App = ff, State = JobState.Downloading, Progress = 0.62, BytesTotal = ff.Size ?? 0, BytesDone = (long)((ff.Size ?? 0) * 0.62) });
        if (snap.Apps.FirstOrDefault(a => a.Id == "VideoLAN.VLC") is { } vlc)
            list.Add(new Job { App = vlc });
        return list;
    }

    /// <summary>
    /// Rules are upserts, so a second Seed replaces them by id, but history rows are appended and
    /// would appear twice.
    /// </summary>
    public static void Seed(Db db)
    {
        db.SetRule(new Rule { Id = "KeePassXCTeam.KeePassXC", Kind = "pin", Version = "2.7.9", Name = "KeePassXC", Created = Days(30) });
        db.SetRule(new Rule { Id = "Audacity.Audacity", Kind = "skip", Version = "3.7.5", Name = "Audacity", Created = Days(4) });
        // No version is given, so it keeps the Rule default.
        db.SetRule(new Rule { Id = "Zoom.Zoom", Kind = "ignore", Name = "Zoom Workplace", Created = Days(55) });

        // Local helper: ok chooses the result "ok" or "failed", and the source is always "winget".
        void H(double ago, string id, string name, string from, string to, bool ok = true,
            bool elevated = false, bool auto = false, string message = "", int code = 0, long installerCode = 0) =>
            db.AddHistory(new HistoryRow
            {
                Ts = Days(ago), PackageId = id, Name = name, Source = "winget", FromVersion = from, ToVersion = to,
                Result = ok ? "ok" : "failed", Message = message, Code = code, InstallerCode = installerCode,
                Elevated = elevated, Auto = auto,
            });
        H(0.2, "OpenJS.NodeJS.LTS", "Node.js (LTS)", "24.19.0", "24.20.0", elevated: true);
        H(0.2, "Microsoft.PowerToys", "PowerToys", "0.94.2", "0.95.0");
        // The hex literal exceeds int.MaxValue, so the unchecked cast wraps it to a negative int.
        // This failure is 0.1 day older than the success that follows, so History lists the
        // success above it.
        H(3.1, "GIMP.GIMP", "GIMP", "3.0.4", "3.0.6", ok: false, message: "The app is running. Close it and try again.", code: unchecked((int)0x8A150101));
        H(3, "GIMP.GIMP", "GIMP", "3.0.4", "3.0.6");
        // These auto rows succeeded, so AutoFailedBefore stays false for them.
        H(6.4, "Zoom.Zoom", "Zoom Workplace", "6.5.12", "6.6.0", auto: true);
        H(9, "Microsoft.VisualStudioCode", "Microsoft Visual Studio Code", "1.103.2", "1.104.2", auto: true);
        H(12.2, "Git.Git", "Git", "2.55.0.2", "2.55.0.3");
        H(17.5, "TheDocumentFoundation.LibreOffice", "LibreOffice", "25.8.1", "25.8.2", elevated: true);
        H(21, "Mozilla.Firefox", "Mozilla Firefox", "142.0.1", "143.0.1");
    }
}
