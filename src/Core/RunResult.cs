namespace Evergreen.Core;

/// <summary>One winget outcome, from its COM API or its command line. It crosses from the helper process
/// as JSON, so it is plain properties only.</summary>
public sealed class RunResult
{
    public bool Ok { get; set; }
    public string Status { get; set; } = "";
    /// <summary>winget's own code (an HRESULT), or the command line's exit code.</summary>
    public int Code { get; set; }
    public long InstallerCode { get; set; }
    public string Text { get; set; } = "";
    /// <summary>The version winget reads back once it is done; empty when it was not read.</summary>
    public string InstalledAfter { get; set; } = "";
    public bool RebootRequired { get; set; }
}
