namespace RENDAREN.Boot;

using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.Drawing;
using System.Windows.Forms;

/// <summary>The active palette and its colours.</summary>
public sealed partial class BootView
{
    private bool dark;
    private Color text;
    private Color muted;
    private Color selection;
    private Color surface;
    private Color raised;
    private Color border;
    private Color accent;

    /// <summary>The active palette, kept for rebuilding the icons.</summary>
    private ThemePalette palette = ThemePalette.Light;
}
