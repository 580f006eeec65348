/*
 * Tests the CefSharp handlers that RendarenBrowser.Attach installs, using fake callbacks and menu
 * models instead of a loaded page. The menu handler's Arrange removes some commands and tidies
 * separators, and a menu with nothing left is cancelled. JavaScript dialogs are answered through
 * the application's own dialogs when a host window exists, and at once when it does not. Popups
 * are passed to the host's callback. Tests that show windows run through Ui.Run, and Ui.OnForm
 * answers the dialogs.
 */
using CefSharp;
using CefSharp.WinForms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.WinForms.Cef;
using Xunit;
using Entry = RENDAREN.UI.WinForms.Cef.RendarenBrowserMenuHandler.Entry;

namespace RENDAREN.SDK.Tests;

public sealed class BrowserTests
{
    /// <summary>
    /// Records how a JavaScript dialog was answered; Disposed being set shows that the handler is
    /// done with the callback, and the tests wait on it.
    /// </summary>
    sealed class DialogAnswer : IJsDialogCallback
    {
        public bool? Success;
        public string? Input;
        public bool Disposed;
        public void Continue(bool success, string userInput = "") => (Success, Input) = (success, userInput);
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// Records only whether the context menu was cancelled and whether the callback was released.
    /// </summary>
    sealed class MenuAnswer : IRunContextMenuCallback
    {
        public bool Cancelled, Disposed;
        public void Continue(CefMenuCommand commandId, CefEventFlags eventFlags) { }
        public void Cancel() => Cancelled = true;
        public void Dispose() => Disposed = true;
    }

    /// <summary>
    /// One fake acting as both the menu model and the click parameters. Each item's label is its
    /// command's enum name, every item is enabled and unchecked, and the click point is fixed at
    /// (10, 10).
    /// </summary>
    sealed class Menu((CefMenuCommand Command, MenuItemType Type, bool Visible)[] items) : IMenuModel, IContextMenuParams
    {
        public int Count => items.Length;
        public MenuItemType GetTypeAt(int index) => items[index].Type;
        public bool IsVisibleAt(int index) => items[index].Visible;
        public CefMenuCommand GetCommandIdAt(int index) => items[index].Command;
        public string GetLabelAt(int index) => items[index].Command.ToString();
        public bool IsEnabledAt(int index) => true;
        public bool IsCheckedAt(int index) => false;
        public int XCoord => 10;
        public int YCoord => 10;
    }

    /// <summary>
    /// An entry whose third argument is true, as used for separators in these tests.
    /// </summary>
    static Entry Separator => new(CefMenuCommand.NoCommand, "", true);

    [Fact]
    public void PageMenuDropsPrintViewSourceAndStraySeparators()
    {
        var back = new Entry(CefMenuCommand.Back, "Back", false);
        var copy = new Entry(CefMenuCommand.Copy, "Copy", false);

        // Input: separator, Back, separator, Print, separator, View source, Copy, separator,
        // separator.
        var arranged = RendarenBrowserMenuHandler.Arrange(
        [
            Separator, back, Separator, new(CefMenuCommand.Print, "Print", false), Separator,
            new(CefMenuCommand.ViewSource, "View source", false), copy, Separator, Separator,
        ]);

        // Print and View source are gone, the leading and trailing separators are dropped, and the
        // middle run collapses to one separator, leaving Back, separator, Copy.
        Assert.Equal([back, Separator, copy], arranged);
    }

    [Fact]
    public void PageMenuWithNothingLeftIsCancelled()
    {
        using var browser = new ChromiumWebBrowser("https://pages.example/");
        RendarenBrowser.Attach(browser, () => ThemePalette.Light);
        // A visible Print, a separator, an invisible Copy and a Back submenu: after filtering,
        // nothing is left to show.
        var menu = new Menu(
        [
            (CefMenuCommand.Print, MenuItemType.Command, true),
            (CefMenuCommand.NoCommand, MenuItemType.Separator, true),
            (CefMenuCommand.Copy, MenuItemType.Command, false),
            (CefMenuCommand.Back, MenuItemType.SubMenu, true),
        ]);
        var answer = new MenuAnswer();

        // Returning true means the handler took the menu over; it must then cancel and release the
        // callback itself.
        Assert.True(browser.MenuHandler!.RunContextMenu(browser, null!, null!, menu, menu, answer));
        Assert.True(answer.Cancelled && answer.Disposed);
    }

