using Microsoft.Management.Deployment;
using Microsoft.Win32;

namespace Evergreen.Core;

public static partial class Engine
{
	public static bool Checking { get; private set; }

	/// <summary>
	/// A listener that throws is logged and swallowed, so a faulty window handler cannot stop the
	/// worker thread or a check halfway.
	/// </summary>
	private static void Raise(Change what)
	{
		try { Changed?.Invoke(what); }
		catch (Exception ex) { Log.Write("Engine listener: " + ex.Message); }
	}

	/// <summary>Called once at startup, with the database open.</summary>
	public static void Start(Db db)
	{
		_db = db;
		_rules = db.Rules();
		if (Demo.Enabled)
		{
			// The demo rules are seeded again on every launch, so the list is read back after
			// seeding, not before.
			Demo.Seed(db);                      // fresh every launch
			_rules = db.Rules();
			Snap = Demo.Snapshot();
			_jobs.AddRange(Demo.Jobs(Snap));
			return;
		}
		Snap = db.GetState<Snapshot>("snapshot") ?? new Snapshot();
	}

	public static Settings Settings => _db!.LoadSettings();
	public static IReadOnlyList<Rule> Rules { get { lock (Gate) return _rules.ToList(); } }
	/// <summary>The rule for one app, ignoring one that is out of date (a skip is for the
	/// version it was written for, and a newer release is a new piece of news).</summary>
	public static Rule? ActiveRule(AppInfo app)
	{
		Rule? rule;
		lock (Gate) rule = _rules.FirstOrDefault(r => r.Id == app.Id);
		if (rule == null) return null;
		// A skip only hides the exact version it was written for; once Available moves on, the app
		// counts as waiting again.
		if (rule.Kind == "skip" && rule.Version != app.Available) return null;
		return rule;
	}

	public static Rule? RuleFor(string id) { lock (Gate) return _rules.FirstOrDefault(r => r.Id == id); }

	public static void SetRule(AppInfo app, string kind)
	{
		var rule = new Rule
		{
			Id = app.Id, Kind = kind, Name = app.Name, Created = Fmt.Now,
			Version = kind == "skip" ? app.Available : kind == "pin" ? app.Installed : "",
		};
		_db!.SetRule(rule);
		// The list is reread from the database rather than patched, so memory always matches what
		// was saved.
		lock (Gate) _rules = _db.Rules();
		Log.Write($"Rule: {app.Id} {rule.Describe().ToLowerInvariant()}.");
		Raise(Change.List);
	}

	public static void RemoveRule(string id)
	{
		_db!.RemoveRule(id);
		lock (Gate) _rules = _db.Rules();
		Log.Write("Rule removed: " + id + ".");
		Raise(Change.List);
	}

	public static List<AppInfo> Updates =>
		Snap.Apps.Where(a => a.HasUpdate && ActiveRule(a) == null).ToList();
	public static List<(AppInfo App, Rule Rule)> Held =>
		Snap.Apps.Where(a => a.HasUpdate)
			.Select(a => (App: a, Rule: ActiveRule(a))).Where(x => x.Rule != null)
			.Select(x => (x.App, x.Rule!)).ToList();
	public static int UpToDate => Snap.Apps.Count(a => a.Tracked && !a.HasUpdate);

	/// <summary>Re-run winget and rescan the registry. One at a time per process.</summary>
	public static async Task CheckAsync(string reason)
	{
		if (Demo.Enabled) return;
		// Test and set happen under one lock, so two callers at the same moment cannot both start
		// a check.
		lock (Gate) { if (Checking) return; Checking = true; }
		Raise(Change.List);
		try
		{
			var cfg = Settings;
			var status = await Task.Run(Winget.Probe);
			Status = status;
			if (!status.Ok)
			{
				CheckError = status.Message;
				Log.Write($"Check ({reason}): winget {status.Problem} {status.Version}");
				return;
			}
			// Settings are read once before the scan so the whole check works from one consistent
			// copy.
			var snap = await Task.Run(() => Winget.Scan(cfg.IncludeUnknown));
			// Stored sizes go on before the snapshot is published, so the first redraw already
			// shows them.
			ApplySizes(snap);
			// Rules are tidied against the new snapshot before it becomes Snap, so the list never
			// shows a stale skip beside a newer release.
			TidyRules(snap);
			Snap = snap;
			CheckError = "";
			_db!.SetState("snapshot", snap);
			Log.Write($"Check ({reason}): {snap.Apps.Count} installed, {snap.Apps.Count(a => a.Tracked)} tracked, " +
				$"{snap.Apps.Count(a => a.HasUpdate)} with updates, {Updates.Count} waiting. {snap.Warning}".TrimEnd());
			// A manual check never announces, since the user is already looking at the list.
			if (reason != "manual") AnnounceAvailable(cfg);
			// The look-up is not awaited; the check finishes and redraws without waiting on the
			// network.
			if (cfg.LookUpSizes && LongRunning) _ = Task.Run(() => LookUpSizes(snap));
		}
		catch (Exception ex)
		{
			CheckError = "The check did not finish: " + ex.Message;
			Log.Write($"Check ({reason}): {ex}");
		}
		finally { Checking = false; Raise(Change.List); }
	}

