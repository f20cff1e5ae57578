/*
 * Lists the saved winget rules with a Remove link on each, and edits the automatic-update mode,
 * hour window and app selection, saving each change to the settings as soon as it is made. Refresh
 * rebuilds both sections only for Change.List, and Shown forces that rebuild. BuildAuto raises
 * _loading while it copies stored values into the pill row and hour boxes, so PickMode and
 * SaveWindow ignore events caused by that filling. Picking a mode saves it and rebuilds the
 * automatic section, which shows per-app checkboxes only in the "selected" mode.
 */
#pragma warning disable IDE0305, CA1416
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;

namespace Evergreen.Ui;

/// <summary>Manage the ignore/skip/pin rules, and set the automatic-update window.</summary>
public sealed class RulesPage : PageBase
{
    private readonly StackPanel _rules = new();
    private readonly StackPanel _apps = new();
    private readonly TextBox _from = new() { Width = 46 };
    private readonly TextBox _to = new() { Width = 46 };
    /// <summary>
    /// Status line beside the hours; Say sets its text and colour, the good colour for
    /// confirmations and the warning colour for bad input.
    /// </summary>
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, italic: true);
    private readonly TextBlock _appsTitle = Kit.T("Update these apps automatically:");

    /// <summary>The modes, in the same order as the pill row.</summary>
    private static readonly string[] Modes = ["off", "all", "selected"];

    /// <summary>Creates the page.</summary>
    public RulesPage()
    {
        // Pill values 0 to 2 are used directly as indexes into Modes, so this list and Modes must
        // stay in the same order.
        _mode = Kit.Pills([("Off", 0), ("All apps", 1), ("Only the apps I choose", 2)], 0, PickMode);
        // Hours are saved when a box loses focus, not on each keystroke, so a partly typed hour is
        // neither checked nor saved.
        _from.LostFocus += (_, _) => SaveWindow();
        _to.LostFocus += (_, _) => SaveWindow();

        _autoBody = Kit.Stack(12,
            _mode,
            Kit.Inline(8, Kit.T("Only between"), _from, Kit.T(":00 and"), _to, Kit.T(":00"), _saved),
            Kit.T("Off unless you turn it on here. When it is on, Evergreen updates in the background during"
                + " these hours while it is running, one app at a time. It never updates an app that is"
                + " ignored, pinned or has its version skipped, never one that is running, and never retries"
                + " a version that already failed by itself. Windows may still show its administrator prompt"
                + " for an installer that needs one. Apps installed for all users by Windows Installer (MSI)"
                + " are left for you, because their prompt has to be answered before they start.",
                12, Kit.Faint, italic: true),
            _appsTitle,
            _apps);
        Content = Kit.Stack(14,
            Kit.Titled("Ignored, skipped and pinned apps", _rules),
            Kit.Titled("Automatic updates", _autoBody));
    }

    /// <inheritdoc />
    public override string Title => "Rules";

    /// <summary>The body of the automatic-updates card.</summary>
    private readonly StackPanel _autoBody;

    /// <summary>The three-way choice.</summary>
    private readonly StackPanel _mode;

    /// <summary>Whether the controls are being filled in, ignoring their events.</summary>
    private bool _loading;

    /// <inheritdoc />
    public override void Shown() => Refresh(Change.List);

    /// <inheritdoc />
    public override void Refresh(Change what)
    {
        // Only a change to the app list affects this page; any other change leaves the controls as
        // they are.
        if (what != Change.List) return;
        BuildRules();
        BuildAuto();
    }

    /// <summary>Lists every winget rule and a button to delete each one.</summary>
    private void BuildRules()
    {
        // The panel is emptied and rebuilt from Engine.Rules each time, so it mirrors the current
        // rule set instead of patching rows.
        _rules.Children.Clear();
        var rules = Engine.Rules;
        if (rules.Count == 0)
        {
            _rules.Children.Add(Kit.T("No rules yet. On the Updates page each app has \"Skip this version\","
                + " \"Ignore this app\" and \"Pin\"; on the Installed page any app winget manages can be pinned"
                + " or ignored.", 13, Kit.Dim, italic: true));
            return;
        }
        for (var i = 0; i < rules.Count; i++)
        {
            var rule = rules[i];
            // rule is declared inside the loop body, so each Remove link captures its own rule's
            // Id and not the last one in the list.
            var remove = Kit.Link("Remove", () => Engine.RemoveRule(rule.Id), 12.5);
            remove.HorizontalAlignment = HorizontalAlignment.Right;
            // Any kind other than ignore or skip falls to the pin wording.
            var meaning = rule.Kind switch
            {
                "ignore" => "Never offered, never updated",
                "skip" => "Offered again when a newer version comes out",
                _ => "Stays at this version until unpinned",
            };
            // Relative column widths for name and Id, rule description, meaning, creation date and
            // the Remove link.
            var row = Kit.Row(10, [2.4, 1.8, 2.3, 1.5, 0.7],
                Kit.Stack(1, Kit.T(rule.Name, 13.5, null, true),
                    Kit.T(rule.Id, 12, Kit.Dim)),
                Kit.T(rule.Describe(), 12.5, Kit.Watch),
                Kit.T(meaning, 12.5, Kit.Dim, italic: true),
                Kit.T("since " + Fmt.Local(rule.Created).ToString("d MMM yyyy"), 12.5, Kit.Dim),
                remove);
            // The name cell has two lines, so each cell is centred vertically to keep the row's
            // text level.
            foreach (UIElement child in row.Children)
            {
                if (child is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            }
            // A separator goes before every row but the first, so three rules get two lines.
            if (i > 0)
            {
                _rules.Children.Add(new Border
                {
                    Height = 1,
                    Background = Kit.Line,
                    Margin = new Thickness(0, 8, 0, 8),
                });
            }
            _rules.Children.Add(row);
        }
    }

    /// <summary>Shows the automatic-update choice, and the apps that are in play when ticked.</summary>
    private void BuildAuto()
    {
        var settings = Engine.Settings;
        // While _loading is true, PickMode and SaveWindow return at once, so filling the pills and
        // boxes here is not saved back as a user change.
        _loading = true;
        // An unknown AutoMode gives IndexOf −1, which Math.Max turns into 0, showing Off.
        Kit.SelectPill(_mode, Math.Max(0, Array.IndexOf(Modes, settings.AutoMode)));
        // A box the user is typing in keeps its text, so a refresh mid-edit does not overwrite it;
        // the value is zero-padded, e.g. 7 shows as 07.
        if (!_from.IsKeyboardFocused) _from.Text = settings.AutoFrom.ToString("00");
        if (!_to.IsKeyboardFocused) _to.Text = settings.AutoTo.ToString("00");
        _loading = false;
        var selected = settings.AutoMode == "selected";
        _appsTitle.Visibility = _apps.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        _apps.Children.Clear();
        if (!selected) return;
        // Only tracked apps are listed, and an Id that appears more than once gets a single
        // checkbox built from its first entry.
        var first = Engine.Snap.Apps.Where(a => a.Tracked).GroupBy(a => a.Id).Select(g => g.First());
        foreach (var app in first)
        {
            // An app with a rule still gets a checkbox and keeps its stored tick, but is greyed
            // and labelled as never updated automatically.
            var rule = Engine.RuleFor(app.Id);
            var box = new CheckBox
            {
                Content = app.Name + (rule is null ? "" : $"   ({rule.Describe().ToLowerInvariant()}, so never updated automatically)"),
                IsChecked = settings.AutoApps.Contains(app.Id),
                Foreground = rule is null ? Kit.Fg : Kit.Faint,
                FontSize = 13,
                Margin = new Thickness(0, 3, 0, 3),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // The handler reads Engine.Settings afresh when clicked, and removes the Id before
            // adding it back when ticked, so a tick does not add a second copy.
            box.Click += (_, _) =>
            {
                var s = Engine.Settings;
                s.AutoApps.Remove(app.Id);
                if (box.IsChecked == true) s.AutoApps.Add(app.Id);
                App.Data.SaveSettings(s);
            };
            _apps.Children.Add(box);
        }
        // With no tracked apps the panel would be empty, so a note is shown instead.
        if (_apps.Children.Count == 0)
        {
            _apps.Children.Add(Kit.T("winget does not manage any app on this PC yet.", 12.5, Kit.Faint));
        }
    }

    /// <summary>Turns automatic updates on or off.</summary>
    /// <param name="choice">The chosen pill, 0 to 2.</param>
    private void PickMode(int choice)
    {
        if (_loading) return;
        var settings = Engine.Settings;
        // choice comes from the pill row, so it indexes Modes directly.
        settings.AutoMode = Modes[choice];
        App.Data.SaveSettings(settings);
        Log.Write("Automatic updates: " + settings.AutoMode);
        Say(choice == 0 ? "Automatic updates are off." : "Automatic updates are on.", false);
        // Rebuilding shows or hides the app list for the new mode; BuildAuto raises _loading
        // before it selects the pill, so a callback from that selection returns early.
        BuildAuto();
    }

    /// <summary>Saves the hours when they form a valid window.</summary>
    private void SaveWindow()
    {
        if (_loading) return;
        // The end hour accepts 24 as well as 0 to 23, and it is stored mod 24, so 9 to 24 is saved
        // as 9 to 0. Both boxes are always parsed (& rather than &&), so both hours are set below.
        var valid = int.TryParse(_from.Text.Trim(), out var from)
            & int.TryParse(_to.Text.Trim(), out var to)
            && from is >= 0 and <= 23 && to is >= 0 and <= 24;
        // A non-number, a start outside 0 to 23 or an end outside 0 to 24 leaves the stored hours
        // unchanged.
        if (!valid)
        {
            Say("Enter hours as whole numbers from 0 to 23.", true);
            return;
        }
        var settings = Engine.Settings;
        // Nothing is saved or shown when the hours match, e.g. leaving the end box at 24 when 0 is
        // stored.
        if (settings.AutoFrom == from && settings.AutoTo == to % 24) return;
        settings.AutoFrom = from;
        settings.AutoTo = to % 24;
        App.Data.SaveSettings(settings);
        // Equal hours, e.g. 9 and 9, or 0 and 24 once 24 is stored as 0, are reported as any time
        // of day.
        Say(settings.AutoFrom == settings.AutoTo
            ? "Saved: at any time of day."
            : $"Saved: between {settings.AutoFrom:00}:00 and {settings.AutoTo:00}:00.", false);
    }

    /// <summary>Shows a line under the hours.</summary>
    /// <param name="text">The message.</param>
    /// <param name="problem">Show it in the warning colour.</param>
    private void Say(string text, bool problem)
    {
        _saved.Foreground = problem ? Kit.Bad : Kit.Good;
        _saved.Text = text;
    }
}