    [Fact]
    public void PageDialogsAreAnsweredThroughTheApplicationsDialogs() => Ui.Run(() =>
    {
        using var host = new Form { Text = "Host" };
        var browser = new ChromiumWebBrowser("https://pages.example/") { Dock = DockStyle.Fill };
        host.Controls.Add(browser);
        RendarenBrowser.Attach(browser, () => ThemePalette.Light);
        host.Show();
        var suppress = false;

        string? title = null;
        var confirm = new DialogAnswer();
        // The answer is registered before the dialog is triggered, so the polling timer is already
        // running when the dialog appears.
        Ui.OnForm<RendarenDialog>(dialog => { title = dialog.Text; Ui.Click(dialog, DialogResult.Cancel); });
        // The handler returns true, taking over the dialog; the answer comes later through the
        // callback, so the test pumps until it is released.
        Assert.True(browser.JsDialogHandler!.OnJSDialog(browser, null!, "https://pages.example/form", CefJsDialogType.Confirm, "Send?", null, confirm, ref suppress));
        Ui.PumpUntil(() => confirm.Disposed);
        // The confirm dialog's title is the host part of the page URL.
        Assert.Equal("pages.example", title);
        Assert.False(confirm.Success);

        var alert = new DialogAnswer();
        Ui.OnForm<RendarenDialog>(dialog => Ui.Click(dialog, DialogResult.OK));
        // An alert from an empty URL, answered OK, reports success.
        browser.JsDialogHandler.OnJSDialog(browser, null!, "", CefJsDialogType.Alert, "Saved.", null, alert, ref suppress);
        Ui.PumpUntil(() => alert.Disposed);
        Assert.True(alert.Success);

        var prompt = new DialogAnswer();
        string? offered = null;
        // Records the prompt's pre-filled text and then types a new answer.
        Ui.OnForm<RendarenTextInputDialog>(dialog =>
        {
            var box = Ui.Descendants(dialog).OfType<TextBox>().Single();
            offered = box.Text;
            box.Text = "Ada";
            Ui.Click(dialog, DialogResult.OK);
        });
        // "Bob" is the page's default text; the reply must carry the typed "Ada", not the default.
        browser.JsDialogHandler.OnJSDialog(browser, null!, "https://pages.example/", CefJsDialogType.Prompt, "Name?", "Bob", prompt, ref suppress);
        Ui.PumpUntil(() => prompt.Disposed);
        Assert.Equal("Bob", offered);
        Assert.True(prompt.Success);
        Assert.Equal("Ada", prompt.Input);

        var leave = new DialogAnswer();
        Ui.OnForm<RendarenDialog>(dialog => Ui.Click(dialog, DialogResult.No));
        // Answering No to the leave-page dialog reports false, so the page is kept.
        browser.JsDialogHandler.OnBeforeUnloadDialog(browser, null!, "", false, leave);
        Ui.PumpUntil(() => leave.Disposed);
        Assert.False(leave.Success);
    });

    [Fact]
    public void PageDialogsOfAHostThatIsGoneAreAnsweredAtOnce()
    {
        // This browser is never put on a form, so its dialogs have no window to appear in.
        using var browser = new ChromiumWebBrowser("https://pages.example/");
        RendarenBrowser.Attach(browser, () => ThemePalette.Light);
        var suppress = false;
        var confirm = new DialogAnswer();
        var leave = new DialogAnswer();

        browser.JsDialogHandler!.OnJSDialog(browser, null!, "https://pages.example/", CefJsDialogType.Confirm, "Send?", null, confirm, ref suppress);
        // The second call asks about leaving on a reload.
        browser.JsDialogHandler.OnBeforeUnloadDialog(browser, null!, "", true, leave);

        // With no host, both are answered and released before the calls return: the confirm is
        // declined and leaving is allowed.
        Assert.True(confirm is { Success: false, Disposed: true });
        Assert.True(leave is { Success: true, Disposed: true });
    }

    [Fact]
    public void PopupsGoToTheHost() => Ui.Run(() =>
    {
        using var host = new Form();
        var browser = new ChromiumWebBrowser("https://pages.example/");
        host.Controls.Add(browser);
        string? opened = null;
        // The third argument receives popup URLs.
        RendarenBrowser.Attach(browser, () => ThemePalette.Light, url => opened = url);
        host.Show();
        var noScript = false;

        // Returning true with no created browser means no popup window is made; the URL goes to
        // the host's callback.
        Assert.True(browser.LifeSpanHandler!.OnBeforePopup(browser, null!, null!, "https://pages.example/help", "", WindowOpenDisposition.NewPopup,
            true, null!, null!, null!, ref noScript, out var created));
        // The callback can run after OnBeforePopup returns, so the test pumps until it has.
        Ui.PumpUntil(() => opened is not null);
        Assert.Null(created);
        Assert.Equal("https://pages.example/help", opened);
    });
}
