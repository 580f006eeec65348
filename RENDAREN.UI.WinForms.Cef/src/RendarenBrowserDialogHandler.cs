using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.UI.WinForms.Cef;

/// <summary>
/// Replaces CEF's native alert, confirm, prompt and leave-page frames with the application's own
/// dialogs, owned by the host's form.
/// </summary>
internal sealed class RendarenBrowserDialogHandler : JsDialogHandler
{
    private readonly Control host;
    private readonly Func<ThemePalette> palette;

    public RendarenBrowserDialogHandler(Control host, Func<ThemePalette> palette)
    {
        this.host = host;
        this.palette = palette;
    }

    protected override bool OnJSDialog(
        IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl,
        CefJsDialogType dialogType, string? messageText, string? defaultPromptText,
        IJsDialogCallback callback, ref bool suppressMessage)
    {
        // The owner is the host's own form. The page's host name is the title, so the reader
        // knows which page the dialog speaks for.
        var title = Uri.TryCreate(originUrl, UriKind.Absolute, out var uri) && uri.Host.Length > 0
            ? uri.Host
            : host.FindForm()?.Text ?? "";

        // Answered exactly once, and always on the host's own thread.
        if (!RendarenBrowser.OnUiThread(host, () => Answer(dialogType, title, messageText, defaultPromptText, callback)))
        {
            callback.Continue(false);
            callback.Dispose();
        }
        return true;
    }

    private void Answer(CefJsDialogType type, string title, string? message, string? value, IJsDialogCallback callback)
    {
        using (callback)
        {
            var owner = host.FindForm();
            switch (type)
            {
                case CefJsDialogType.Alert:
                    RendarenMessageBox.Show(owner, message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    callback.Continue(true);
                    break;
                case CefJsDialogType.Confirm:
                    callback.Continue(
                        RendarenMessageBox.Show(owner, message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        == DialogResult.OK);
                    break;
                default:
                    using (var prompt = new RendarenTextInputDialog(
                        title, message, value, BrowserStrings.Prompt_Ok, BrowserStrings.Prompt_Cancel))
                    {
                        prompt.UseTheme(palette());
                        var done = prompt.ShowDialog(owner) == DialogResult.OK;
                        callback.Continue(done, done ? prompt.Value : "");
                    }
                    break;
            }
        }
    }

    protected override bool OnBeforeUnloadDialog(
        IWebBrowser chromiumWebBrowser, IBrowser browser, string? messageText,
        bool isReload, IJsDialogCallback callback)
    {
        // When the host has already gone away there is nobody to ask, so the page may leave.
        if (!RendarenBrowser.OnUiThread(host, () =>
        {
            using (callback)
            {
                callback.Continue(
                    RendarenMessageBox.Show(host.FindForm(), isReload ? BrowserStrings.Reload_Question : BrowserStrings.Leave_Question,
                        host.FindForm()?.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                    == DialogResult.Yes);
            }
        }))
        {
            callback.Continue(true);
            callback.Dispose();
        }
        return true;
    }
}
