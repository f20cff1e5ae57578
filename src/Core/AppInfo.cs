/*
 * Plain mutable records for one package (AppInfo) and one package source (SourceInfo). Every
 * string defaults to empty rather than null. NeedsHelper and Key are computed from other fields on
 * each read rather than stored.
 */
namespace Evergreen.Core;

public sealed class AppInfo
{
    public string Id { get; set; } = "";
    public string LocalId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Installed { get; set; } = "";
    public string Available { get; set; } = "";
    public string Source { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Location { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string Homepage { get; set; } = "";
    public string ReleaseNotesUrl { get; set; } = "";
    public string Elevation { get; set; } = "";
    public string InstallerType { get; set; } = "";
    public string Caveat { get; set; } = "";

    public bool Tracked { get; set; }
    public bool HasUpdate { get; set; }
    public bool UnknownVersion { get; set; }
    public long InstalledOn { get; set; }
    /// <summary>
    /// True only when all three hold: System scope, an Msi or Wix installer, and elevation other
    /// than Prohibited. The `or` pattern applies to InstallerType alone, so a User-scope Msi
    /// package gives false.
    /// </summary>
    public bool NeedsHelper =>
        Scope == "System" && InstallerType is "Msi" or "Wix" && Elevation != "Prohibited";
    public long? Size { get; set; }
    /// <summary>
    /// Joins Id and LocalId with a bar, so entries that share an Id but differ in LocalId get
    /// different keys; Id "X" with an empty LocalId gives "X|".
    /// </summary>
    public string Key => $"{Id}|{LocalId}";
}

public sealed class SourceInfo
{
    public string Name { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string Argument { get; set; } = "";
    public string Type { get; set; } = "";
}
