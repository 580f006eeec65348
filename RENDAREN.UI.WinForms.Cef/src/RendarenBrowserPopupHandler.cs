using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;

namespace RENDAREN.UI.WinForms.Cef;

/// <summary>Cancels CEF's native pop-up windows and hands their address to the host, on the host's thread.</summary>
internal sealed class RendarenBrowserPopupHandler(ChromiumWebBrowser host, Action<string> popup) : LifeSpanHandler
{
    protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl,
        string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures,
        IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser)
    {
        newBrowser = null;
        RendarenBrowser.OnUiThread(host, () => popup(targetUrl));
        return true;
    }
}
