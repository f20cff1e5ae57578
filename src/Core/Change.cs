namespace Evergreen.Core;

/// <summary>What Engine.Changed reports, so each page redraws only what it shows.</summary>
public enum Change
{
    /// <summary>The snapshot, the rules, or whether a check is running.</summary>
    List,
    /// <summary>The update queue: a job added, started, finished or removed.</summary>
    Jobs,
    /// <summary>How far a running job has come.</summary>
    Progress,
}