	/// <summary>A skip is forgotten the moment a newer release shows up (you only
	/// declined that one), and a pin moves up when Windows itself does.</summary>
	static void TidyRules(Snapshot snap)
	{
		bool changed = false;
		foreach (var rule in Rules)
		{
			var app = snap.Apps.FirstOrDefault(a => a.Id == rule.Id);
			if (app == null) continue;
			// A skip is only dropped for a tracked app, so one whose version cannot be read keeps
			// its skip.
			if (rule.Kind == "skip" && app.Tracked && rule.Version != app.Available) { _db!.RemoveRule(rule.Id); changed = true; }
			else if (rule.Kind == "pin" && !app.UnknownVersion && rule.Version != app.Installed)
			{ rule.Version = app.Installed; _db!.SetRule(rule); changed = true; }
		}
		if (changed) lock (Gate) _rules = _db!.Rules();
	}

	static void AnnounceAvailable(Settings cfg)
	{
		var pending = Updates;
		var ids = pending.Select(a => a.Id + "@" + a.Available).ToList();
		var seen = _db!.GetState<List<string>>("notified") ?? new List<string>();
		// The current set is saved before the early return, so something seen while notifications
		// were off is not announced later.
		_db.SetState("notified", ids);
		// No notice when every pending id@version was already in the last saved set, including
		// when nothing is pending.
		if (!cfg.NotifyAvailable || ids.All(seen.Contains)) return;   // only what is new
		var names = string.Join(", ", pending.Take(4).Select(a => a.Name)) +
					(pending.Count > 4 ? $" and {pending.Count - 4} more" : "");
		Notify?.Invoke(new Notice(
			pending.Count == 1 ? "1 update is available" : $"{pending.Count} updates are available", names, false, "Updates"));
	}

	/// <summary>Winget can ask how large an update is, and knows it once it is staged;
	/// it is written down per version so the list keeps it after a restart.</summary>
	static string SizeKey(AppInfo a) => a.Id + "@" + a.Available;

	/// <summary>The sizes the last look-up found, copied onto the applications the
	/// snapshot turned up, so the list reads right before winget has answered again.</summary>
	static void ApplySizes(Snapshot snap)
	{
		var known = _db!.GetState<Dictionary<string, long>>("sizes") ?? new Dictionary<string, long>();
		foreach (var app in snap.Apps.Where(a => a.HasUpdate))
			if (known.TryGetValue(SizeKey(app), out var size) && size > 0) app.Size = size;
	}

