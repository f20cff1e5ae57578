// A stand-in for winget's COM API, namespace Microsoft.Management.Deployment: only the types and members
// that Evergreen calls, all of them computed from the state file (see State.cs).
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace Microsoft.Management.Deployment;

public enum ConnectResultStatus { Ok, CatalogError }
public enum FindPackagesResultStatus { Ok }
/// <summary>
/// Only Ok and InstallError exist in this stub, unlike winget, which has further statuses such as
/// DownloadError, ManifestError and NoApplicableUpgrade. Every failure here, including a package
/// that cannot be found, comes back as InstallError.
/// </summary>
public enum InstallResultStatus { Ok, InstallError }
public enum CompareResult { Lesser, Equal, Greater }
public enum CompositeSearchBehavior { LocalCatalogs }
public enum LocalPackageCatalog { InstalledPackages }
public enum PackageMatchField { Id }
public enum PackageFieldMatchOption { Equals }
public enum PackageInstallMode { Default, Silent }
/// <summary>
/// Queued and Finished are missing from this stub, unlike winget, which reports Queued before a
/// download begins and Finished when the install is done; this stub's Run never reports either.
/// </summary>
public enum PackageInstallProgressState { Downloading, Installing, PostInstall }
public enum PackageVersionMetadataField { InstalledLocation, InstalledScope }
public enum PackageInstallerType { Unknown, Exe, Inno, Msi, Msix, Nullsoft, Wix, Zip }
public enum ElevationRequirement { Unknown, ElevationRequired, ElevationProhibited, ElevatesSelf }

public sealed class PackageManager
{
    public string Version => StubState.Load().Version;

    public IReadOnlyList<PackageCatalogReference> GetPackageCatalogs() => StubState.Load().Catalogs.Select(PackageCatalogReference.Remote).ToList();

    public PackageCatalogReference? GetPackageCatalogByName(string name) => GetPackageCatalogs().FirstOrDefault(c => c.Info.Name == name);

    public PackageCatalogReference GetLocalPackageCatalog(LocalPackageCatalog catalog) => new(new PackageCatalogInfo(), [], Search.Local);

    public PackageCatalogReference CreateCompositePackageCatalog(CreateCompositePackageCatalogOptions options) =>
        new(new PackageCatalogInfo(), options.Catalogs.Select(c => c.Info.Name).ToList(), Search.Composite);

    public IAsyncOperationWithProgress<InstallResult, InstallProgress> UpgradePackageAsync(CatalogPackage package, InstallOptions options) =>
        Run(package, options, package.InstalledVersion?.Id);

    public IAsyncOperationWithProgress<InstallResult, InstallProgress> InstallPackageAsync(CatalogPackage package, InstallOptions options) =>
        Run(package, options, null);

    /// <summary>Downloading over the package's size, then installing, then the version written to the
    /// state file: the one asked for, else the newest.</summary>
    private static IAsyncOperationWithProgress<InstallResult, InstallProgress> Run(CatalogPackage package, InstallOptions options, string? localId) =>
        AsyncInfo.Run<InstallResult, InstallProgress>((_, progress) => Task.Run(() =>
        {
            var state = StubState.Load();
            var found = state.Find(package.Catalog, package.Id);
            if (found == null) return new InstallResult { Status = InstallResultStatus.InstallError, ExtendedErrorCode = new COMException("No package found.", unchecked((int)0x8A150014)) };
            for (var part = 0; part <= 2; part++)
            {
                var done = found.DownloadSize * (ulong)part / 2;
                progress.Report(new InstallProgress
                {
                    State = PackageInstallProgressState.Downloading, BytesDownloaded = done, BytesRequired = found.DownloadSize,
                    DownloadProgress = found.DownloadSize == 0 ? 0 : (double)done / found.DownloadSize,
                });
            }
            progress.Report(new InstallProgress { State = PackageInstallProgressState.Installing });
            // Only PackageVersionId is read from the options. PackageInstallMode,
            // AcceptPackageAgreements and LogOutputPath are ignored, unlike winget, which uses
            // them to choose the installer's silent switches, to decide on package agreements and
            // to write its log file.
            var failure = state.Apply(found, options.PackageVersionId?.Version ?? StubState.Newest(found), localId);
            return failure is { } f
                ? new InstallResult { Status = InstallResultStatus.InstallError, ExtendedErrorCode = new COMException("The installer failed.", f.Code), InstallerErrorCode = f.InstallerCode }
                : new InstallResult { Status = InstallResultStatus.Ok };
        }));
}

