/*
 * Builds the shared look of the WPF interface: a set of static brushes whose colours Apply
 * rewrites from a two-column palette, plus factory methods that assemble text, cards, rows, pills,
 * links and export prompts from those brushes. Controls hold the brush objects themselves, so a
 * theme change reaches them without rebuilding anything. Keyed resources get fresh frozen copies
 * instead, and ThemeChanged tells listeners once everything is set. The static constructor applies
 * the dark theme first, so the brushes have colours before any page reads them. Stat, Meter and
 * Table are small reusable controls built from the same factories and brushes.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace Evergreen.Ui;

/// <summary>
/// The brushes every page shares, and the small factories that build the UI out of them.
///
/// The brushes are mutable on purpose: the theme switch swaps their colours in place, so every
/// screen that bound to one repaints without being touched.
/// </summary>
public static class Kit
{
    /// <summary>
    /// Settable hook that takes a string; it stays null until something assigns it, so callers need
    /// a null-conditional call.
    /// </summary>
    public static Action<string>? Navigate;

    /// <summary>
    /// Raised once at the end of each Apply, after every brush and resource already holds the new
    /// colours.
    /// </summary>
    public static event Action? ThemeChanged;
    public static readonly SolidColorBrush Bg = new(), Side = new(), Panel = new(), Panel2 = new(),
        Line = new(), Fg = new(), Dim = new(), Faint = new(), Accent = new(), Good = new(),
        Watch = new(), Bad = new(), Grey = new();

    /// <summary>
    /// Each entry is a resource key, the brush to recolour (null for colours that exist only as
    /// resources), the dark hex and the light hex.
    /// </summary>
    private static readonly (string, SolidColorBrush?, string, string)[] Palette =
    {
        ("Bg", Bg, "#0D1512", "#F3F6F4"),
        ("Side", Side, "#101B17", "#FBFCFB"),
        ("Panel", Panel, "#15221D", "#FFFFFF"),
        ("Panel2", Panel2, "#1D2E27", "#E8EEEA"),
        ("Line", Line, "#243A31", "#D6DFDA"),
        ("Fg", Fg, "#E7F1EC", "#17231D"),
        ("Dim", Dim, "#8AA498", "#586C62"),
        ("Faint", Faint, "#5D776B", "#86988E"),
        ("Accent", Accent, "#4ADE80", "#15803D"),
        ("Good", Good, "#4ADE80", "#15803D"),
        ("Watch", Watch, "#F0B429", "#B37400"),
        ("Bad", Bad, "#EF5B5B", "#D23F3F"),
        ("Grey", Grey, "#6B8478", "#8A9A91"),
        ("OnAccent", null, "#052E14", "#FFFFFF"),
        ("AccentHover", null, "#86EFAC", "#16A34A"),
        ("Selected", null, "#14301F", "#DCFCE7"),
        ("Hover", null, "#172822", "#EBF1ED"),
        ("Input", null, "#0D1512", "#FFFFFF"),
        ("Thumb", null, "#2C463B", "#C3D0C9"),
    };

    public static bool IsDark { get; private set; } = true;

    /// <summary>
    /// Runs before any member of Kit is first used, so every brush starts with the dark colours.
    /// </summary>
    static Kit() => Apply(dark: true);

    /// <summary>
    /// Walks the whole palette, picking the dark or light column. Named brushes are changed in
    /// place, so bound controls repaint. Resources keyed by name are replaced with frozen copies.
    /// </summary>
    public static void Apply(bool dark)
    {
        IsDark = dark;
        foreach (var (key, brush, darkHex, lightHex) in Palette)
        {
            var color = (Color)ColorConverter.ConvertFromString(dark ? darkHex : lightHex)!;
            if (brush != null) brush.Color = color;
            // Anything that looks the colour up by key gets a frozen copy from the resources.
            if (Application.Current != null) Application.Current.Resources[key] = Frozen(color);
        }
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// "dark" gives dark and "light" gives light; any other value follows the system setting. For
    /// example, "auto" with AppsUseLightTheme set to 1 gives light.
    /// </summary>
    public static void ApplyTheme(string theme) => Apply(theme == "dark" || (theme != "light" && !SystemIsLight()));

    /// <summary>
    /// Reads the per-user Windows setting; a missing key or value counts as dark, and so does any
    /// exception while reading.
    /// </summary>
    private static bool SystemIsLight()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; }
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    // ---- text ---------------------------------------------------------------

    /// <summary>
    /// Italic text is a note, often a whole paragraph, so it wraps too.
    /// </summary>
    public static TextBlock T(string text, double size = 13, Brush? fg = null, bool bold = false, bool wrap = false, bool italic = false) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = fg ?? Fg,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        FontStyle = italic ? FontStyles.Italic : FontStyles.Normal,
        TextTrimming = wrap || italic ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        TextWrapping = wrap || italic ? TextWrapping.Wrap : TextWrapping.NoWrap,
    };

    /// <summary>Small muted label that introduces a block of content.</summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 11,
        Foreground = Dim,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 0, 0, 10),
    };

    // ---- containers ---------------------------------------------------------

    public static Border Card(UIElement child, double pad = 16) => new()
    {
        Background = Panel,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(pad),
        Child = child,
    };

    /// <summary>A card headed by a small caption.</summary>
    public static Border Titled(string title, UIElement body)
    {
        var panel = new StackPanel();
        panel.Children.Add(Caption(title));
        panel.Children.Add(body);
        return Card(panel);
    }

    /// <summary>
    /// Adds gap to the top margin of every child after the first, keeping the margin it already
    /// had. Calling it again on the same elements adds the gap again.
    /// </summary>
    public static StackPanel Stack(double gap, params UIElement[] kids)
    {
        var s = new StackPanel();
        for (var i = 0; i < kids.Length; i++)
        {
            if (i > 0 && kids[i] is FrameworkElement f)
                f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + gap, f.Margin.Right, f.Margin.Bottom);
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>
    /// Each child gets its own star column, weighted by weights[i] or 1 when weights is null. When
    /// given, weights needs at least one entry per child.
    /// </summary>
    public static Grid Row(double gap, double[]? weights, params UIElement[] kids)
    {
        var g = new Grid();
        for (var i = 0; i < kids.Length; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weights?[i] ?? 1, GridUnitType.Star) });
            // Half the gap goes on each inner side, with none at the outer edges. For example, gap
            // 14 with three children gives margins of 0/7, 7/7 and 7/0.
            if (kids[i] is FrameworkElement f)
                f.Margin = new Thickness(i == 0 ? 0 : gap / 2, 0, i == kids.Length - 1 ? 0 : gap / 2, 0);
            Grid.SetColumn(kids[i], i);
            g.Children.Add(kids[i]);
        }
        return g;
    }

    /// <summary>
    /// Equal columns with a gap of 14.
    /// </summary>
    public static Grid Row(params UIElement[] kids) => Row(14, null, kids);

    /// <summary>Children left to right, vertically centred, sharing a common gap.</summary>
    public static StackPanel Inline(double gap, params UIElement[] kids)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < kids.Length; i++)
        {
            if (kids[i] is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // Only the left margin grows by the gap. Non-FrameworkElement children are added
                // as they are, with no alignment or gap.
                if (i > 0) f.Margin = new Thickness(f.Margin.Left + gap, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            }
            s.Children.Add(kids[i]);
        }
        return s;
    }

    /// <summary>A single row with a note on the left and its actions, right-aligned.</summary>
    public static DockPanel Bar(UIElement left, TextBlock note, params Button[] buttons)
    {
        var d = new DockPanel();
        // Each button docks right against the previous one, so adding them in reverse leaves them
        // on screen in the order given.
        foreach (var b in buttons.Reverse())
        {
            b.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(b, Dock.Right);
            d.Children.Add(b);
        }
        note.VerticalAlignment = VerticalAlignment.Center;
        note.HorizontalAlignment = HorizontalAlignment.Right;
        note.Margin = new Thickness(14, 0, 4, 0);
        // The note is docked right after the buttons, so it sits just left of them. The left
        // element is added last and, with DockPanel's default last-child fill, takes the remaining
        // width.
        DockPanel.SetDock(note, Dock.Right);
        d.Children.Add(note);
        d.Children.Add(left);
        return d;
    }

    /// <summary>
    /// Needs a running Application whose resources hold a "Ghost" style; FindResource throws
    /// otherwise.
    /// </summary>
    public static Button Ghost(string text) => new() { Content = text, Style = (Style)Application.Current.FindResource("Ghost") };

    public static TextBlock Link(string text, Action click, double size = 12.5)
    {
        var t = T(text, size, Accent);
        t.Cursor = System.Windows.Input.Cursors.Hand;
        t.MouseEnter += (_, _) => t.TextDecorations = TextDecorations.Underline;
        t.MouseLeave += (_, _) => t.TextDecorations = null;
        // Marking the event handled keeps parent elements from also acting on the same click.
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return t;
    }

    /// <summary>Text parts joined by a faint dot, wrapping as a whole if they don't fit.</summary>
    public static WrapPanel Dotted(params UIElement?[] parts)
    {
        var p = new WrapPanel();
        // Null parts are dropped first, so separators appear only between parts that are actually
        // shown.
        foreach (var part in parts.Where(x => x != null))
        {
            if (p.Children.Count > 0) p.Children.Add(T("  ·  ", 12.5, Faint));
            p.Children.Add(part);
        }
        return p;
    }

    public static Border Rule() => new() { Height = 1, Background = Line, Margin = new Thickness(0, 11, 0, 11) };

    /// <summary>
    /// Returns false and writes the reason to the log instead of throwing when the shell cannot
    /// open the target.
    /// </summary>
    public static bool Open(string url)
    {
        try
        {
            // Shell execution lets the system pick the handler for a URL. Only the returned
            // Process object is disposed; the launched program keeps running.
            using var p = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Evergreen.Core.Log.Write("Open link: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Each Stat is wrapped in a Card and laid out in equal columns with the default gap.
    /// </summary>
    public static Grid Tiles(params Stat[] stats) => Row(stats.Select(s => (UIElement)Card(s)).ToArray());

    public static Ellipse Dot(Brush fill, double size = 10) => new()
    {
        Width = size,
        Height = size,
        Fill = fill,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static StackPanel Pills(
        (string text, int value)[] options,
        int initial,
        Action<int> pick)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A fresh group name per call keeps separate pill sets from unchecking each other.
        var group = Guid.NewGuid().ToString();
        foreach (var (text, value) in options)
        {
            var button = new RadioButton
            {
                Content = text,
                Style = (Style)Application.Current.FindResource("Pill"),
                GroupName = group,
                IsChecked = value == initial,
                Tag = value,
            };
            button.Checked += (_, _) => pick(value);
            panel.Children.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// Checking the matching button raises its Checked event, so pick runs with that value. No
    /// button changes if none carries the value.
    /// </summary>
    public static void SelectPill(StackPanel pills, int value)
    {
        foreach (var b in pills.Children.OfType<RadioButton>())
            if (b.Tag is int v && v == value) b.IsChecked = true;
    }

    public static string? AskSaveFile(string name, string extension, string kind)
    {
        // The suggested name is the given name, a dash, today's date as year-month-day, then the
        // extension.
        var dialog = new SaveFileDialog
        {
            FileName = $"{name}-{DateTime.Now:yyyy-MM-dd}.{extension}",
            Filter = $"{kind} (*.{extension})|*.{extension}",
            DefaultExt = "." + extension,
        };
        // ShowDialog returns a nullable bool, so cancel and closing both give null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Asks for a path, then calls write with it. write returns how many items it saved, and that
    /// count is shown in the note in the Good colour, for example 1234 becoming "Saved 1,234
    /// packages.".
    /// </summary>
    public static void RunExport(TextBlock note, string name, string extension, string kind, string what, Func<string, int> write)
    {
        var path = AskSaveFile(name, extension, kind);
        // Cancelling the dialog leaves the note unchanged.
        if (path is null) return;
        try
        {
            var count = write(path);
            note.Foreground = Good;
            note.Text = $"Saved {count:N0} {what}.";
        }
        catch (Exception ex)
        {
            // Any exception from write is caught and its message is shown in the Bad colour.
            note.Foreground = Bad;
            note.Text = "Could not save: " + ex.Message;
        }
    }

    /// <summary>Where a package came from, in human words. A dash when we simply don't know.</summary>
    public static string SourceName(string source) => source switch
    {
        "msstore" => "Microsoft Store",
        "" => "–",
        _ => source,
    };

    /// <summary>Asks DWM to colour the window's own title bar, so the light/dark switch reaches the
    /// frame at the top of the window and not just what is drawn inside it.</summary>
    public static void TitleBar(Window window)
    {
        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The handle is zero until the window has a native window, so calling too early does
            // nothing.
            if (hwnd == IntPtr.Zero) return;
            // IsDark is read at call time, so after a theme switch this has to be called again for
            // each open window.
            var dark = IsDark ? 1 : 0;
            // The value is a four-byte int; if the first attribute is rejected with a nonzero
            // result, the second is tried.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, 4); // older Windows builds use 19
        }
        catch
        {
            // Older Windows ignores it; the rest of the app is already right.
        }
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
}

/// <summary>A label over a number – the building block of every screen.</summary>
public sealed class Stat : StackPanel
{
    /// <summary>
    /// The value line shows a dash until Set is first called, and the sub line stays collapsed
    /// until it gets text.
    /// </summary>
    private readonly TextBlock _value, _sub;

    public Stat(string label, double size = 24)
    {
        Children.Add(Kit.T(label, 12, Kit.Dim));
        Children.Add(_value = Kit.T("–", size, bold: true));
        Children.Add(_sub = Kit.T("", 12, Kit.Dim, wrap: true));
        _sub.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A null colour resets the value to Fg, and a null or empty sub hides the second line again.
    /// </summary>
    public void Set(string value, string? sub = null, Brush? color = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _sub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A thin track with a filled portion.</summary>
public sealed class Meter : Border
{
    private readonly Border _fill = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left,
        CornerRadius = new CornerRadius(3),
    };
    /// <summary>
    /// Stored as a percentage from 0 to 100 so the fill can be recomputed whenever the width
    /// changes.
    /// </summary>
    private double _pct;

    public Meter(double height = 6)
    {
        Height = height;
        Background = Kit.Panel2;
        CornerRadius = new CornerRadius(3);
        Child = _fill;
        _fill.Background = Kit.Accent;
        // ActualWidth is zero before layout, so the fill is recomputed on every resize. For
        // example, 37.5 percent of 200 pixels gives 75.
        SizeChanged += (_, _) => Apply();
    }

    public void Set(double pct, Brush? color = null)
    {
        // NaN becomes 0, and anything outside 0 to 100 is clamped, so 130 fills the whole track.
        _pct = double.IsNaN(pct) ? 0 : Math.Clamp(pct, 0, 100);
        _fill.Background = color ?? Kit.Accent;
        Apply();
    }

    private void Apply() => _fill.Width = Math.Max(0, ActualWidth * _pct / 100);
}

/// <summary>
/// A list with a fixed header and rows that shows a line of text when there are none.
/// </summary>
public sealed class Table : Grid
{
    /// <summary>
    /// Column headers, star weights and whether each column's cells align right.
    /// </summary>
    private readonly (string head, double width, bool right)[] _cols;

    public Table(params (string head, double width, bool right)[] cols)
    {
        _cols = cols;
        foreach (var (_, width, _) in cols)
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        // Builds the header and the empty line straight away, so a new table is never blank.
        SetRows(Array.Empty<string[]>());
    }

    /// <summary>
    /// Rebuilds all children and rows. Row 0 is the header, data row r goes in grid row r + 1, and
    /// color gets the zero-based data row and column; a null brush falls back to Fg for the first
    /// column and Dim for the rest.
    /// </summary>
    public void SetRows(IReadOnlyList<string[]> rows, Func<int, int, Brush?>? color = null, string empty = "Nothing to show yet.")
    {
        Children.Clear();
        RowDefinitions.Clear();
        // Row 0 is always added, even with no header, so data and the empty line always start at
        // row 1.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The header and divider are drawn only if at least one column has a non-empty head.
        if (_cols.Any(c => c.head != ""))
        {
            for (var i = 0; i < _cols.Length; i++)
                Add(Kit.T(_cols[i].head, 11.5, Kit.Dim, bold: true), 0, i, 0, 8);
            // The divider sits at the bottom of the header row.
            var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
            Grid.SetColumnSpan(rule, _cols.Length);
            Children.Add(rule);
        }
        if (rows.Count == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var line = Kit.T(empty, 12.5, Kit.Faint);
            line.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(line, 1);
            Grid.SetColumnSpan(line, _cols.Length);
            Children.Add(line);
            return;
        }
        for (var r = 0; r < rows.Count; r++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Short rows leave trailing cells empty, and values beyond the column count are
            // ignored.
            for (var c = 0; c < _cols.Length && c < rows[r].Length; c++)
            {
                var brush = color?.Invoke(r, c) ?? (c == 0 ? Kit.Fg : Kit.Dim);
                Add(Kit.T(rows[r][c], 12.5, brush, wrap: true), r + 1, c, 7, 0);
            }
        }
    }

    private void Add(TextBlock t, int row, int col, double top, double bottom)
    {
        // Every column after the first gets an 8-pixel left gap. Header cells get bottom space,
        // and data cells get top space.
        t.Margin = new Thickness(col == 0 ? 0 : 8, top, 0, bottom);
        t.HorizontalAlignment = _cols[col].right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}
