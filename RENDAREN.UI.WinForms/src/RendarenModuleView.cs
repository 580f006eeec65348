/*
 * Hosts a theme for a user control: the first UseTheme call creates a RendarenThemeHost over a new
 * ThemeContext, later calls hand the palette to that same host, and disposal disposes it.
 */
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenModuleView : UserControl
{
    private RendarenThemeHost host;

    public void UseTheme(ThemePalette palette)
    {
        if (host == null)
            host = new RendarenThemeHost(this, new ThemeContext(palette));
        else
            host.SetTheme(palette);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            host?.Dispose();
        base.Dispose(disposing);
    }
}
