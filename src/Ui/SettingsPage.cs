/*
 * Builds the settings page: check schedule, alerts, theme, start at sign-in, install counting,
 * updates to Evergreen itself, and a table of installation details. Shown copies the stored
 * settings into the controls with _loaded false, so Save and PickTheme ignore events until loading
 * ends; after that each toggle, Enter or focus loss in the hours box saves the whole check group
 * at once. Start at sign-in lives in the current user's Run registry key, not in the settings. The
 * update check and install both go through Busy, which lets one run at a time and turns unhandled
 * errors into a message.
 */
#pragma warning disable IDE0305, CA1416, CS1998
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;
using Microsoft.Win32;

using Mint.Client;

namespace Evergreen.Ui;

/// <summary>Settings, including how Evergreen checks for its own updates.</summary>
public sealed class SettingsPage : PageBase
{
    /// <summary>The Windows registry key that lists what starts when the user signs in.</summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Each toggle except _autostart and _counting saves through Save; those two act at once, on
    /// the registry and on the install-count client.
    /// </summary>
    private readonly CheckBox _atLogin = Check("Check for updates when I sign in to Windows");
    private readonly CheckBox _unknown = Check("Also list apps whose installed version winget cannot read");
    private readonly CheckBox _sizes = Check("Look up the download size of each update");
    private readonly CheckBox _notifyAvailable = Check("Tell me when updates are available (one summary, not one per app)");
    private readonly CheckBox _notifyFinished = Check("Tell me when an update has finished or failed");
    private readonly CheckBox _autostart = Check("Start Evergreen in the notification area when I sign in");
    private readonly CheckBox _counting = Check("Send an anonymous daily install count");
    private readonly TextBox _hours = new() { Width = 56 };
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, italic: true);
    private readonly StackPanel _themes;
    /// <summary>
    /// Two unlabelled columns weighted 1 to 3, holding a label and its value.
    /// </summary>
    private readonly Table _about = new(("", 1.0, false), ("", 3.0, false));
    private readonly TextBlock _updateText;
    private readonly Button _updateCheck;
    private readonly Button _install;

    /// <summary>
    /// False while Shown fills the controls, so their events are ignored during that time.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while an update check or install runs; Busy uses it to turn away a second action.
    /// </summary>
    private bool _busy;

    /// <summary>Creates the page.</summary>
    public SettingsPage()
    {
        _updateText = Kit.T("", 13, italic: true);
        _updateCheck = Kit.Ghost("Check for updates");
        _install = new Button { Content = "Download and install" };
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, PickTheme);

        foreach (var toggle in new[] { _atLogin, _unknown, _sizes, _notifyAvailable, _notifyFinished })
        {
            toggle.Click += (_, _) => Save();
        }
        // The hours box saves on focus loss or Enter, not on each keystroke.
        _hours.LostFocus += (_, _) => Save();
        _hours.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Save(); };
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _counting.Click += (_, _) =>
        {
            // Install counting is set on the client directly and is not part of the saved
            // settings.
            Store.Client.SetInstallCountingEnabled(_counting.IsChecked == true);
            Log.Write("Install count " + (_counting.IsChecked == true ? "switched on." : "switched off."));
        };
        // Busy catches errors the action does not handle, so these async handlers report failures
        // on the page instead of letting them escape the event.
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();
        // Hidden until ShowPendingUpdate finds a pending update.
        _install.Visibility = Visibility.Collapsed;
        _updateText.Text = "You have version " + Store.Version + ".";

        var licence = Kit.Stack(8,
            Kit.T("Evergreen is free", 18, Kit.Accent, true),
            Kit.T("No trial, no licence and nothing locked. Every feature is yours to keep, along with updates"
                + " to Evergreen itself.", 13, Kit.Dim, italic: true),
            Kit.Link("See the other apps at makersite.example", () => Kit.Open(Store.SiteUrl), 13));

        var counting = Kit.Stack(0, _counting,
            Kit.T("Once a day Evergreen sends only a random ID, the app version and that it is the free app,"
                + " so the number of copies in use can be counted. Nothing about you, this PC or your programs."
                + " When the app is uninstalled, the same ID is sent once more to say it was removed, unless"
                + " this is switched off.", 12, Kit.Faint, italic: true),
            Kit.Link("Privacy policy", () => Kit.Open(Store.PrivacyUrl), 12));
        _counting.Margin = new Thickness(0, 0, 0, 8);

        var update = Kit.Stack(12, _updateText, Kit.Inline(10, _updateCheck, _install));
        var every = Kit.Inline(8, Kit.T("And again every"), _hours, Kit.T("hours while Evergreen is running (0 = only when asked)"));
        every.Margin = new Thickness(0, 0, 0, 10);
        Content = Kit.Stack(14,
            Kit.Card(licence, 20),
            Kit.Titled("Checking for updates", Kit.Stack(0, _atLogin, every, _unknown, _sizes, _saved,
                Kit.T("Checking only looks; nothing is ever updated by a check. The size is found by asking each"
                    + " installer's own server how big the file is, without downloading it. The installer itself"
                    + " is only ever downloaded by winget, when an update runs.", 12, Kit.Faint, italic: true))),
            Kit.Titled("Alerts", Kit.Stack(0, _notifyAvailable, _notifyFinished,
                Kit.T("Each alert is a Windows notification and can be switched off by itself.",
                12, Kit.Faint, italic: true))),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(0, _autostart,
                Kit.T("Evergreen checks on its schedule only while it is running, so leave this on to hear about"
                    + " updates.", 12, Kit.Faint, italic: true))),
            Kit.Titled("Updates to Evergreen", update),
            Kit.Titled("Install count", counting),
            Kit.Titled("About this installation", _about));
    }

    /// <summary>The themes, in pill order.</summary>
    private static readonly string[] ThemeNames = ["system", "light", "dark"];

    /// <summary>Switches the colours, and remembers the choice.</summary>
    /// <param name="choice">The chosen pill, 0 to 2.</param>
    private void PickTheme(int choice)
    {
        if (!_loaded) return;
        // The stored settings are reloaded, changed and saved here, so only the theme field of the
        // stored copy changes.
        var settings = App.Data.LoadSettings();
        settings.Theme = ThemeNames[choice];
        App.Data.SaveSettings(settings);
        // Applied after saving, so the colours change at once.
        Kit.ApplyTheme(settings.Theme);
    }

    /// <inheritdoc />
    public override string Title => "Settings";

    /// <summary>
    /// Gives every checkbox the same colour, size and bottom spacing.
    /// </summary>
    private static CheckBox Check(string text) => new()
    {
        Content = text,
        Foreground = Kit.Fg,
        FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 10),
    };

    /// <inheritdoc />
    public override void Shown()
    {
        // Cleared first so that filling the controls below cannot trigger Save or PickTheme.
        _loaded = false;
        var settings = App.Data.LoadSettings();
        _atLogin.IsChecked = settings.CheckAtLogin;
        _hours.Text = settings.CheckEveryHours.ToString();
        _unknown.IsChecked = settings.IncludeUnknown;
        _sizes.IsChecked = settings.LookUpSizes;
        _notifyAvailable.IsChecked = settings.NotifyAvailable;
        _notifyFinished.IsChecked = settings.NotifyFinished;
        // An unknown stored theme gives IndexOf −1, which Math.Max turns into Match Windows.
        Kit.SelectPill(_themes, Math.Max(0, Array.IndexOf(ThemeNames, settings.Theme)));
        // Read from the registry on each showing, so a change made elsewhere appears here.
        _autostart.IsChecked = AutostartOn();
        _counting.IsChecked = Store.Client.IsInstallCountingEnabled;
        ShowPendingUpdate();
        // Clears any error left from an earlier invalid entry.
        _saved.Text = "";
        _saved.Visibility = Visibility.Collapsed;
        _loaded = true;
        About();
    }

    /// <inheritdoc />
    public override void Refresh(Change what)
    {
        // The details reflect the latest check, so they are rebuilt only when the app list
        // changes.
        if (what == Change.List) About();
    }

    /// <summary>Saves the check settings.</summary>
    private void Save()
    {
        if (!_loaded) return;
        // 0 to 720 hours is 0 to 30 days; e.g. "abc" or 800 shows an error and returns, so none of
        // the checkbox changes are saved either.
        var valid = int.TryParse(_hours.Text.Trim(), out var parsed) && parsed is >= 0 and <= 720;
        if (!valid)
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = "\"" + _hours.Text + "\" is not valid. Enter a whole number of hours from 0 to 720.";
            _saved.Margin = new Thickness(0, 0, 0, 10);
            _saved.Visibility = Visibility.Visible;
            return;
        }
        // Loading the stored copy keeps fields this page does not set when it is saved back.
        var settings = App.Data.LoadSettings();
        // Compared before overwriting, because changing this option starts a fresh check.
        var unknownChanged = settings.IncludeUnknown != (_unknown.IsChecked == true);
        settings.CheckAtLogin = _atLogin.IsChecked == true;
        settings.CheckEveryHours = parsed;
        settings.IncludeUnknown = _unknown.IsChecked == true;
        settings.LookUpSizes = _sizes.IsChecked == true;
        settings.NotifyAvailable = _notifyAvailable.IsChecked == true;
        settings.NotifyFinished = _notifyFinished.IsChecked == true;
        App.Data.SaveSettings(settings);
        _saved.Text = "";
        _saved.Visibility = Visibility.Collapsed;
        // CheckAsync is not awaited; Save returns while the check runs.
        if (unknownChanged) Engine.CheckAsync("manual");
    }

    /// <summary>Shows the details of this installation.</summary>
    private void About()
    {
        var snap = Engine.Snap;
        var status = Engine.Status;
        // Empty catalogues show a dash and no check shows Never; when the winget status is not OK
        // its message replaces the version, and an empty snapshot version falls back to the status
        // version.
        _about.SetRows(
        [
            ["Version", Store.Version + "  ·  free"],
            ["Windows Package Manager", status.Ok ? (snap.WingetVersion != "" ? snap.WingetVersion : status.Version) : status.Message],
            ["Catalogues checked", snap.Sources.Count == 0 ? "–" : string.Join(", ", snap.Sources.Select(s => Kit.SourceName(s.Name)))],
            ["Last check", snap.Ts == 0 ? "Never" : Fmt.Local(snap.Ts).ToString("ddd d MMM yyyy, HH:mm")],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())],
            ["Log", Paths.LogFile],
        ], (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    /// <summary>
    /// Counts as on when the Run key holds an Evergreen value of any content; a missing key reads
    /// as off.
    /// </summary>
    public static bool AutostartOn()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Evergreen") is not null;
    }

    /// <summary>Registers or removes Evergreen from the sign-in list.</summary>
    /// <param name="on">Whether it should start with Windows.</param>
    public static void SetAutostart(bool on)
    {
        try
        {
            // CreateSubKey opens the Run key, or creates it when absent.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so spaces in it survive, and --tray is added; DeleteValue with
            // false does not throw when the value is already absent.
            if (on) key.SetValue("Evergreen", "\"" + Environment.ProcessPath + "\" --tray");
            else key.DeleteValue("Evergreen", false);
        }
        catch (Exception error)
        {
            // Failures are only logged, so the checkbox keeps whatever the user clicked.
            Log.Write("Autostart: " + error.Message);
        }
    }

    /// <summary>Turns on the launch-at-sign-in option the first time an installed copy of the app runs,
    /// and only that once: after that the choice is left exactly as it is.
    /// A portable copy is told apart by the uninstaller that only the installed copy carries, so a
    /// portable run never adds itself to Run.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Evergreen");
            // The marker is written before SetAutostart runs, and SetAutostart catches its own
            // errors, so the first-run step is not repeated even if the registry write fails.
            if (key.GetValue("AutostartSet") is not null) return;
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch
        {
        }
    }

    /// <summary>Shows the pending update, if there is one.</summary>
    private void ShowPendingUpdate()
    {
        // With no pending update the text is left as it is.
        if (Store.PendingUpdate is not { } update) return;
        // Size is in bytes, shown in MB of 1024 × 1024 to one decimal, e.g. 5,242,880 bytes gives
        // 5.0 MB; TrimEnd drops the trailing newline when the notes are empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / (1024.0 * 1024.0):0.0} MB)."
            + $" You have {Store.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    /// <summary>Runs an action, guarded so two updates cannot start at once.</summary>
    /// <param name="action">What to run.</param>
    /// <returns>A task for the work.</returns>
    private async Task Busy(Func<Task> action)
    {
        // A click while another action runs is ignored, not queued.
        if (_busy) return;
        _busy = true;
        try
        {
            await action();
        }
        catch (Exception error)
        {
            // Errors the action does not catch itself are logged in full and shown by message
            // only.
            Log.Write("Update action: " + error);
            _updateText.Text = "Something went wrong: " + error.Message;
        }
        finally
        {
            // Reset in finally so an error does not leave both buttons dead.
            _busy = false;
        }
    }

    /// <summary>Checks Mint for a newer version.</summary>
    /// <returns>A task for the check.</returns>
    private Task CheckUpdate() => Busy(async () =>
    {
        // Hides the button and clears any earlier update first, so a failed check leaves nothing
        // stale to install.
        _install.Visibility = Visibility.Collapsed;
        Store.PendingUpdate = null;
        try
        {
            UpdateCheck check = await Store.Client.CheckForUpdateAsync();
            Store.PendingUpdate = check.Update;
            if (check.Update is not null)
            {
                ShowPendingUpdate();
            }
            else
            {
                // No update was returned, so the installed version is current.
                _updateText.Text = "You have the latest version (" + Store.Version + ").";
            }
        }
        catch (UpdateVerificationException error)
        {
            _updateText.Text = error.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update server could not be reached.";
        }
    });

    /// <summary>Downloads, verifies and launches the installer for the pending update, then quits.</summary>
    /// <returns>A task for the work.</returns>
    private Task Install() => Busy(async () =>
    {
        // Nothing pending means nothing to install.
        if (Store.PendingUpdate is not { } update) return;
        try
        {
            // Progress<T> posts each report to the context it was created on, here the UI thread,
            // so the text can be set directly; p is a fraction, e.g. 0.456 shows 46%.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Store.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            // Switches for a silent install with no message boxes and no restart.
            Store.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // Reached only once the installer has started; any exception above leaves the app
            // running with a message.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException error)
        {
            _updateText.Text = error.Message;
        }
        catch (MintUnreachableException)
        {
            _updateText.Text = "The update could not be downloaded. Nothing was installed.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The download succeeded, but starting the installer failed, so the message says
            // nothing was installed.
            _updateText.Text = "The installer could not be started. Nothing was installed.";
        }
    });
}
