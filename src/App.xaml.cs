/*
 * Runs the dashboard as one instance per session: a named mutex tells whether this process came
 * first, and a later launch only signals a named event, which a background thread in the first
 * process turns into ShowWindow on the UI thread. Startup opens the Db, starts Engine, applies the
 * theme and routes Engine events to the window and tray through the Dispatcher. It then starts a
 * 30-second timer that refreshes the window and tray, and a one-minute timer that drives
 * Engine.Tick and an hourly Store ping. The tray icon carries a count badge that is rebuilt only
 * when the update count changes. With --shot, the app instead renders each page to a PNG and shuts
 * down without ever creating a tray.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Evergreen.Core;
using Evergreen.Ui;
using Forms = System.Windows.Forms;

namespace Evergreen;

public partial class App : System.Windows.Application
{
	/// <summary>
	/// Kept in a field so the named mutex stays referenced while the app runs; creating it with
	/// initialOwner true sets the out flag that tells whether this process made it.
	/// </summary>
	private Mutex _single = null!;
	private MainWindow _window = null!;
	/// <summary>
	/// Starts at -1, which no real count matches, so the first ShowTray call always sets an icon.
	/// </summary>
	private int _badge = -1;
	private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
	private readonly DispatcherTimer _schedule = new() { Interval = TimeSpan.FromMinutes(1) };
	private Forms.NotifyIcon _tray = null!;
	private System.Drawing.Icon _baseIcon = null!;
	/// <summary>
	/// Null while the count is zero; otherwise the badge icon on show, disposed once replaced.
	/// </summary>
	private System.Drawing.Icon? _badgeIcon;
	private string? _themeOverride;
	/// <summary>
	/// Chosen by whichever balloon was shown last, so a later toast changes where a click on the
	/// update balloon leads.
	/// </summary>
	private string _balloonPage = "Updates";

	public static Db Data { get; private set; } = null!;
	[System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool DestroyIcon(IntPtr icon);

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		// The app keeps running with no window open and lives in the tray until Quit or the
		// screenshot path calls Shutdown.
		ShutdownMode = ShutdownMode.OnExplicitShutdown;
		DispatcherUnhandledException += (_, ex) => { Log.Write("UI: " + ex.Exception); ex.Handled = true; };

		_single = new Mutex(true, @"Local\Evergreen.Dashboard", out var first);
		var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Evergreen.Dashboard.Show");
		var shot = Array.IndexOf(e.Args, "--shot");
		// A second launch without --shot wakes the first instance and exits; a second launch with
		// --shot carries on beside it.
		if (!first && shot < 0) { show.Set(); Shutdown(); return; }
		if (first)
		{
			// Each Set from a later launch releases one wait on the auto-reset event and posts
			// ShowWindow; the thread is a background thread, so it does not hold the process open.
			new Thread(() =>
			{
				while (show.WaitOne()) Dispatcher.BeginInvoke(new Action(ShowWindow));
			}) { IsBackground = true }.Start();
		}

		Data = new Db();
		Engine.Start(Data);
		var argv = Array.IndexOf(e.Args, "--theme");
		// The value after --theme takes precedence over the saved setting in ApplyTheme; a
		// trailing --theme with no value is ignored.
		if (argv >= 0 && argv + 1 < e.Args.Length) _themeOverride = e.Args[argv + 1];
		ApplyTheme();
		// SystemEvents raises this event off the UI thread, so the theme is reapplied through the
		// Dispatcher.
		SystemEvents.UserPreferenceChanged += (_, _) => Dispatcher.BeginInvoke(new Action(ApplyTheme));

		_window = new MainWindow();
		// Progress changes update the window but skip the tray refresh.
		Engine.Changed += what => Dispatcher.BeginInvoke(() => { _window.OnChange(what); if (what != Change.Progress) ShowTray(); });
		Engine.Notify += n => Dispatcher.BeginInvoke(() => Toast(n));

		var cached = e.Args.Contains("--cached");
		var tray = e.Args.Contains("--tray");
		// Returns before the tray, timers and startup check are set up; Demo.Enabled also forces
		// cached data.
		if (shot >= 0 && shot + 1 < e.Args.Length) { Screenshots(e.Args[shot + 1], cached || Demo.Enabled); return; }

		SetupTray();
		SettingsPage.AutostartFirstRun();
		_clock.Tick += (_, _) => { _window.Tick(); ShowTray(); };
		_clock.Start();
		_schedule.Tick += async (_, _) =>
		{
			// TickCount64 counts milliseconds, so 3600000 is one hour measured from the ping made
			// at startup.
			if (Environment.TickCount64 - _countedAt > 3600000) // Counted once an hour for a computer that stays on.
			{
				_countedAt = Environment.TickCount64;
				Store.PingIfDue();
			}
			await Engine.Tick();
		};
		_schedule.Start();
		// With --tray, a check runs only if the settings ask for one at sign-in and the window
		// stays hidden; otherwise a manual check runs and the window opens.
		if (tray) { if (Data.LoadSettings().CheckAtLogin) Engine.CheckAsync("sign-in"); } else Engine.CheckAsync("manual");
		if (!tray) ShowWindow();

		Store.PingIfDue();
		_countedAt = Environment.TickCount64;
		_ = UpdateBackground();
	}

	private long _countedAt;

	private void ApplyTheme() => Kit.ApplyTheme(_themeOverride ?? Data.LoadSettings().Theme);

	// Checked in the background and shown as a balloon.
	private async Task UpdateBackground()
	{
		await Task.Delay(TimeSpan.FromSeconds(20));
		try
		{
			// An unreachable server is ignored silently and other failures are only logged; a
			// found update is kept on Store and sends the balloon click to Settings.
			var found = (await Store.Client.CheckForUpdateAsync()).Update;
			if (found == null) return;
			Store.PendingUpdate = found;
			_balloonPage = "Settings";
			_tray?.ShowBalloonTip(10000, "Evergreen " + found.Version + " is available", "Open Evergreen and go to Settings to install it.", Forms.ToolTipIcon.Info);
		}
		catch (Mint.Client.MintUnreachableException) { }
		catch (Exception ex) { Log.Write("Update check: " + ex.Message); }
	}

	// Lets the update installer take over once the dashboard has closed.
	public static void QuitForUpdate() => ((App)Current).Quit();

	private void ShowWindow()
	{
		_window.Show();
		// Show alone leaves a minimized window minimized, so its state is restored before it is
		// activated.
		if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
		_window.Activate();
	}

	private void SetupTray()
	{
		var menu = new Forms.ContextMenuStrip();
		menu.Items.Add("Open Evergreen", null, (_, _) => ShowWindow());
		menu.Items.Add("Check for updates now", null, (_, _) => Engine.CheckAsync("manual"));
		menu.Items.Add("Exit", null, (_, _) => Quit());
		// If extraction throws or returns null, the generic application icon is used.
		try { _baseIcon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!; }
		catch { }
		_baseIcon ??= System.Drawing.SystemIcons.Application;
		_tray = new Forms.NotifyIcon { Text = "Evergreen", Visible = true, ContextMenuStrip = menu, Icon = _baseIcon };
		_tray.MouseClick += (_, a) => { if (a.Button == Forms.MouseButtons.Left) ShowWindow(); };
		_tray.BalloonTipClicked += (_, _) => { ShowWindow(); _window.Go(_balloonPage); };
		ShowTray();
	}

	private void ShowTray()
	{
		if (_tray == null) return;
		// The picture only depends on the count, so it is kept and only changed when the count changes.
		var snap = Engine.Snap;               // Read once, used twice below.
		// With the package manager unavailable, the count is zero, so any badge is cleared.
		var n = Engine.Status.Ok ? Engine.Updates.Count : 0;
		// Windows' limit for the tray tooltip is 128 characters.
		var line = Engine.Status.Ok
				? Engine.Busy ? "Evergreen  ·  updating…"
					: Engine.Checking ? "Evergreen  ·  checking…"
					: snap.Ts == 0 ? "Evergreen"
					: "Evergreen  ·  " + (n == 0 ? "up to date" : n + " update" + (n == 1 ? "" : "s") + " waiting") + "  ·  checked " + Fmt.Ago(Fmt.Now - snap.Ts)
				: "Evergreen  ·  Windows Package Manager is not available";
		// A 130-character line keeps its first 120, staying under the limit.
		_tray.Text = line.Length > 120 ? line[..120] : line;
		// A count of 3 followed by 3 keeps the icon; 3 followed by 0 switches back to the base
		// icon and disposes the badge.
		if (n == _badge) return;
		_badge = n;
		var old = _badgeIcon;                 // Disposed once it is no longer shown.
		// If Badge fails it returns null and the base icon shows; _badge is already updated, so no
		// retry happens until the count changes.
		_badgeIcon = n > 0 ? Badge(n) : null;
		_tray.Icon = _badgeIcon ?? _baseIcon;
		old?.Dispose();
	}

	// The app's icon with a red circle over the corner.
	private System.Drawing.Icon? Badge(int count)
	{
		try
		{
			// Built at 32x32. The cloned icon stays valid after the handle is destroyed, and is released in ShowTray once replaced.
			using var bmp = new System.Drawing.Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			using (var g = System.Drawing.Graphics.FromImage(bmp))
			{
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; // Grayscale smoothing rather than the ClearType subpixel shading, which has no background to draw on here.
				using (var baseIcon = new System.Drawing.Icon(_baseIcon, 32, 32))
				using (var baseBmp = baseIcon.ToBitmap()) g.DrawImage(baseBmp, 0, 0, 32, 32);
				using (var red = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(226, 48, 48)))
				{
					// A circle of diameter 21 at (11,11) reaches the bottom-right edge; the text
					// is centred in the same rectangle.
					g.FillEllipse(red, 11, 11, 21, 21);
					// Twelve gives "9+" at 10.5 px and five gives "5" at 14 px.
					var text = count > 9 ? "9+" : count.ToString();
					using var font = new System.Drawing.Font("Segoe UI", count > 9 ? 10.5f : 14f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
					using var format = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
					g.DrawString(text, font, System.Drawing.Brushes.White, new System.Drawing.RectangleF(11, 11, 21, 21), format);
				}
			}
			var hicon = bmp.GetHicon();
			// Clone copies the icon, so the handle from GetHicon can be destroyed in finally.
			try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hicon).Clone(); }
			finally { DestroyIcon(hicon); }
		}
		catch (Exception ex) { Log.Write("Badge: " + ex.Message); return null; }
	}

	private void Toast(Notice n)
	{
		_balloonPage = n.Page;
		// ShowBalloonTip rejects empty text, so an empty message becomes a single space; longer
		// text is cut to 240 characters.
		_tray?.ShowBalloonTip(10000, n.Title, n.Text == "" ? " " : (n.Text.Length > 240 ? n.Text[..240] : n.Text),
				n.Problem ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
		Log.Write("Notification shown: " + n.Title);
	}

	private void Quit()
	{
		// Only answer 1 goes on with the exit; any other answer keeps the app open.
		if (Engine.Busy && Ask.Show(_window, "An update is running", "Evergreen is in the middle of updating an app. If you exit now, the update that is running carries on by itself, but the ones still waiting will not start and the result will not be recorded.", "Keep Evergreen open", "Exit anyway") != 1) return;
		_clock.Stop();
		_schedule.Stop();
		if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
		_window.Quitting = true;
		_window.Close();
		Shutdown();
	}

	// Captures each page to a PNG without taking over the screen: the window is shown where it is and rendered in memory. Unless cached data is used, a check is run first so the update list and the counts are real.
	private async void Screenshots(string folder, bool cached)
	{
		try
		{
			Directory.CreateDirectory(folder);
			_window.Show();
			if (!cached) await Engine.CheckAsync("manual");
			// Waits 1.5 seconds with cached data and 25 seconds after a live check before
			// capturing.
			await Task.Delay(cached ? 1500 : 25000);
			// Each page gets 1.2 seconds to render after navigation before it is captured.
			foreach (var key in _window.PageKeys.ToList())
			{
				_window.Go(key);
				await Task.Delay(1200);
				Capture(Path.Combine(folder, key + ".png"));
			}
		}
		catch (Exception ex) { Log.Write("Screenshots: " + ex); }
		// Reached whether capturing succeeded or failed.
		_window.Quitting = true;
		Shutdown();
	}

	private void Capture(string file)
	{
		var content = (FrameworkElement)_window.Content;
		var dpi = VisualTreeHelper.GetDpi(content);
		// Sized in device pixels: content 1000 units wide at 150% scale gives 1500 pixels.
		var rtb = new RenderTargetBitmap((int)(content.ActualWidth * dpi.DpiScaleX), (int)(content.ActualHeight * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
		rtb.Render(content);
		var png = new PngBitmapEncoder();
		png.Frames.Add(BitmapFrame.Create(rtb));
		using var stream = File.Create(file);
		png.Save(stream);
	}
}
