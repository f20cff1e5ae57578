using System.Windows;
using System.Windows.Controls;

namespace Evergreen.Ui;

/// <summary>A small modal question.</summary>
public static class Ask
{
    /// <summary>The index of the button chosen; -1 when the window is closed without one.</summary>
    public static int Show(Window? owner, string title, string text, params string[] buttons)
    {
        var chosen = -1;
        // Only a window that is on screen can own another; from the tray the dashboard may be hidden.
        var owned = owner is { IsVisible: true };
        var window = new Window
        {
            Title = title,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owned ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owned ? owner : null,
            Background = Kit.Panel,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            var index = i;
            var button = i == 0 ? new Button { Content = buttons[i], IsDefault = true } : Kit.Ghost(buttons[i]);
            button.Margin = new Thickness(10, 0, 0, 0);
            button.Click += (_, _) => { chosen = index; window.Close(); };
            row.Children.Add(button);
        }
        window.Content = new Border
        {
            Padding = new Thickness(22),
            Child = Kit.Stack(14, Kit.T(title, 16, bold: true), Kit.T(text, 13, wrap: true), row),
        };
        window.SourceInitialized += (_, _) => Kit.TitleBar(window);
        window.ShowDialog();
        return chosen;
    }
}
