using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Evergreen.Core;

/// The queue of updates that need administrator rights, run in one helper process with one UAC
/// prompt. Four pieces: the launcher that stages a batch and starts the helper; the helper's side,
/// which runs each update and reports back; the file the result text travels through; and the
/// cancel file the launcher writes when Stop is pressed.
public static class Elevated
{
    /// One entry of the queue as the helper reads it. Unknown is true for an update of unknown version.
    public sealed class Item
    {
        public int Index { get; set; }
        public string Id { get; set; } = "";
        public string Source { get; set; } = "";
        public string Version { get; set; } = "";
        public bool Unknown { get; set; }
    }

    /// One line of the progress file. Index -1 with Event "end" is the clean finish; every other
    /// line names the queue position it is about, so one file carries the whole batch.
    public sealed class Report
    {
        public int Index { get; set; }
        public string Event { get; set; } = "";
        public RunResult? Result { get; set; }
    }

    static string JobFile(string dir) => Path.Combine(dir, "job.json");
    static string OutFile(string dir) => Path.Combine(dir, "out.jsonl");
    /// <summary>
    /// One marker per queue position, so cancelling one job never touches the others.
    /// </summary>
    static string CancelFile(string dir, int index) => Path.Combine(dir, $"cancel-{index}");

    // --- Launcher (runs in the app) ---

