using System.Text.RegularExpressions;

namespace Evergreen.Core;

/// <summary>What a winget outcome means, in the words shown on the job, the notice and the history.</summary>
public static class Errors
{
    /// <summary>winget's own codes that an update most often ends with.</summary>
    private static readonly Dictionary<uint, string> WingetCodes = new()
    {
        [0x8A150011] = "The downloaded installer did not match the one the catalogue names, so it was not run.",
        [0x8A15002B] = "winget found no update that applies to the installed copy.",
        [0x8A150101] = "The app is running. Close it and try again.",
        [0x8A150102] = "Another installation is running. Try again when it has finished.",
        [0x8A150103] = "A file the update needs is in use. Close the app, or restart Windows, and try again.",
        [0x8A150105] = "There is not enough free disk space.",
        [0x8A150107] = "The update needs a network connection.",
        [0x8A15010C] = "The installer was cancelled.",
    };

    /// <summary>Exit codes of Windows Installer, which most other installers share.</summary>
    private static readonly Dictionary<long, string> InstallerCodes = new()
    {
        [1602] = "The installer was cancelled.",
        [1603] = "The installer stopped with a fatal error.",
        [1618] = "Another installation is running. Try again when it has finished.",
    };

    /// <summary>Empty for a plain success; otherwise the sentence to show.</summary>
    public static string Explain(RunResult r)
    {
        if (r.RebootRequired) return "Restart Windows to finish this update.";
        if (r.Ok) return "";
        if (WingetCodes.TryGetValue(unchecked((uint)r.Code), out var text) || InstallerCodes.TryGetValue(r.InstallerCode, out text)) return text;
        if (r.Text != "") return r.Text;
        // "InstallError" reads "winget stopped (install error)."
        return "winget stopped (" + Regex.Replace(r.Status, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant() + ").";
    }

    /// <summary>"0x8A150101", "installer 1603", both joined, or "" when both are 0.</summary>
    public static string Codes(int code, long installerCode) => string.Join(", ",
        new[] { code == 0 ? "" : Fmt.Hex(code), installerCode == 0 ? "" : "installer " + installerCode }.Where(s => s != ""));
}
