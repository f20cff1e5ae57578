using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Evergreen.Core;

namespace Evergreen.Ui;

/// <summary>The dashboard: a side bar with an entry per page, and the page that is shown under its title.</summary>
public sealed class MainWindow : Window
{
    private readonly List<PageBase> _pages = [new UpdatesPage(), new InstalledPage(), new RulesPage(), new HistoryPage(), new SettingsPage()];
    private readonly StackPanel _nav;
    private readonly TextBlock _title = Kit.T("", 24, bold: true);
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Kit.Bg };
    private PageBase? _shown;

    /// <summary>Until this is set, closing the window only hides it, since the tray goes on.</summary>
    public bool Quitting { get; set; }

    /// <summary>The pages' titles, in side-bar order; Go takes any of them.</summary>
    public IReadOnlyList<string> PageKeys => _pages.Select(p => p.Title).ToList();

    public MainWindow()
    {
        Title = "Evergreen";
        Width = 1120;
        Height = 780;
        MinWidth = 860;
        MinHeight = 560;
        Background = Kit.Bg;
        foreach (var page in _pages) page.Margin = new Thickness(28, 0, 28, 28);

        // The side bar is a column of pills. Go checks the pill itself, so a pill that Go checks
        // does not call Go again.
        _nav = Kit.Pills(_pages.Select((p, i) => (p.Title, i)).ToArray(), 0, i => { if (_pages[i] != _shown) Go(_pages[i].Title); });
        _nav.Orientation = Orientation.Vertical;
        var side = new Border
        {
            Background = Kit.Side,
            BorderBrush = Kit.Line,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(14, 20, 14, 20),
            Width = 210,
            Child = Kit.Stack(18, Kit.T("Evergreen", 18, Kit.Accent, bold: true), _nav),
        };
        _title.Margin = new Thickness(28, 22, 28, 14);
        var main = new DockPanel { Background = Kit.Bg };
        DockPanel.SetDock(_title, Dock.Top);
        main.Children.Add(_title);
        main.Children.Add(_scroll);
        var root = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        root.Children.Add(side);
        root.Children.Add(main);
        Content = root;

        Kit.Navigate = Go;
        // The frame can only be coloured once the window has a handle, and again at each theme switch.
        SourceInitialized += (_, _) => Kit.TitleBar(this);
        Kit.ThemeChanged += () => Kit.TitleBar(this);
        Go("Updates");
    }

    /// <summary>Shows the page with this title.</summary>
    public void Go(string key)
    {
        var page = _pages.FirstOrDefault(p => p.Title == key);
        if (page == null) return;
        _shown = page;
        _title.Text = page.Title;
        _scroll.Content = page;
        _scroll.ScrollToTop();
        Kit.SelectPill(_nav, _pages.IndexOf(page));
        page.Shown();
    }

    public void OnChange(Change what)
    {
        foreach (var page in _pages) page.Refresh(what);
    }

    public void Tick() => _shown?.Tick();

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!Quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
