/*
 * Appends timestamped lines to the log file under one lock, so concurrent callers don't interleave
 * their writes.
 */
namespace Evergreen.Core;

public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Paths.EnsureDataDir();
                var file = new FileInfo(Paths.LogFile);
                // Once the file passes about 2 MB it is deleted, and logging starts a fresh file.
                if (file.Exists && file.Length > 2_000_000) file.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { } // a log line must never throw
    }
}
