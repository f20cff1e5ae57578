/*
 * Resolves every file and folder location from a single data directory, recomputed on each access.
 */
namespace Evergreen.Core;

public static class Paths
{
    /// <summary>
    /// A non-empty EVERGREEN_DATA_DIR overrides the per-user local application data folder; an
    /// empty value counts as unset.
    /// </summary>
    public static string DataDir
        => Environment.GetEnvironmentVariable("EVERGREEN_DATA_DIR") is { Length: > 0 } d
           ? d
           : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evergreen");

    public static string DbFile => Path.Combine(DataDir, "evergreen.db");
    public static string LogFile => Path.Combine(DataDir, "evergreen.log");
    public static string LicenceDir => Path.Combine(DataDir, "Licence");

    /// <summary>
    /// Uses the same test as DataDir, so it is true exactly when that override is in effect.
    /// </summary>
    public static bool Scratch => Environment.GetEnvironmentVariable("EVERGREEN_DATA_DIR") is { Length: > 0 };
    public static string BatchDir => Path.Combine(DataDir, "Batch");
    public static string InstallLogDir => Path.Combine(DataDir, "InstallLogs");

    /// <summary>
    /// Creates only DataDir itself; the Licence, Batch and InstallLogs subfolders are not created
    /// here.
    /// </summary>
    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}