	/// <summary>Asks the installer itself how big the update's download is, for the
	/// applications that winget has reported nothing about, then writes the number down
	/// with the snapshot so the list reads the right size from the first paint after a
	/// restart. The answer holds for a version until that version is gone again, so a
	/// failed request is recorded as well; the list will not ask twice. Nothing is
	/// downloaded, and nothing waits on this.</summary>
	static async Task LookUpSizes(Snapshot snap)
	{
		try
		{
			var known = _db!.GetState<Dictionary<string, long>>("sizes") ?? new Dictionary<string, long>();
			bool grew = false;
			// The list is copied with ToList because Size is changed on these same objects inside
			// the loop.
			foreach (var app in snap.Apps.Where(a => a.HasUpdate && a.Size == null && a.Source == "winget" && !known.ContainsKey(SizeKey(a))).ToList())
			{
				long size = 0;
				var url = Winget.InstallerUrl(app);
				if (url != null)
					try
					{
						using var request = new HttpRequestMessage(HttpMethod.Head, url);
						using var answer = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
						if (answer.IsSuccessStatusCode) size = answer.Content.Headers.ContentLength ?? 0;
					}
					catch (Exception ex) { Log.Write("Size of " + app.Id + ": " + ex.Message); }
				// A failed or missing answer is saved as zero, so that version is never asked
				// about again, while ApplySizes ignores the zero.
				known[SizeKey(app)] = size;
				grew = true;
				if (size > 0) { app.Size = size; Raise(Change.List); }   // seen at once, saved in a moment
			}
			if (!grew) return;
			// Entries for versions no longer waiting are dropped, so the stored sizes cannot grow
			// without limit.
			var current = snap.Apps.Where(a => a.HasUpdate).Select(SizeKey).ToHashSet();
			_db.SetState("sizes", known.Where(k => current.Contains(k.Key)).ToDictionary(k => k.Key, k => k.Value));
			// The snapshot is only saved if no newer check has replaced it meanwhile, so an older
			// one never overwrites a newer one.
			if (ReferenceEquals(Snap, snap)) _db.SetState("snapshot", snap);   // carry it between runs
		}
		catch (Exception ex) { Log.Write("Sizes: " + ex.Message); }
	}

	// ------------------------------------------------------------------ the queue

	public static IReadOnlyList<Job> Jobs { get { lock (Gate) return _jobs.ToList(); } }
	public static bool Busy { get { lock (Gate) return _jobs.Any(j => !JobState.Finished(j.State)); } }

	public static Job? ActiveJob(AppInfo app)
	{
		lock (Gate) return _jobs.FirstOrDefault(j => j.App.Key == app.Key && !JobState.Finished(j.State));
	}

	/// <summary>Queue updates. Anything needing an administrator right moves together in one batch which
	/// runs as a single elevated Evergreen Helper process, started once; everything else goes through
	/// winget directly from this process. <paramref name="auto"/> marks queued work as scheduled so the
	/// history can say which updates someone asked for and which ran on their own.</summary>
	public static void Enqueue(IEnumerable<AppInfo> apps, bool elevated = false, bool auto = false, string kind = "update")
	{
		if (Demo.Enabled) return;                 // nothing is installed or changed in a demo
		string? batch = elevated ? Guid.NewGuid().ToString("N") : null;
		string? helperBatch = null;
		lock (Gate)
		{
			// Finished jobs are cleared only when nothing is still in progress, so a running batch
			// keeps its finished rows beside it.
			if (_jobs.All(j => JobState.Finished(j.State))) _jobs.Clear();
			foreach (var app in apps)
			{
				// An app that already has an unfinished job is not queued a second time.
				if (_jobs.Any(j => j.App.Key == app.Key && !JobState.Finished(j.State))) continue;
				string? groupedBatch;
				// Without an explicit elevated batch, every update that needs the helper in this
				// call shares one batch id and one administrator prompt.
				if (batch == null && kind == "update" && app.NeedsHelper)
				{
					groupedBatch = helperBatch ??= Guid.NewGuid().ToString("N");
				}
				else groupedBatch = batch;
				_jobs.Add(new Job { App = app, Kind = kind, ElevatedBatch = groupedBatch, Auto = auto });
			}
			// At most one worker thread runs; the flag is set under the same lock the worker
			// clears it under, so new jobs are never left unattended.
			if (!_working && _jobs.Any(j => j.State == JobState.Queued))
			{
				_working = true;
				var worker = new Thread(Work) { IsBackground = true, Name = "Evergreen updates" };
				worker.Start();
			}
		}
		Raise(Change.Jobs);
	}

	public static void Cancel(Job job)
	{
		lock (Gate)
		{
			if (job.State != JobState.Queued) return;
			job.CancelRequested = true;
			// Once a batch is handed to the helper only a request can be sent; the helper reports
			// the cancellation through its cancelled callback.
			if (job.ElevatedBatch != null && _handedOver.Contains(job)) { job.Message = "Cancelling…"; }
			else { job.State = JobState.Cancelled; job.Message = "Cancelled before it started."; }
		}
		Raise(Change.Jobs);
	}

