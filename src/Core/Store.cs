using Mint.Client;

namespace Evergreen.Core;

/// <summary>The link to the maker's Mint service: updates to Evergreen itself, and the anonymous daily
/// install count.</summary>
public static class Store
{
    /// <summary>The assembly's version, in three parts. Set before Client, which is made with it.</summary>
    public static string Version { get; } = typeof(Store).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public const string SiteUrl = "https://makersite.example";
    public const string PrivacyUrl = SiteUrl + "/privacy";

    public static MintClient Client { get; } = new("Evergreen", Version, Path.Combine(Paths.DataDir, "Mint"));

    /// <summary>The update the last check found; null when there is none, or no check has run.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }

    /// <summary>Sends the daily count when it is due. It runs in the background, so it never holds up the
    /// window, and it never throws.</summary>
    public static void PingIfDue()
    {
        _ = Task.Run(async () =>
        {
            try { await Client.CountInstallIfDueAsync(); }
            catch (MintUnreachableException) { }
            catch (Exception ex) { Log.Write("Install count: " + ex.Message); }
        });
    }
}
