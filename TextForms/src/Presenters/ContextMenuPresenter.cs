/*
 * Shows a ContextMenuStrip as a terminal popup list anchored to a rectangle, raising the menu's
 * Opening, Opened, Closing and Closed events through ControlAccess. State kept per menu records
 * the source control, the open root popup and the last close reason. Show builds the root popup,
 * and accepting a row either opens a submenu popup to the right or closes the menu and clicks the
 * item. OnClosed clears the stored popup, so later calls treat the menu as shut.
 */
namespace TextForms.Presenters;

using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;

internal static class ContextMenuPresenter
{
    private sealed class MenuState { public Control? Source; public ContextPopup? Popup; public ToolStripDropDownCloseReason Reason; }
    /// <summary>
    /// The weak table lets state go away with the menu, and GetOrCreateValue gives a blank state on
    /// first use, so Source returns null for a menu never shown.
    /// </summary>
    private static readonly ConditionalWeakTable<ContextMenuStrip, MenuState> States = new();

    internal static Control? Source(ContextMenuStrip menu) => States.GetOrCreateValue(menu).Source;

    internal static void Show(ContextMenuStrip menu, Control source, Rectangle anchor)
    {
        var session = TerminalSession.Current;
        if (session is null || menu.IsDisposed) return;
        // If any popup remains open after this close request, the menu is not opened.
        session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
        if (session.HasPopups) return;
        var state = States.GetOrCreateValue(menu);
        state.Source = source;
        var cancel = new System.ComponentModel.CancelEventArgs();
        // Opening handlers may cancel or dispose the menu, so both are checked before the list is
        // built.
        ControlAccess.OnOpening(menu, cancel);
        if (cancel.Cancel || menu.IsDisposed) return;
        var items = menu.Items.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
        if (items.Length == 0) return;
        // The last argument is true when any visible ToolStripMenuItem is checked or checks on
        // click.
        var list = new PopupList(
            items.Select(MenuStripPresenter.ToPopupItem).ToArray(), anchor,
            -1, PopupPlacement.Below, 0, 0, true,
            items.OfType<ToolStripMenuItem>().Any(item => item.Checked || item.CheckOnClick));
        state.Popup = new ContextPopup(menu, null, list);
        ControlAccess.SetVisibleState(menu, true);
        session.OpenPopup(state.Popup);
        ControlAccess.OnOpened(menu, EventArgs.Empty);
    }

    internal static void Close(ContextMenuStrip menu, ToolStripDropDownCloseReason reason)
    {
        var session = TerminalSession.Current;
        if (session is not null && States.GetOrCreateValue(menu).Popup is { } popup)
            session.ClosePopup(popup, reason);
    }

    private sealed class ContextPopup : Popup
    {
        private readonly ContextMenuStrip Menu;
        private readonly ToolStripDropDownItem? Owner;
        public ContextPopup(ContextMenuStrip menu, ToolStripDropDownItem? owner, PopupList list)
            : base(list) { Menu = menu; Owner = owner; }
        public override bool CanClose(ToolStripDropDownCloseReason reason)
        {
            // Submenu popups, and popups whose menu or source control is gone, close without
            // raising Closing; only the root popup raises it.
            if (Owner is not null || Menu.IsDisposed || Menu.Disposing || States.GetOrCreateValue(Menu).Source?.IsDisposed == true) return true;
            var cancel = new ToolStripDropDownClosingEventArgs(reason);
            ControlAccess.OnClosing(Menu, cancel);
            // The reason is stored even when the close is cancelled, and OnClosed later passes it
            // to the Closed event.
            States.GetOrCreateValue(Menu).Reason = reason;
            return !cancel.Cancel;
        }
        public override void Accept(TerminalSession session, int index)
        {
            if (List.Items[index].Tag is not ToolStripItem item || !item.Enabled) return;
            if (item is ToolStripDropDownItem dropDown && dropDown.HasDropDownItems)
            {
                ControlAccess.OnDropDownShow(dropDown, EventArgs.Empty);
                var subitems = dropDown.DropDownItems.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
                if (subitems.Length == 0) return;
                var bounds = List.GetRowBounds(index);
                var list = new PopupList(
                    subitems.Select(MenuStripPresenter.ToPopupItem).ToArray(),
                    bounds, -1, PopupPlacement.Right, 0, 0, true,
                    subitems.OfType<ToolStripMenuItem>().Any(item => item.Checked || item.CheckOnClick));
                session.OpenPopup(new ContextPopup(Menu, dropDown, list));
                ControlAccess.OnDropDownOpened(dropDown, EventArgs.Empty);
                return;
            }
            // A Closing handler can cancel this close, so the item is clicked only if OnClosed has
            // cleared the root popup.
            Close(Menu, ToolStripDropDownCloseReason.ItemClicked);
            if (States.GetOrCreateValue(Menu).Popup is null) item.PerformClick();
        }
        public override bool HandleKey(TerminalSession session, Keys keyData, char character)
        {
            // Left closes only a submenu, which returns focus to its parent list.
            if (keyData == Keys.Left && Owner is not null)
            {
                session.ClosePopup(this, ToolStripDropDownCloseReason.Keyboard);
                return true;
            }
            if (keyData == Keys.Right && List.Selected >= 0 && List.Items[List.Selected].HasSubmenu)
            {
                Accept(session, List.Selected);
                return true;
            }
            // A printable character selects and accepts the row with that mnemonic; with no match
            // the key is reported unhandled.
            var index = character != '\0' && !char.IsControl(character) ? List.FindMnemonic(character) : -1;
            if (index < 0) return false;
            List.Select(index);
            Accept(session, index);
            return true;
        }
        public override void OnClosed()
        {
            // Closing a submenu only raises DropDownClosed on its owner item; only the root popup
            // resets the shared state and the menu's visibility.
            if (Owner is not null)
            {
                ControlAccess.OnDropDownClosed(Owner, EventArgs.Empty);
                return;
            }
            var state = States.GetOrCreateValue(Menu);
            state.Popup = null;
            ControlAccess.SetVisibleState(Menu, false);
            if (!Menu.IsDisposed) ControlAccess.OnClosed(Menu, new ToolStripDropDownClosedEventArgs(state.Reason));
        }
    }
}
