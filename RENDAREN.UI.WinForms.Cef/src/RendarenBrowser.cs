using CefSharp.WinForms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.UI.WinForms.Cef;

/// <summary>
/// Arranges a <see cref="ChromiumWebBrowser"/> so a page behaves inside the application window rather
/// than as a plain browser. The page menu and the page's dialogs are the application's own, and
/// pop-ups go where the host says.
/// </summary>
public static partial class RendarenBrowser
{
    /// <summary>Arranges <paramref name="browser"/> with the standard handlers.</summary>
    /// <param name="popup">
    /// Where a pop-up goes; it receives the address. Defaults to opening it externally.
    /// </param>
    public static void Attach(
        ChromiumWebBrowser browser,
        Func<ThemePalette>? palette = null,
        Action<string>? popup = null)
    {
        ArgumentNullException.ThrowIfNull(browser);
        palette ??= ThemeResolver.LoadActive;

        browser.MenuHandler = new RendarenBrowserMenuHandler(browser, palette);
        browser.JsDialogHandler = new RendarenBrowserDialogHandler(browser, palette);
        browser.LifeSpanHandler = new RendarenBrowserPopupHandler(browser, popup ?? OpenExternally);
    }

    /// <summary>Runs on its host's thread. Answers <c>false</c> when the host has already gone away.</summary>
    internal static bool OnUiThread(Control control, Action action)
    {
        if (control.IsDisposed || !control.IsHandleCreated)
        {
            return false;
        }
        try
        {
            control.BeginInvoke(action);
            return true;
        }
        catch (InvalidOperationException)
        {
            // The handle was lost between the check above and the call.
            return false;
        }
    }
}
