// Stand-in for CefSharp's core types (namespace CefSharp): the interfaces and values that RENDAREN's browser
// hosting code uses. CEF (Chromium) is a renderer and is not available here, so nothing in this assembly loads
// or shows a page; the handlers are the project's own and run on the objects handed to them.
namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
    }

    public interface IFrame : IDisposable
    {
        bool IsMain { get; }
        bool IsValid { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1);
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse
    {
        int StatusCode { get; }
    }

    public enum FilterStatus { NeedMoreData, Done, Error }

    public interface IResponseFilter : IDisposable
    {
        bool InitFilter();
        FilterStatus Filter(Stream? dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten);
    }

    public enum CefErrorCode { None = 0, Failed = -2, Aborted = -3 }

    public sealed class FrameLoadEndEventArgs(IFrame frame, string url) : EventArgs
    {
        public IFrame Frame { get; } = frame;
        public string Url { get; } = url;
    }

    public sealed class TitleChangedEventArgs(string title) : EventArgs
    {
        public string Title { get; } = title;
    }

    public sealed class LoadErrorEventArgs(IFrame frame, CefErrorCode errorCode, string errorText, string failedUrl) : EventArgs
    {
        public IFrame Frame { get; } = frame;
        public CefErrorCode ErrorCode { get; } = errorCode;
        public string ErrorText { get; } = errorText;
        public string FailedUrl { get; } = failedUrl;
    }

    public enum CefJsDialogType { Alert, Confirm, Prompt }

    public interface IJsDialogCallback : IDisposable
    {
        void Continue(bool success, string userInput = "");
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, CefJsDialogType dialogType,
            string? messageText, string? defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string? messageText, bool isReload,
            IJsDialogCallback callback);
    }

    public enum MenuItemType { None, Command, Check, Radio, Separator, SubMenu }

    public enum CefMenuCommand { NoCommand = -1, Back = 100, Forward = 101, Reload = 102, Copy = 113, Paste = 114, SelectAll = 116, Print = 131, ViewSource = 132 }

    [Flags]
    public enum CefEventFlags { None = 0 }

    public interface IContextMenuParams
    {
        int XCoord { get; }
        int YCoord { get; }
    }

    public interface IMenuModel
    {
        int Count { get; }
        MenuItemType GetTypeAt(int index);
        bool IsVisibleAt(int index);
        CefMenuCommand GetCommandIdAt(int index);
        string GetLabelAt(int index);
        bool IsEnabledAt(int index);
        bool IsCheckedAt(int index);
    }

    public interface IRunContextMenuCallback : IDisposable
    {
        void Continue(CefMenuCommand commandId, CefEventFlags eventFlags);
        void Cancel();
    }

    public interface IContextMenuHandler
    {
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters,
            IMenuModel model, IRunContextMenuCallback callback);
    }

    public enum WindowOpenDisposition { Unknown, CurrentTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

    public interface IPopupFeatures
    {
    }

    public interface IWindowInfo
    {
    }

    public interface IBrowserSettings
    {
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName,
            WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo,
            IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser? newBrowser);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
        IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }

    public interface IResourceRequestHandler
    {
        IResponseFilter? GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response);
    }

    /// <summary>The engine's process-wide start and end; with no engine here it never starts.</summary>
    public static class Cef
    {
        /// <summary>
        /// Null until Initialize is called, as in CefSharp; in this stub Initialize always sets it
        /// to false.
        /// </summary>
        public static bool? IsInitialized { get; private set; }

        /// <summary>
        /// Ignores the settings and always fails, unlike CefSharp, which starts the engine and
        /// returns true on success.
        /// </summary>
        public static bool Initialize(CefSharp.WinForms.CefSettings settings)
        {
            IsInitialized = false;
            return false;
        }

        /// <summary>
        /// Empty in this stub; CefSharp shuts the engine down here.
        /// </summary>
        public static void Shutdown()
        {
        }
    }
}

// Namespaces that RENDAREN's code imports; nothing of theirs is called.
namespace CefSharp.Callback
{
    internal static class NamespaceMarker
    {
    }
}

namespace CefSharp.Structs
{
    internal static class NamespaceMarker
    {
    }
}

namespace CefSharp.BrowserSubprocess
{
    /// <summary>CEF's subprocess entry; no engine launches one here, so it answers that it ran nothing (-1).</summary>
    public static class SelfHost
    {
        /// <summary>
        /// Ignores args and always returns -1; CefSharp's SelfHost.Main returns -1 only when the
        /// arguments do not start a subprocess, and otherwise runs one.
        /// </summary>
        public static int Main(string[] args) => -1;
    }
}