	public static void ClearFinished() { lock (Gate) _jobs.RemoveAll(j => JobState.Finished(j.State)); Raise(Change.Jobs); }

	// ------------------------------------------------------------------ worker

	static bool _working;
	static readonly HashSet<Job> _handedOver = new HashSet<Job>();

	static void Work()
	{
		var done = new List<Job>();
		try
		{
			while (true)
			{
				List<Job> group;
				lock (Gate)
				{
					// Jobs run in queue order; an elevated job pulls every queued job with the
					// same batch id along with it.
					var first = _jobs.FirstOrDefault(j => j.State == JobState.Queued);
					if (first == null) { _working = false; break; }
					group = first.ElevatedBatch != null
						? _jobs.Where(j => j.State == JobState.Queued && j.ElevatedBatch == first.ElevatedBatch).ToList()
						: new List<Job> { first };
					// Elevated jobs stay Queued until the helper starts each one, so they can
					// still be cancelled while the prompt is showing.
					if (first.ElevatedBatch != null) foreach (var j in group) _handedOver.Add(j);
					else first.State = JobState.Starting;
				}

				if (group[0].ElevatedBatch == null) RunOne(group[0]);
				else RunElevated(group);
				done.AddRange(group);
			}
		}
		catch (Exception ex)
		{
			Log.Write("Update queue: " + ex);
			// After an unexpected error the flag is reset so the next Enqueue starts a fresh
			// worker.
			lock (Gate) _working = false;
		}
		Finished(done);
	}

	static void RunOne(Job job)
	{
		job.Message = "Starting…";
		Raise(Change.Jobs);
		var result = job.Kind == "install"
			? Winget.Install(job.App, p => Progress(job, p))
			: Winget.Upgrade(job.App, p => Progress(job, p));
		Complete(job, result, elevated: false);
	}

	static void RunElevated(List<Job> jobs)
	{
		foreach (var j in jobs) j.Message = "Waiting for the administrator prompt…";
		Raise(Change.Jobs);
		bool started;
		try
		{
			started = Elevated.RunBatch(jobs,
				started: j => { j.State = JobState.Installing; j.Message = ""; Raise(Change.Jobs); },
				finished: (j, r) => Complete(j, r, elevated: true),
				cancelled: j => { j.State = JobState.Cancelled; j.Message = "Cancelled before it started."; Raise(Change.Jobs); });
		}
		catch (Exception ex)
		{
			Log.Write("Elevated batch: " + ex);
			started = false;
			foreach (var j in jobs.Where(j => !JobState.Finished(j.State)))
				j.Message = "The administrator helper could not be started: " + ex.Message;
		}
		if (!started)
		{
			foreach (var j in jobs.Where(j => !JobState.Finished(j.State)))
			{
				j.State = JobState.Cancelled;
				// Only jobs still showing the waiting text are taken as declined; a job with a
				// startup error keeps that message.
				if (j.Message.StartsWith("Waiting")) j.Message = "Not updated: the administrator prompt was declined.";
			}
			Log.Write("Elevated batch: not run.");
		}
		lock (Gate) foreach (var j in jobs) _handedOver.Remove(j);
		Raise(Change.Jobs);
	}

