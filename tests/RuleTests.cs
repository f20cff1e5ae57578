/*
 * Tests the smaller rules the jobs rest on: the automatic-update window, Fmt's text forms, history
 * ranges, Errors, Winget.Probe and UpgradeArgs, and Local.RunningFrom. Most call the members
 * directly; the history and probe tests go through World, the probe one by setting the stub's
 * reported version.
 */
using Evergreen.Core;
using Xunit;

namespace Evergreen.Tests;

/// <summary>The rules and branches the jobs rest on.</summary>
public sealed class RuleTests : World
{
    [Fact]
    public void AutoWindowWrapsMidnightAndEqualBoundsMeanAllDay()
    {
        static DateTime At(int hour) => new(2026, 1, 1, hour, 30, 0);
        var settings = new Settings();
        // At(h) is h:30; the default window takes 04:30 but neither 01:30 nor 05:30.
        Assert.True(settings.InAutoWindow(At(4)));
        Assert.False(settings.InAutoWindow(At(5)));
        Assert.False(settings.InAutoWindow(At(1)));

        (settings.AutoFrom, settings.AutoTo) = (22, 5);
        // From 22 to 5 wraps past midnight: 23:30 and 03:30 are inside, 12:30 is not.
        Assert.True(settings.InAutoWindow(At(23)));
        Assert.True(settings.InAutoWindow(At(3)));
        Assert.False(settings.InAutoWindow(At(12)));

        settings.AutoFrom = settings.AutoTo = 7;
        Assert.True(settings.InAutoWindow(At(12)));
    }

    [Fact]
    public void FmtSizesSpansAndHex()
    {
        // 1536 is 1.5 KB at 1024 bytes a KB, 150000 is about 146.5 KB shown as "146 KB", and NaN
        // gives a dash; Span clamps -5 to 0s, and 90061 s (1d 1h 1m 1s) shows as "1d 1h".
        Assert.Equal(["500 B", "1.5 KB", "146 KB", "–"], new[] { 500, 1536, 150000, double.NaN }.Select(Fmt.Size));
        Assert.Equal(["0s", "1h 1m", "1d 1h"], new long[] { -5, 3660, 90061 }.Select(Fmt.Span));
        Assert.Equal(["just now", "2m ago"], new long[] { 30, 125 }.Select(Fmt.Ago));
        Assert.Equal("0xFFFFFFFF", Fmt.Hex(-1));
        Assert.Equal("0x8A150101", Fmt.Hex(unchecked((int)0x8A150101)));
    }

    [Fact]
    public void HistoryRangeIsInclusiveNewestFirstAndOnlyAutomaticFailuresBlock()
    {
        Start();
        void Add(long ts, string to, string result = "ok", bool auto = false) =>
            Db.AddHistory(new HistoryRow { Ts = ts, PackageId = "Acme.Editor", Name = "Acme Editor", ToVersion = to, Result = result, Auto = auto });
        Add(100, "1");
        Add(200, "2", "failed");
        Add(200, "3", auto: true);
        Add(300, "4", "failed", auto: true);

        // Both rows at 200 fall in 150 to 250, the later-added one first; both bounds are
        // inclusive, since 100 to 300 returns all four.
        Assert.Equal(["3", "2"], Db.History(150, 250).Select(r => r.ToVersion));
        Assert.Equal(4, Db.History(100, 300).Count);
        // Only a row both automatic and failed blocks: "2" failed by hand and "3" succeeded
        // automatically.
        Assert.False(Db.AutoFailedBefore("Acme.Editor", "2"));
        Assert.False(Db.AutoFailedBefore("Acme.Editor", "3"));
        Assert.True(Db.AutoFailedBefore("Acme.Editor", "4"));
        Assert.False(Db.AutoFailedBefore("Acme.Viewer", "4"));
    }

    [Fact]
    public void ErrorsExplainOutcomesAndJoinTheirCodes()
    {
        Assert.Equal("", Errors.Explain(new RunResult { Ok = true }));
        Assert.Contains("Restart", Errors.Explain(new RunResult { Ok = true, RebootRequired = true }));
        Assert.Equal("The app is running. Close it and try again.", Errors.Explain(new RunResult { Code = unchecked((int)0x8A150101), InstallerCode = 1603 }));
        Assert.Contains("fatal error", Errors.Explain(new RunResult { Code = unchecked((int)0x8A150006), InstallerCode = 1603 }));
        // For code 5 the Text is shown, and a Status alone names why winget stopped.
        Assert.Equal("Disk on fire.", Errors.Explain(new RunResult { Code = 5, Text = "Disk on fire." }));
        Assert.Equal("winget stopped (install error).", Errors.Explain(new RunResult { Status = "InstallError" }));

        Assert.Equal("", Errors.Codes(0, 0));
        Assert.Equal("0x8A150101", Errors.Codes(unchecked((int)0x8A150101), 0));
        Assert.Equal("installer 1603", Errors.Codes(0, 1603));
        Assert.Equal("0x8A150006, installer 1603", Errors.Codes(unchecked((int)0x8A150006), 1603));
    }

    [Theory]
    [InlineData("1.6", true, "", "1.6.0")]
    [InlineData("1.5.9", false, "old", "1.5.9")]
    [InlineData("unknown", false, "broken", "")]
    public void ProbeReadsWingetsVersion(string version, bool ok, string problem, string shown)
    {
        // The stub answers --version with "v" and this value; 1.6 passes and shows padded to
        // 1.6.0, 1.5.9 is old, and an unreadable one is broken with no version shown.
        Stub(s => s["Version"] = version);

        var status = Winget.Probe();

        Assert.Equal((ok, problem, shown), (status.Ok, status.Problem, status.Version));
    }

    [Fact]
    public void UpgradeArgsAddOnlyWhatIsKnown()
    {
        // A known source and version add --source and --version, and true adds --include-unknown
        // at the end.
        Assert.Equal(
            ["upgrade", "--id", "Acme.Editor", "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity",
             "--source", "winget", "--version", "2.0", "--include-unknown"],
            Winget.UpgradeArgs("Acme.Editor", "winget", "2.0", true));
        Assert.DoesNotContain("--source", Winget.UpgradeArgs("Acme.Editor", "", "", false));
        Assert.DoesNotContain("--version", Winget.UpgradeArgs("Acme.Editor", "", "", false));
    }

    [Fact]
    public void RunningFromFindsProgramsUnderTheAppsFolderOnly()
    {
        var self = Environment.ProcessPath!;
        var folder = Path.GetDirectoryName(self)!;

        Assert.Contains(Path.GetFileName(self), Local.RunningFrom(new AppInfo { Location = folder }));
        // folder[..^1] drops the folder's last character, giving a path that is only a string
        // prefix of it; RunningFrom matches neither that nor an empty Location.
        Assert.DoesNotContain(Path.GetFileName(self), Local.RunningFrom(new AppInfo { Location = folder[..^1] }));
        Assert.Empty(Local.RunningFrom(new AppInfo()));
    }
}
