// A stand-in for winget, the Windows Package Manager: the world it works on. One JSON file named by
// WINGET_STUB_STATE holds this PC's catalogues, their packages and the installed programs; it is read
// at each call and written back after an install or an upgrade.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Management.Deployment;

internal sealed class StubState
{
    public string Version { get; set; } = "1.9.25200";
    public List<StubCatalog> Catalogs { get; set; } = [];
    public List<StubInstalled> Installed { get; set; } = [];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private static string File => Environment.GetEnvironmentVariable("WINGET_STUB_STATE") ?? "";

    /// <summary>With no file named, or none there: no catalogues and nothing installed.</summary>
    public static StubState Load() =>
        File != "" && System.IO.File.Exists(File) ? JsonSerializer.Deserialize<StubState>(System.IO.File.ReadAllText(File), Json) ?? new() : new();

    private void Save()
    {
        if (File != "") System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>The package with this id in the named catalogue, or in any where none is named.</summary>
    public StubPackage? Find(string? catalog, string id) =>
        Catalogs.Where(c => catalog == null || c.Name == catalog).SelectMany(c => c.Packages).FirstOrDefault(p => p.Id == id);

    /// <summary>Installs or upgrades one package: the installed program named by localId takes the
    /// version, or a new one is added. A package set to fail changes nothing and gives its failure.</summary>
    public (int Code, uint InstallerCode)? Apply(StubPackage package, string version, string? localId)
    {
        if (package.FailCode != 0) return (package.FailCode, package.FailInstallerCode);
        var target = Installed.FirstOrDefault(i => i.LocalId == localId);
        if (target == null)
        {
            target = new StubInstalled { LocalId = @"ARP\User\X64\" + package.Id, PackageId = package.Id, Name = package.Name, Publisher = package.Publisher, Scope = "User" };
            Installed.Add(target);
        }
        target.Version = version;
        Save();
        return null;
    }

    public static string Newest(StubPackage package) => package.Versions.OrderByDescending(v => v, Comparer<string>.Create(Compare)).First();

    /// <summary>Dotted versions part by part as numbers; a missing or unreadable part counts as 0.</summary>
    public static int Compare(string a, string b)
    {
        var x = a.Split('.');
        var y = b.Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long.TryParse(i < x.Length ? x[i] : "0", out var m);
            long.TryParse(i < y.Length ? y[i] : "0", out var n);
            if (m != n) return m.CompareTo(n);
        }
        return 0;
    }
}

internal sealed class StubCatalog
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public string Type { get; set; } = "Microsoft.PreIndexed.Package";
    public string Argument { get; set; } = "";
    public bool Explicit { get; set; }
    public bool Unreachable { get; set; }
    public List<StubPackage> Packages { get; set; } = [];
}

internal sealed class StubPackage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public List<string> Versions { get; set; } = [];
    public PackageInstallerType InstallerType { get; set; } = PackageInstallerType.Exe;
    public ElevationRequirement Elevation { get; set; }
    public string Homepage { get; set; } = "";
    public string PublisherUrl { get; set; } = "";
    public string ReleaseNotesUrl { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    public ulong DownloadSize { get; set; }
    /// <summary>Where not 0, installing or updating it fails with this winget code and the installer's exit code.</summary>
    public int FailCode { get; set; }
    public uint FailInstallerCode { get; set; }
}

internal sealed class StubInstalled
{
    public string LocalId { get; set; } = "";
    /// <summary>The package it is; null where winget doesn't know it.</summary>
    public string? PackageId { get; set; }
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string Scope { get; set; } = "User";
    public string Location { get; set; } = "";
}
