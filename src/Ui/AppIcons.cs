using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Evergreen.Core;
using Image = System.Windows.Controls.Image;

namespace Evergreen.Ui;

/// <summary>Each app's own icon, else a tile with the first letter of its name.</summary>
public static class AppIcons
{
    /// <summary>Pictures already read, by file and size, since every redraw of a list asks again. Only
    /// the UI thread asks.</summary>
    private static readonly Dictionary<string, ImageSource?> Pictures = new();

    public static FrameworkElement For(AppInfo app, double size)
    {
        if (Picture(app.IconPath, (int)size) is { } picture) return new Image { Source = picture, Width = size, Height = size };
        var letter = Kit.T(app.Name.Trim() is { Length: > 0 } name ? name[..1].ToUpperInvariant() : "?", size / 2, Kit.Dim, bold: true);
        letter.HorizontalAlignment = HorizontalAlignment.Center;
        letter.VerticalAlignment = VerticalAlignment.Center;
        return new System.Windows.Controls.Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = Kit.Panel2,
            Child = letter,
        };
    }

    /// <summary>An .ico file at that size, or the icon of an .exe; null where there is none.</summary>
    private static ImageSource? Picture(string path, int size)
    {
        if (path == "") return null;
        var key = path + "|" + size;
        if (Pictures.TryGetValue(key, out var known)) return known;
        ImageSource? picture = null;
        try
        {
            using var icon = path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)
                ? new System.Drawing.Icon(path, size, size)
                : System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon != null)
            {
                var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                picture = source;
            }
        }
        catch { /* gone, or not a picture: the letter tile stands in */ }
        return Pictures[key] = picture;
    }
}
