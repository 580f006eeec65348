// Stand-in for CefSharp.WinForms: ChromiumWebBrowser and CefSettings. CEF (Chromium) is a renderer that is not
// available here, so the control shows no page: it holds its address and handlers, lets the hosting window run,
// and reports each load as failed because no browser engine is present.
namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser(string address) : System.Windows.Forms.Control, IWebBrowser
    {
        public const string UnavailableText = "No browser engine is available on this system.";

        public string Address { get; } = address;

        public bool IsBrowserInitialized => false;

        public IContextMenuHandler? MenuHandler { get; set; }

        public IJsDialogHandler? JsDialogHandler { get; set; }

        public ILifeSpanHandler? LifeSpanHandler { get; set; }

        public IRequestHandler? RequestHandler { get; set; }

#pragma warning disable CS0067 // raised by a page load, which never happens here
        public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;

        public event EventHandler<TitleChangedEventArgs>? TitleChanged;
#pragma warning restore CS0067

        public event EventHandler<LoadErrorEventArgs>? LoadError;

        /// <summary>No page is loaded, so there is no frame.</summary>
        public IFrame? GetMainFrame() => null;

        public void Reload() => LoadError?.Invoke(this, new(new MainFrame(), CefErrorCode.Failed, UnavailableText, Address));

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Reload();
        }

        private sealed class MainFrame : IFrame
        {
            public bool IsMain => true;

            public bool IsValid => false;

            public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank", int startLine = 1)
            {
            }

            public void Dispose()
            {
            }
        }
    }

    public sealed class CefSettings
    {
        public bool CommandLineArgsDisabled { get; set; }

        public string? RootCachePath { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }
}
