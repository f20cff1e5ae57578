/*
 * Defines the kept state. A Snapshot holds one winget listing with its timestamp and sources. A
 * Rule ignores a package, skips a version or pins one. Settings holds the user's options with
 * their defaults, including the hours when automatic updates may run.
 */
namespace Evergreen.Core;

public sealed class Snapshot
{
    public long Ts { get; set; }
    public string WingetVersion { get; set; } = "";
    public List<AppInfo> Apps { get; set; } = new();
    public List<SourceInfo> Sources { get; set; } = new();
    public string Warning { get; set; } = "";
}

public sealed class Rule
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Version { get; set; } = "";
    public string Name { get; set; } = "";
    public long Created { get; set; }

    /// <summary>
    /// Unknown kinds fall through and show the raw Kind text.
    /// </summary>
    public string Describe() => Kind switch
    {
        "ignore" => "Ignored",
        "skip" => $"Skipping version {Version}",
        "pin" => $"Pinned to version {Version}",
        _ => Kind
    };
}

public sealed class Settings
{
    public string Theme { get; set; } = "system";
    public bool CheckAtLogin { get; set; } = true;
    public int CheckEveryHours { get; set; } = 24;
    public bool LookUpSizes { get; set; } = true;
    public bool NotifyAvailable { get; set; } = true;
    public bool NotifyFinished { get; set; } = true;
    public string AutoMode { get; set; } = "off";
    public List<string> AutoApps { get; set; } = new();
    /// <summary>
    /// AutoFrom and AutoTo are clock hours compared against DateTime.Hour; AutoTo is exclusive, so
    /// the default 2 to 5 allows hours 2, 3 and 4.
    /// </summary>
    public int AutoFrom { get; set; } = 2;
    public int AutoTo { get; set; } = 5;
    public bool IncludeUnknown { get; set; }

    /// <summary>From == to: around the clock. Otherwise the window wraps midnight when from &gt; to.</summary>
    public bool InAutoWindow(DateTime now)
    {
        if (AutoFrom == AutoTo) return true;
        // With AutoFrom 22 and AutoTo 5, hours 22 to 23 and 0 to 4 pass, while hours 5 through 21
        // fail.
        return AutoFrom < AutoTo
            ? now.Hour >= AutoFrom && now.Hour < AutoTo
            : now.Hour >= AutoFrom || now.Hour < AutoTo;
    }
}
