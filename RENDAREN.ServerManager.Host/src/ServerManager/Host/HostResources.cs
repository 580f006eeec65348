/*
 * Turns each palette color into a frozen WPF brush stored in a window's resources under the key
 * "Rendaren." plus the color name, so markup can look it up. Calling it again replaces the
 * previous brushes.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Media;

namespace RENDAREN.ServerManager.Host
{
    /// <summary>Copies one agent palette into the WPF resources of a window.</summary>
    internal static class HostResources
    {
        internal static void Apply(FrameworkElement window, HostPalette palette)
        {
            string[] names = { "Canvas", "Surface", "Raised", "Text", "Muted", "Accent", "Selection", "Border", "Header", "Success", "Warning", "Danger", "Info" };
            foreach (string name in names)
            {
                System.Drawing.Color color = (System.Drawing.Color)typeof(HostPalette).GetProperty(name)!.GetValue(palette)!;
                // Alpha is carried over, so translucent agent colors stay translucent.
                SolidColorBrush brush = new(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
                // Freezing makes the brush read-only and shareable across threads.
                brush.Freeze();
                window.Resources["Rendaren." + name] = brush;
            }
        }
    }
}
