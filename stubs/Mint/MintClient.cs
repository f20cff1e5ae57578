// A stand-in for the maker's Mint client: updates to the product and its anonymous daily install count.
// Its server is the folder named by MINT_FEED: update.json (Version, Size, Notes, File, Sha256) beside the
// installer file it names, and counts.txt, which each count is added to. With MINT_FEED unset, or the
// folder or its file unreadable, the server can't be reached.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mint.Client;

public sealed class MintClient
{
    private readonly string _product;
    private readonly string _version;
    private readonly string _folder;

    /// <param name="folder">Where the client keeps its own state: the counting switch, the random id and downloads.</param>
    public MintClient(string product, string version, string folder)
    {
        _product = product;
        _version = version;
        _folder = folder;
    }

    private string StateFile => Path.Combine(_folder, "client.json");

    private static string Feed() =>
        Environment.GetEnvironmentVariable("MINT_FEED") is { Length: > 0 } feed ? feed : throw new MintUnreachableException();

    private static bool Unreachable(Exception e) => e is IOException or UnauthorizedAccessException or JsonException;

    /// <summary>The update the server offers, where it is newer than this version.</summary>
    public async Task<UpdateCheck> CheckForUpdateAsync()
    {
        try
        {
            var update = JsonSerializer.Deserialize<UpdateInfo>(await File.ReadAllTextAsync(Path.Combine(Feed(), "update.json")))
                ?? throw new MintUnreachableException();
            return new UpdateCheck { Update = Version.Parse(update.Version) > Version.Parse(_version) ? update : null };
        }
        catch (Exception e) when (Unreachable(e)) { throw new MintUnreachableException(e); }
    }

    /// <summary>The path of the downloaded installer, reporting 0 to 1 as it copies. A file whose SHA-256
    /// differs from the server's is removed.</summary>
    public async Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress)
    {
        var target = Path.Combine(_folder, "Downloads", Path.GetFileName(update.File));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var from = File.OpenRead(Path.Combine(Feed(), update.File)))
            await using (var to = File.Create(target))
            {
                var buffer = new byte[81920];
                int read;
                progress?.Report(0);
                while ((read = await from.ReadAsync(buffer)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read));
                    progress?.Report((double)from.Position / from.Length);
                }
            }
            string hash;
            await using (var file = File.OpenRead(target)) hash = Convert.ToHexString(await SHA256.HashDataAsync(file));
            if (!hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(target);
                throw new UpdateVerificationException("The download did not match the update's checksum, so it was removed. Nothing was installed.");
            }
            progress?.Report(1);
            return target;
        }
        catch (Exception e) when (Unreachable(e)) { throw new MintUnreachableException(e); }
    }

    /// <summary>Starts the installer; a Win32Exception where it can't start.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = true })?.Dispose();

    public bool IsInstallCountingEnabled => Load().Counting;

    public void SetInstallCountingEnabled(bool enabled)
    {
        var saved = Load();
        saved.Counting = enabled;
        Save(saved);
    }

    /// <summary>The daily count: when counting is on and a day has passed since the last, tells the server
    /// a random id (made once and kept), the version and that this is the free app.</summary>
    public async Task CountInstallIfDueAsync()
    {
        var saved = Load();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (!saved.Counting || now - saved.LastCount < 86400) return;
        if (saved.Id == "") saved.Id = Guid.NewGuid().ToString("N");
        try { await File.AppendAllTextAsync(Path.Combine(Feed(), "counts.txt"), $"{saved.Id} {_product} {_version} free{Environment.NewLine}"); }
        catch (Exception e) when (Unreachable(e)) { throw new MintUnreachableException(e); }
        saved.LastCount = now;
        Save(saved);
    }

    private Saved Load() => File.Exists(StateFile) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(StateFile)) ?? new() : new();

    private void Save(Saved saved)
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(saved));
    }

    private sealed class Saved
    {
        public bool Counting { get; set; } = true;
        public string Id { get; set; } = "";
        public long LastCount { get; set; }
    }
}

public sealed class UpdateCheck
{
    /// <summary>Null when this is the newest version.</summary>
    public UpdateInfo? Update { get; init; }
}

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    /// <summary>In bytes.</summary>
    public long Size { get; set; }
    public string Notes { get; set; } = "";
    public string File { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class MintUnreachableException(Exception? inner = null) : Exception("The Mint server could not be reached.", inner);

public sealed class UpdateVerificationException(string message) : Exception(message);
