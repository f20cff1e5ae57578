/*
 * Turns raw numbers into short display strings: byte counts, durations and relative times. Also
 * converts between Unix seconds and local DateTime, and writes an int code in hex.
 */
namespace Evergreen.Core;

public static class Fmt
{
    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes)) return "–";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var u = 0;
        // Divides by 1024 until the value drops below 1024 or reaches TB; 1,536,000 bytes divides
        // twice to about 1.46, shown as "1.5 MB".
        while (bytes >= 1024 && u < units.Length - 1) { bytes /= 1024; u++; }
        // Plain bytes and values of 100 or more drop the decimal place.
        return bytes.ToString(u == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[u];
    }

    public static string Span(long seconds)
    {
        // Negative input is clamped to zero.
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
        return $"{t.Seconds}s";
    }

    public static string Ago(long seconds)
        => seconds < 60 ? "just now" : Span(seconds / 60 * 60) + " ago";

    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// The unchecked cast keeps the bit pattern of negative codes, so -1 becomes 0xFFFFFFFF.
    /// </summary>
    public static string Hex(int code) => "0x" + unchecked((uint)code).ToString("X8");
}