internal enum Search { Local, Composite, Remote }

public sealed class PackageCatalogInfo
{
    public string Name { get; init; } = "";
    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public string Argument { get; init; } = "";
    public bool Explicit { get; init; }
}

public sealed class PackageCatalogReference
{
    internal PackageCatalogReference(PackageCatalogInfo info, List<string> catalogs, Search search)
    {
        Info = info;
        Catalogs = catalogs;
        Search = search;
    }

    /// <summary>One of the state file's catalogues; with none, a blank one that searches nothing.</summary>
    internal static PackageCatalogReference Remote(StubCatalog? c) => new(
        new PackageCatalogInfo { Name = c?.Name ?? "", Id = c?.Id ?? "", Type = c?.Type ?? "", Argument = c?.Argument ?? "", Explicit = c?.Explicit ?? false },
        c == null ? [] : [c.Name], Search.Remote);

    public PackageCatalogInfo Info { get; }

    /// <summary>The names of the state file's catalogues that it searches.</summary>
    internal List<string> Catalogs { get; }
    internal Search Search { get; }

    public IAsyncOperation<ConnectResult> ConnectAsync() => AsyncInfo.Run(_ => Task.FromResult(Connect()));

    /// <summary>The local catalogue connects always; others unless one of theirs can't be reached now.</summary>
    public ConnectResult Connect() =>
        StubState.Load().Catalogs.Any(c => c.Unreachable && Catalogs.Contains(c.Name))
            ? new ConnectResult { Status = ConnectResultStatus.CatalogError, ExtendedErrorCode = new COMException("The server name could not be resolved.", unchecked((int)0x80072EE7)) }
            : new ConnectResult { Status = ConnectResultStatus.Ok, PackageCatalog = new PackageCatalog(this) };
}

public sealed class CreateCompositePackageCatalogOptions
{
    public IList<PackageCatalogReference> Catalogs { get; } = new List<PackageCatalogReference>();
    public CompositeSearchBehavior CompositeSearchBehavior { get; set; }
}

public sealed class ConnectResult
{
    public ConnectResultStatus Status { get; init; }
    public PackageCatalog PackageCatalog { get; init; } = null!;
    public Exception? ExtendedErrorCode { get; init; }
}

public sealed class PackageCatalog
{
    private readonly PackageCatalogReference _reference;

    internal PackageCatalog(PackageCatalogReference reference) => _reference = reference;

    public PackageCatalogInfo Info => _reference.Info;

    /// <summary>A single catalogue lists its packages; the local one and a composite list the installed
    /// programs, a composite joining each to its package where one of its catalogues has it.</summary>
    public IAsyncOperation<FindPackagesResult> FindPackagesAsync(FindPackagesOptions options) => AsyncInfo.Run(_ =>
    {
        var state = StubState.Load();
        var catalogs = state.Catalogs.Where(c => _reference.Catalogs.Contains(c.Name)).ToList();
        var packages = _reference.Search == Search.Remote
            ? catalogs.SelectMany(c => c.Packages.Select(p => new CatalogPackage(c, p, state.Installed.FirstOrDefault(i => i.PackageId == p.Id))))
            : state.Installed.Select(i =>
            {
                var catalog = _reference.Search == Search.Local ? null : catalogs.FirstOrDefault(c => c.Packages.Any(p => p.Id == i.PackageId));
                return new CatalogPackage(catalog, catalog?.Packages.First(p => p.Id == i.PackageId), i);
            });
        var ids = options.Filters.Where(f => f.Field == PackageMatchField.Id).Select(f => f.Value).ToList();
        return Task.FromResult(new FindPackagesResult
        {
            Matches = packages.Where(p => ids.All(id => p.Id == id)).Select(p => new MatchResult { CatalogPackage = p }).ToList(),
        });
    });
}

public sealed class FindPackagesOptions
{
    public IList<PackageMatchFilter> Filters { get; } = new List<PackageMatchFilter>();
}

public sealed class PackageMatchFilter
{
    public PackageMatchField Field { get; set; }
    public PackageFieldMatchOption Option { get; set; }
    public string Value { get; set; } = "";
}

public sealed class FindPackagesResult
{
    public FindPackagesResultStatus Status { get; init; }
    public IReadOnlyList<MatchResult> Matches { get; init; } = [];
}

public sealed class MatchResult
{
    public CatalogPackage CatalogPackage { get; init; } = null!;
}

public sealed class CatalogPackage
{
    private readonly StubCatalog? _catalog;
    private readonly StubPackage? _package;
    private readonly StubInstalled? _installed;

