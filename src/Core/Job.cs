/*
 * Tracks one install or update job. JobState numbers its stages in order, so Finished treats Done,
 * Failed, Cancelled and any higher value as terminal. Job carries the fields that change as the
 * job runs.
 */
namespace Evergreen.Core;

public static class JobState
{
    public const int Queued = 0, Starting = 1, Downloading = 2, Installing = 3, Done = 4, Failed = 5, Cancelled = 6;
    public static bool Finished(int s) => s >= Done;
}

public sealed class Job
{
    public required AppInfo App { get; init; }

    /// <summary>update | install</summary>
    public string Kind { get; init; } = "update";

    /// <summary>
    /// Volatile, so a write made on one thread is seen by readers on another without a lock.
    /// </summary>
    public volatile int State;

    /// <summary>0..1; NaN: winget does not say</summary>
    public double Progress = double.NaN;

    public string Message = "";

    public long BytesDone;

    public long BytesTotal;

    public int Index { get; set; }

    public bool Auto { get; init; }

    public bool CancelRequested;

    public string? ElevatedBatch { get; init; }
}
