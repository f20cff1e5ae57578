using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Evergreen.Core;

/// <summary>What Windows itself records about an installed program, beside what winget reports.</summary>
public static class Local
{
    public sealed record Details(long InstalledOn = 0, string IconPath = "", string Location = "");

    /// <summary>The uninstall entry that winget's local id names, ARP\Machine|User\X64|X86\key. Other ids,
    /// and entries that can't be read, give empty details.</summary>
    public static Details Read(string localId)
    {
        var parts = localId.Split('\\', 4);
        if (parts.Length < 4 || parts[0] != "ARP") return new();
        try
        {
            using var root = RegistryKey.OpenBaseKey(parts[1] == "User" ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
                parts[2] == "X86" ? RegistryView.Registry32 : RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + parts[3]);
            if (key == null) return new();
            // DisplayIcon often reads "C:\Program Files\App\app.exe",0: the file alone is wanted.
            var icon = Regex.Replace(key.GetValue("DisplayIcon") as string ?? "", @",\s*-?\d+\s*$", "").Trim().Trim('"');
            var on = DateTime.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? Fmt.Unix(date) : 0;
            return new(on, icon, key.GetValue("InstallLocation") as string ?? "");
        }
        catch { return new(); } // not Windows, or an entry this user can't read
    }

    /// <summary>The file names of running programs whose executable lies under the app's folder; none
    /// when the folder is not known.</summary>
    public static List<string> RunningFrom(AppInfo app)
    {
        var names = new List<string>();
        if (app.Location == "") return names;
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(app.Location)) + Path.DirectorySeparatorChar;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    var file = process.MainModule?.FileName;
                    if (file != null && file.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) names.Add(Path.GetFileName(file));
                }
                catch { /* gone already, or not this user's to read */ }
            }
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
