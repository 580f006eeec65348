/*
 * Hands a URL to the operating system's default handler for it.
 */
using System.Diagnostics;

namespace RENDAREN.UI.WinForms.Cef;

public static partial class RendarenBrowser
{
    /// <summary>Opens <paramref name="url"/> in the system's default browser.</summary>
    public static void OpenExternally(string url)
    {
        // Windows opens the URL through shell execution; elsewhere xdg-open receives it quoted,
        // and the using disposes whatever process object comes back.
        using var process = OperatingSystem.IsWindows()
            ? Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })
            : Process.Start("xdg-open", $"\"{url}\"");
    }
}