	static void Complete(Job job, RunResult r, bool elevated)
	{
		var app = job.App;
		string after = app.Available;

		string text = Errors.Explain(r);
		// Installer code 1603 on a system-wide app run without elevation gets a hint pointing at
		// the batch with one admin prompt.
		if (!r.Ok && !elevated && r.InstallerCode == 1603 && app.Scope == "System")
			text += " It is installed for all users, and its installer cannot ask for an administrator while running silently. " +
					"Try \"Update all (one admin prompt)\".";
		// The version winget read back is the truth; where the hint named another one,
		// that one is wrong, and say so instead of claiming the update did not land.
		if (r.Ok && r.InstalledAfter != "")
		{
			// Read-back matching the old version on an update means Windows has not yet shown the
			// new one, so the old version is kept and not recorded as the new one.
			if (r.InstalledAfter == app.Installed && job.Kind == "update" && !app.UnknownVersion)
				text = "winget reported success, but Windows still shows version " + app.Installed +
					   ". A restart may be needed for the new version to appear.";
			after = r.InstalledAfter;
		}

		_db!.AddHistory(new HistoryRow
		{
			Ts = Fmt.Now, PackageId = app.Id, Name = app.Name, Source = app.Source,
			FromVersion = job.Kind == "install" ? "" : app.Installed, ToVersion = after, Kind = job.Kind, Result = r.Ok ? "ok" : "failed",
			Message = text, Code = r.Ok ? 0 : r.Code, InstallerCode = r.Ok ? 0 : r.InstallerCode, Elevated = elevated, Auto = job.Auto
		});

		Log.Write($"{(job.Kind == "install" ? "Install" : "Update")} of {app.Id} {app.Installed} -> {after}" +
			$"{(elevated ? " (elevated)" : "")}{(job.Auto ? " (automatic)" : "")}: " +
			$"{(r.Ok ? "ok" : $"{r.Status} {Errors.Codes(r.Code, r.InstallerCode)} {r.Text}".TrimEnd())}");

		if (r.Ok)
		{
			// The app is marked current in memory straight away, unless Windows still shows the old
			// version; the refresh check after the queue ends then confirms it.
			app.HasUpdate = after == app.Installed && job.Kind == "update" && !app.UnknownVersion;
			app.Installed = after; app.UnknownVersion = false;
			job.Message = text == "" ? "Updated to " + after + "." : text;
			if (job.Kind == "install") job.Message = text == "" ? "Installed." : text;
		}
		else
		{
			var codes = Errors.Codes(r.Code, r.InstallerCode);
			job.Message = text + (codes == "" ? "" : " (" + codes + ")");
		}
		// NaN means no progress fraction to show, the same as during installing.
		job.Progress = double.NaN;
		job.State = r.Ok ? JobState.Done : JobState.Failed;
		Raise(Change.Jobs);
	}

	static long _lastProgress;
	/// <summary>What a progress report writes to a job: whether the installer
	/// is fetching, installing or done, and how far the fetch has come.</summary>
	static void Progress(Job job, InstallProgress p)
	{
		switch (p.State)
		{
			case PackageInstallProgressState.Downloading:
				job.State = JobState.Downloading;
				job.BytesDone = (long)p.BytesDownloaded;
				job.BytesTotal = (long)p.BytesRequired;
				// Without a known total the fraction is NaN; with one it is clamped into 0 to 1.
				job.Progress = p.BytesRequired > 0 ? Math.Clamp(p.DownloadProgress, 0, 1) : double.NaN;
				if (job.BytesTotal > 0 && job.App.Size == null) job.App.Size = job.BytesTotal;   // seen at once, not at the next look-up
				break;
			case PackageInstallProgressState.Installing:
			case PackageInstallProgressState.PostInstall:
				job.State = JobState.Installing;
				job.Progress = double.NaN;
				break;
		}
		long now = Environment.TickCount64;
		// Redraws are limited to one per 150 ms; the job fields are still updated every time.
		if (now - Interlocked.Read(ref _lastProgress) < 150) return;      // busy window: do not flood it
		Interlocked.Exchange(ref _lastProgress, now);
		Raise(Change.Progress);     // the job is already inside the window, so this is per row
	}

	static void Finished(List<Job> jobs)
	{
		var okJobs = jobs.Where(j => j.State == JobState.Done).ToList();
		var failed = jobs.Where(j => j.State == JobState.Failed).ToList();

		if (okJobs.Count + failed.Count > 0)
		{
			if (Settings.NotifyFinished)
				Notify?.Invoke(okJobs.Count == 1 && failed.Count == 0
					? new Notice(okJobs[0].App.Name + " was updated", okJobs[0].Message, false, "History")
					: failed.Count == 0
						? new Notice($"{okJobs.Count} apps were updated", string.Join(", ", okJobs.Take(5).Select(j => j.App.Name)), false, "History")
						: failed.Count == 1 && okJobs.Count == 0
							? new Notice(failed[0].App.Name + " could not be updated", failed[0].Message, true, "History")
							: new Notice($"{okJobs.Count} updated, {failed.Count} failed",
								"Failed: " + string.Join(", ", failed.Take(5).Select(j => j.App.Name)), true, "History"));
			// A re-check follows any finished update so the list shows what Windows reports now;
			// "manual" keeps it from announcing.
			_ = CheckAsync("manual");       // refresh the truth from Windows
		}
		Raise(Change.Jobs);
	}
}
