using System.Windows.Controls;
using Evergreen.Core;

namespace Evergreen.Ui;

/// <summary>
/// One screen. `Refresh` receives what changed, `Shown` runs when the screen comes into view and
/// `Tick` is called periodically.
/// </summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// PageBase: every page must supply a title.
    /// </summary>
    public abstract string Title { get; }

    /// <summary>
    /// Default implementations do nothing, so a page overrides only the hooks it needs.
    /// </summary>
    public virtual void Refresh(Change what) { }
    public virtual void Shown() { }
    public virtual void Tick() { }
}
