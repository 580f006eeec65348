using System.Drawing;

namespace TextForms.Terminal;
/// <summary>Maps a terminal-sized viewport into a virtual render surface.</summary>
public static class Viewport
{
    /// <summary>Computes the virtual surface size for a terminal and minimum.</summary>
    /// <param name="terminal">The current terminal size.</param>
    /// <param name="minimum">The minimum supported screen size.</param>
    public static Size GetVirtualSize(Size terminal, Size minimum) => new(
        Math.Max(terminal.Width, minimum.Width), Math.Max(terminal.Height, minimum.Height));

    /// <summary>Computes the central visible region of a virtual surface.</summary>
    /// <param name="virtualSize">The virtual surface size.</param>
    /// <param name="terminal">The current terminal size.</param>
    public static Rectangle GetVisibleRegion(Size virtualSize, Size terminal)
    {
        int width = Math.Min(virtualSize.Width, Math.Max(terminal.Width, 0));
        int height = Math.Min(virtualSize.Height, Math.Max(terminal.Height, 0));
        return new((virtualSize.Width - width) / 2, (virtualSize.Height - height) / 2, width, height);
    }
}