    /// Runs the selected updates in one administrator process: one UAC prompt, the queue read
    /// from a file the current user owns. Returns false when the prompt is refused, which is not
    /// a failure of any of them.
    public static bool RunBatch(IReadOnlyList<Job> jobs, Action<Job> started, Action<Job, RunResult> finished, Action<Job> cancelled)
    {
        // A fresh GUID folder per batch. The helper refuses any folder whose name is not a GUID in
        // this "N" form.
        var dir = Path.Combine(Paths.BatchDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Index is the position in jobs, and reports map back to a job only through it.
            var items = jobs.Select((j, i) => new Item { Index = i, Id = j.App.Id, Source = j.App.Source, Version = j.App.Available, Unknown = j.App.UnknownVersion }).ToList();
            File.WriteAllText(JobFile(dir), JsonSerializer.Serialize(items));
            // The empty file exists before the helper starts, so ReadNew's FileMode.Open finds it
            // from the first pass.
            File.WriteAllText(OutFile(dir), "");

            Process helper;
            try
            {
                var noElevate = Environment.GetEnvironmentVariable("EVERGREEN_HELPER_NO_ELEVATE") == "1";
                // UseShellExecute must be true for the runas verb to apply. The folder is quoted
                // because the path may contain spaces.
                var si = new ProcessStartInfo(Environment.ProcessPath!, $"--elevated-batch \"{dir}\"") { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                si.Verb = noElevate ? "" : "runas";
                helper = Process.Start(si) ?? throw new InvalidOperationException("The helper could not be started.");
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223) { return false; }

            var state = new int[jobs.Count]; // 0 queued, 1 running, 2 reported
            long read = 0;
            bool reported = false;
            using (helper)
            {
                while (true)
                {
                    // Checked before reading, so the pass that sees the exit still drains every
                    // line written before it, and only then breaks.
                    bool exited = helper.HasExited;
                    for (int i = 0; i < jobs.Count; i++)
                        if (state[i] == 0 && jobs[i].CancelRequested && !File.Exists(CancelFile(dir, i)))
                            File.WriteAllText(CancelFile(dir, i), ""); // an empty marker is enough; the helper only tests for its presence
                    foreach (var r in ReadNew(dir, ref read))
                    {
                        if (r.Event == "end") { reported = true; continue; }
                        // Indexes outside the queue are ignored rather than trusted.
                        if (r.Index < 0 || r.Index >= jobs.Count) continue;
                        var job = jobs[r.Index];
                        if (r.Event == "start") { state[r.Index] = 1; started(job); }
                        else if (r.Event == "done") { state[r.Index] = 2; finished(job, r.Result ?? new RunResult { Status = "Exception", Text = "The helper sent no result." }); }
                        else if (r.Event == "cancelled") { state[r.Index] = 2; cancelled(job); }
                    }
                    if (exited) break;
                    Thread.Sleep(400);
                }
            }
            // Whatever the helper never got to report gets an honest outcome.
            for (int i = 0; i < jobs.Count; i++)
            {
                if (state[i] == 1) finished(jobs[i], new RunResult { Status = "Exception", Text = "The administrator helper stopped before this update finished, so its result is not known." });
                else if (state[i] == 0) cancelled(jobs[i]);
            }
            if (!reported) Log.Write("Elevated batch: the helper exited without finishing its report.");
            return true;
        }
        finally
        {
            // Runs on every path, including a refused prompt, so no staging folder is left behind.
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// The bytes of the progress file past the last read, split into whole lines; a partial line
    /// at the end stays unread until the next pass.
    static List<Report> ReadNew(string dir, ref long read)
    {
        var list = new List<Report>();
        try
        {
            using var fs = new FileStream(OutFile(dir), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // read counts bytes, not characters, so the seek lands exactly after the last consumed
            // newline.
            if (fs.Length <= read) return list;
            fs.Seek(read, SeekOrigin.Begin);
            using var reader = new StreamReader(fs);
            var text = reader.ReadToEnd();
            var cut = text.LastIndexOf('\n');
            if (cut < 0) return list;
            // Example: "a\nb" advances read by 2 and leaves "b" for the next pass. A line that
            // fails to parse is dropped.
            read += Encoding.UTF8.GetByteCount(text[..(cut + 1)]);
            foreach (var line in text[..cut].Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                try { if (JsonSerializer.Deserialize<Report>(line) is { } r) list.Add(r); }
                catch { }
            }
        }
        catch (IOException) { } // the helper is mid-write; the line arrives on the next pass
        return list;
    }

    // --- Helper (the elevated batch process) ---

    /// Entry point of the helper. Every queued update runs in order; every outcome and every
    /// cancellation is reported before the next starts. Exit code 0 means the report ended
    /// cleanly; the launcher reports anything missing from it as unknown.
    public static int HelperMain(string dir)
    {
        // One JSON object per line, appended; the launcher consumes only up to the last newline.
        void Say(Report r) => File.AppendAllText(OutFile(dir), JsonSerializer.Serialize(r) + "\n");
        try
        {
            dir = Path.GetFullPath(dir);
            // The full path's last segment must be a GUID in "N" form and job.json must exist;
            // otherwise the helper exits with 2 and runs nothing.
            if (!Guid.TryParseExact(Path.GetFileName(dir), "N", out _) || !File.Exists(JobFile(dir)))
                return 2; // not one of our staging folders
            var items = JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(JobFile(dir))) ?? new();
            var winget = Winget.ExePath();
            foreach (var it in items)
            {
                if (File.Exists(CancelFile(dir, it.Index)))
                {
                    Say(new Report { Index = it.Index, Event = "cancelled" });
                    continue;
                }
                Say(new Report { Index = it.Index, Event = "start" });
                // With no winget, every item still gets a start and a done line instead of the
                // batch aborting.
                var res = winget == null
                    ? new RunResult { Status = "Exception", Text = "winget is not available to the administrator account that approved the prompt." }
                    : Winget.UpgradeCli(it.Id, it.Source, it.Version, it.Unknown, winget);
                Log.Write($"Elevated update of {it.Id} to {it.Version}: {(res.Ok ? "ok" : Fmt.Hex(res.Code) + " " + res.Text)}");
                Say(new Report { Index = it.Index, Event = "done", Result = res });
            }
            // Written only after every item, so an exception exits with 1 and no end line, and the
            // launcher settles whatever is left unreported.
            Say(new Report { Index = -1, Event = "end" });
            return 0;
        }
        catch (Exception e)
        {
            Log.Write("Elevated helper: " + e);
            return 1;
        }
    }
}