    internal CatalogPackage(StubCatalog? catalog, StubPackage? package, StubInstalled? installed)
    {
        _catalog = catalog;
        _package = package;
        _installed = installed;
    }

    internal string Catalog => _catalog?.Name ?? "";

    /// <summary>A program winget doesn't know goes by its local id.</summary>
    public string Id => _package?.Id ?? _installed!.LocalId;
    public string Name => _installed?.Name ?? _package!.Name;

    public PackageVersionInfo? InstalledVersion => _installed == null ? null : new PackageVersionInfo(_catalog, _package, _installed, _installed.Version);

    public IReadOnlyList<PackageVersionId> AvailableVersions =>
        _package == null ? [] : _package.Versions.Select(v => new PackageVersionId { Version = v }).ToList();

    /// <summary>The newest version, with its catalogue; none for a program winget doesn't know.</summary>
    public PackageVersionInfo DefaultInstallVersion => _package == null ? null! : new PackageVersionInfo(_catalog, _package, null, StubState.Newest(_package));

    public bool IsUpdateAvailable => _package != null && _installed != null && StubState.Compare(StubState.Newest(_package), _installed.Version) > 0;
}

public sealed class PackageVersionId
{
    public string Version { get; init; } = "";
}

public sealed class PackageVersionInfo
{
    private readonly StubCatalog? _catalog;
    private readonly StubPackage? _package;
    private readonly StubInstalled? _installed;

    internal PackageVersionInfo(StubCatalog? catalog, StubPackage? package, StubInstalled? installed, string version)
    {
        _catalog = catalog;
        _package = package;
        _installed = installed;
        Version = version;
    }

    /// <summary>The local id for the installed version, the package id for an available one.</summary>
    public string Id => _installed?.LocalId ?? _package!.Id;
    public string Version { get; }
    public string Publisher => _installed?.Publisher ?? _package!.Publisher;

    public PackageCatalog PackageCatalog => new(PackageCatalogReference.Remote(_catalog));

    public string GetMetadata(PackageVersionMetadataField field) => field switch
    {
        PackageVersionMetadataField.InstalledScope => _installed?.Scope ?? "",
        _ => _installed?.Location ?? "",
    };

    public CompareResult CompareToVersion(string version) => StubState.Compare(Version, version) switch
    {
        > 0 => CompareResult.Greater,
        < 0 => CompareResult.Lesser,
        _ => CompareResult.Equal,
    };

    public CatalogPackageMetadata GetCatalogPackageMetadata() => new()
    {
        Publisher = _package?.Publisher ?? "", PackageUrl = _package?.Homepage ?? "",
        PublisherUrl = _package?.PublisherUrl ?? "", ReleaseNotesUrl = _package?.ReleaseNotesUrl ?? "",
    };

    public PackageInstallerInfo GetApplicableInstaller(InstallOptions options) => new()
    {
        InstallerType = _package?.InstallerType ?? PackageInstallerType.Unknown,
        ElevationRequirement = _package?.Elevation ?? ElevationRequirement.Unknown,
    };
}

public sealed class CatalogPackageMetadata
{
    public string Publisher { get; init; } = "";
    public string PackageUrl { get; init; } = "";
    public string PublisherUrl { get; init; } = "";
    public string ReleaseNotesUrl { get; init; } = "";
}

public sealed class PackageInstallerInfo
{
    public PackageInstallerType InstallerType { get; init; }
    public ElevationRequirement ElevationRequirement { get; init; }
}

public sealed class InstallOptions
{
    public PackageInstallMode PackageInstallMode { get; set; }
    public bool AcceptPackageAgreements { get; set; }
    public bool AllowUpgradeToUnknownVersion { get; set; }
    public PackageVersionId? PackageVersionId { get; set; }
    public string LogOutputPath { get; set; } = "";
}

public struct InstallProgress
{
    public PackageInstallProgressState State { get; set; }
    public ulong BytesDownloaded { get; set; }
    public ulong BytesRequired { get; set; }
    public double DownloadProgress { get; set; }
}

public sealed class InstallResult
{
    public InstallResultStatus Status { get; init; }
    /// <summary>
    /// Nothing in this stub sets RebootRequired, so it is always false, unlike winget, which sets
    /// it when the installer asks for a restart.
    /// </summary>
    public bool RebootRequired { get; init; }
    public Exception? ExtendedErrorCode { get; init; }
    public uint InstallerErrorCode { get; init; }
}
