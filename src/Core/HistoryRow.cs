namespace Evergreen.Core;

/// <summary>One row of the history table, as Db writes and reads it.</summary>
public sealed class HistoryRow
{
    public long Id { get; set; }
    public long Ts { get; set; }
    public string PackageId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Source { get; set; } = "";
    public string FromVersion { get; set; } = "";
    public string ToVersion { get; set; } = "";
    /// <summary>update | install</summary>
    public string Kind { get; set; } = "update";
    /// <summary>ok | failed</summary>
    public string Result { get; set; } = "";
    public string Message { get; set; } = "";
    public int Code { get; set; }
    public long InstallerCode { get; set; }
    public bool Elevated { get; set; }
    public bool Auto { get; set; }
}
