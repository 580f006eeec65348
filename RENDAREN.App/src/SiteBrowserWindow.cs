using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Callback;
using CefSharp.Handler;
using CefSharp.Structs;
using CefSharp.WinForms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.WinForms.Cef;

namespace RENDAREN.App;

// The website in a browser window, wearing the application's look: no address bar and no
// navigation buttons, anything that would leave the site opens in the default browser
// instead, and the site's stylesheets are appended to so its content takes the theme's colours.
internal class SiteBrowserWindow : RendarenDialog
{
    internal const string SiteHost = "www.site.example";

    private protected readonly ChromiumWebBrowser browser;
    private readonly Label status;
    private readonly RendarenButton reload;
    private readonly FlowLayoutPanel footerActions;

    private protected bool dark => ThemeContext.Current.IsDark;

    internal SiteBrowserWindow(string url, bool dark, bool followPageTitle = true)
    {
        var theme = SuitePalette.For(dark);
        UseTheme(theme);
        Name = nameof(SiteBrowserWindow);
        Text = "RENDAREN";
        // The window is positioned in OnLoad, so no start position is needed.
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(980, 880);
        MinimumSize = new Size(640, 520);
        // Not listed in the taskbar on its own.
        ShowInTaskbar = false;
        Font = new Font("Segoe UI", 10f);
        BackColor = theme.Canvas;
        using (var icon = typeof(SiteBrowserWindow).Assembly.GetManifestResourceStream("RENDAREN.App.rendaren.ico"))
        {
            if (icon is not null)
            {
                Icon = new Icon(icon);
            }
        }

        var body = new Panel { Dock = DockStyle.Fill };
        LegalBrowserHost.Initialize();
        browser = new ChromiumWebBrowser(url)
        {
            Name = "siteBrowser",
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            RequestHandler = new SiteRequestHandler(this, () => Encoding.UTF8.GetBytes(SiteCss(ThemeContext.Current))),
        };
        RendarenBrowser.Attach(browser, () => ThemeContext.Current, OpenPopup);
        // The page is re-themed whenever the palette changes.
        PaletteChanged += (_, _) => ApplyTheme();
        // Every document the site serves — first load and every navigation — is rewritten
        // to the current theme's colours; only the site itself gets the treatment.
        browser.FrameLoadEnd += (_, args) =>
        {
            if (args.Frame.IsMain && OnSite(args.Url))
            {
                RendarenBrowserOnUi(ApplyTheme);
            }
        };
        if (followPageTitle)
        {
            browser.TitleChanged += (_, e) => RendarenBrowserOnUi(() => Text = string.IsNullOrWhiteSpace(e.Title) ? "RENDAREN" : e.Title);
        }
        body.Controls.Add(browser);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(16, 10, 16, 10) };
        status = new Label { Name = "siteStatus", Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(0, 0, 12, 0) };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, FlowDirection = FlowDirection.LeftToRight, Margin = Padding.Empty };
        footerActions = actions;
        reload = new RendarenButton { Name = "siteReload", Text = Strings.Browser_Reload, AutoSize = true, MinimumSize = new Size(104, 34), Visible = false, Margin = new Padding(0, 0, 12, 0) };
        reload.Click += (_, _) =>
        {
            reload.Visible = false;
            SetStatus("");
            browser.Reload();
        };
        var close = new RendarenButton { Name = "siteClose", Text = Strings.Window_Close, AutoSize = true, MinimumSize = new Size(104, 34), Margin = Padding.Empty };
        close.Click += (_, _) => Close();
        actions.Controls.Add(reload);
        actions.Controls.Add(close);
        footer.Controls.Add(status);
        footer.Controls.Add(actions);
        body.Controls.Add(footer);
        Controls.Add(body);

        browser.LoadError += (_, e) =>
        {
            if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted)
            {
                return;
            }

            RendarenBrowserOnUi(() =>
            {
                SetStatus(string.Format(CultureInfo.CurrentCulture, Strings.Browser_LoadFailed, e.ErrorText));
                reload.Visible = true;
            });
        };

        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        CancelButton = close;
        UseTheme(theme);
    }

    internal static bool OnSite(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host.Equals(SiteHost, StringComparison.OrdinalIgnoreCase);

    private protected void SetStatus(string text) => status.Text = text;

    private protected void AddFooterAction(Control action)
    {
        footerActions.Controls.Add(action);
        footerActions.Controls.SetChildIndex(action, 0);
    }

    // Work from a browser callback (another thread) is posted back to the form's thread;
    // a window that is already gone is ignored.
    private protected void RendarenBrowserOnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // The window closed between the check and the post.
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Centred on the owner if it is visible, else on the screen the pointer is on,
        // and kept within that screen's working area.
        var area = Owner is { Visible: true } parent ? parent.Bounds : Screen.FromPoint(Cursor.Position).WorkingArea;
        var working = Screen.FromRectangle(area).WorkingArea;
        Location = new Point(
            Math.Clamp(area.Left + (area.Width - Width) / 2, working.Left, Math.Max(working.Left, working.Right - Width)),
            Math.Clamp(area.Top + (area.Height - Height) / 2, working.Top, Math.Max(working.Top, working.Bottom - Height)));
    }

    // Popups off the site open in the default browser; popups on the site open in
    // another window of this kind.
    private void OpenPopup(string url)
    {
        if (!OnSite(url))
        {
            RendarenBrowser.OpenExternally(url);
            return;
        }

        new SiteBrowserWindow(url, dark) { Owner = Owner ?? this }.Show();
    }

    // CSS appended after the site's own stylesheets so the page takes the theme's colours.
    internal static string SiteCss(ThemePalette theme)
    {
        static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        static string Rgba(Color c, double alpha) => $"rgba({c.R},{c.G},{c.B},{alpha.ToString(CultureInfo.InvariantCulture)})";

        var pageBg = PaletteControls.InputBackground(theme, false, enabled: true);
        return "\n/* RENDAREN theme */\n"
            + $":root{{color-scheme:{(theme.IsDark ? "dark" : "light")};--bg:{Hex(theme.Canvas)};--bg-deep:{Hex(pageBg)};--bg-alt:{Hex(theme.Surface)};"
            + $"--panel:{Hex(theme.Surface)};--panel-raised:{Hex(theme.Raised)};--line:{Hex(theme.Border)};--line-strong:{Hex(theme.Border)};"
            + $"--text:{Hex(theme.Text)};--muted:{Hex(theme.Muted)};--faint:{Hex(theme.Muted)};--accent:{Hex(theme.Accent)};--accent-strong:{Hex(theme.Accent)};"
            + $"--ok:{Hex(theme.Success)};--warn:{Hex(theme.Warning)}}}"
            + $".site-header{{background:{Rgba(theme.Canvas, 0.92)}}}"
            + $".field input,.field select,.field textarea{{color:{Hex(PaletteControls.InputText(theme, false))}}}"
            + $".button-primary,.button-primary:hover{{color:{Hex(RendarenButton.ContrastText(theme.Accent))}}}"
            + $".field-error{{color:{Hex(theme.Danger)}}}"
            + $".success{{background:{Hex(theme.Surface)};border-color:{Hex(theme.Success)};color:{Hex(theme.Text)}}}"
            + $".failure{{background:{Hex(theme.Surface)};border-color:{Hex(theme.Danger)};color:{Hex(theme.Text)}}}"
            + $"::selection{{background:{Hex(theme.Selection)};color:{Hex(theme.Text)}}}"
            + $"html{{scrollbar-color:{Hex(theme.Muted)} {Hex(theme.Canvas)}}}\n";
    }

    private void ApplyTheme()
    {
        if (OnSite(browser.Address))
        {
            BrowserTheme.Apply(browser, ThemeContext.Current, SiteCss(ThemeContext.Current));
        }
    }

    // Site pages navigate among themselves; anything pointing elsewhere leaves for the
    // default browser instead of replacing the page.
    private sealed class SiteRequestHandler(SiteBrowserWindow owner, Func<byte[]> style) : RequestHandler
    {
        protected override bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            if (!frame.IsMain || request.Url == "about:blank" || OnSite(request.Url))
            {
                return false;
            }

            // Only a user's click opens the default browser; a navigation off the site
            // started by the page's scripts is just cancelled.
            if (userGesture)
            {
                owner.RendarenBrowserOnUi(() => RendarenBrowser.OpenExternally(request.Url));
            }

            return true;
        }

        protected override IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            if (isNavigation || !OnSite(request.Url) || !new Uri(request.Url).AbsolutePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // The site's stylesheet, with the theme's stylesheet appended after it.
            return new StyleHandler(style());
        }
    }

    private sealed class StyleHandler(byte[] style) : ResourceRequestHandler
    {
        protected override IResponseFilter? GetResourceResponseFilter(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) =>
            response.StatusCode == 200 ? new AppendFilter(style) : null;
    }

    // Passes the response through unchanged and appends a tail once the response is over.
    // Copies as much input as fits in the output; CEF offers the rest again on the next
    // call, and the tail follows when the input is over.
    private sealed class AppendFilter(byte[] tail) : IResponseFilter
    {
        private int written;

        public bool InitFilter() => true;

        public FilterStatus Filter(Stream? dataIn, out long dataInRead, Stream dataOut, out long dataOutWritten)
        {
            if (dataIn is not null)
            {
                var chunk = new byte[(int)Math.Min(dataIn.Length, dataOut.Length)];
                var read = dataIn.Read(chunk, 0, chunk.Length);
                dataOut.Write(chunk, 0, read);
                dataInRead = read;
                dataOutWritten = read;
                return FilterStatus.NeedMoreData;
            }

            dataInRead = 0;
            var remaining = tail.Length - written;
            if (remaining == 0)
            {
                dataOutWritten = 0;
                return FilterStatus.Done;
            }

            var append = (int)Math.Min(remaining, dataOut.Length);
            dataOut.Write(tail, written, append);
            written += append;
            dataOutWritten = append;
            return written >= tail.Length ? FilterStatus.Done : FilterStatus.NeedMoreData;
        }

        public void Dispose()
        {
        }
    }
}
