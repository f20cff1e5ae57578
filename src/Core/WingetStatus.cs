namespace Evergreen.Core;

/// <summary>
/// Result of locating winget. Problem holds the detail, and Message is the short text for display.
/// </summary>
public sealed class WingetStatus
{
    public bool Ok { get; init; }
    public string Version { get; init; } = "";
    public string Problem { get; init; } = "";

    /// <summary>The line shown in the UI</summary>
    public string Message { get; init; } = "";
}
