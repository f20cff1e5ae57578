namespace Evergreen.Core;

/// <summary>The background loop: check on a timer, and apply the chosen updates inside the
/// allowed hours. Ticked once a minute by the window.</summary>
public static partial class Engine
{
	static long _lastAutoTry;
	static long _lastCheckTry;
	/// <summary>
	/// Set to false where the process will not stay alive, which stops the background size look-up
	/// from starting.
	/// </summary>
	public static bool LongRunning = true;

	/// <summary>Called once a minute. Cheap when there is nothing to do.</summary>
	public static async Task Tick()
	{
		try
		{
			if (Demo.Enabled) return;
			var cfg = Settings;
			long now = Fmt.Now;

			// 1. periodic check for new releases
			if (cfg.CheckEveryHours > 0 && !Checking && !Busy &&
				now - Math.Max(Snap.Ts, _lastCheckTry) >= cfg.CheckEveryHours * 3600)
			{
				_lastCheckTry = now;
				await CheckAsync("schedule");
			}

			// 2. automatic updates inside the allowed hours
			await AutoUpdate(cfg, now);
		}
		catch (Exception ex) { Log.Write("Schedule: " + ex.Message); }
	}

	static async Task AutoUpdate(Settings cfg, long now)
	{
		if (cfg.AutoMode == "off" || !Status.Ok || Busy || Checking || !cfg.InAutoWindow(DateTime.Now)) return;
		// 1800 s keeps the attempts to at most one every half hour.
		if (now - _lastAutoTry < 1800) return;               // at most twice an hour, and then only while work remains
		_lastAutoTry = now;
		// A snapshot older than 21600 s, six hours, is refreshed first.
		if (now - Snap.Ts > 21600) await CheckAsync("automatic updates");   // never act on old data

		var selected = new List<AppInfo>();
		foreach (var app in Updates)
		{
			if (cfg.AutoMode == "selected" && !cfg.AutoApps.Contains(app.Id)) continue;
			// Unknown versions, caveats, apps needing the helper and apps that are running now are
			// never updated automatically.
			if (app.UnknownVersion || app.Caveat != "" || app.NeedsHelper || Local.RunningFrom(app).Count > 0) continue;
			// An update that already went wrong automatically is not tried again until
			// that version is gone; doing what failed would say nothing new.
			if (_db!.AutoFailedBefore(app.Id, app.Available)) continue;
			selected.Add(app);
		}
		if (selected.Count == 0) return;
		Log.Write("Automatic updates: " + string.Join(", ", selected.Select(a => a.Id)));
		Enqueue(selected, auto: true);
	}
}
