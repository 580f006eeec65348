using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// A menu bar as a row of tabs, with its submenus shown as popup lists over the terminal.
/// </summary>
internal sealed class MenuStripPresenter : ControlPresenter
{
	public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
	{
		Rectangle bounds = metrics.ToCells(control.Bounds);
		return new Rectangle(bounds.X, bounds.Y, bounds.Width, 1);
	}

	private sealed class MenuState
	{
		public ToolStripItem? Open;
	}

	private static readonly ConditionalWeakTable<ToolStrip, MenuState> s_states = new();
	private static readonly KeysConverter s_keysConverter = new();

	public override void Paint(Control control, Canvas canvas, PaintContext context)
	{
		ToolStrip menu = (ToolStrip)control;
		CellStyle normal = new(context.Theme.MenuText, context.Theme.MenuBackground);
		canvas.Fill(' ', normal);
		s_states.TryGetValue(menu, out MenuState? state);
		ToolStripItem? open = state?.Open;
		foreach ((ToolStripItem item, int x, int width) in ToolStripLayout.Arrange(menu, canvas.Size.Width))
		{
			CellStyle style = item.Enabled && menu.Enabled
				? (item == open ? new(context.Theme.FocusText, context.Theme.FocusBackground) : normal)
				: normal with { Foreground = context.Theme.DisabledText };
			canvas.Fill(new Rectangle(x, 0, width, 1), ' ', style);
			// The title's mnemonic gets its own colour; on the open tab that is the control background.
			MnemonicText mnemonic = MnemonicText.Parse(item.Text, useMnemonic: true);
			TerminalColor mark = !item.Enabled || !menu.Enabled ? style.Foreground :
				item == open ? context.Theme.ControlBackground : context.Theme.MenuMnemonicText;
			mnemonic.Draw(canvas, x + 1, 0, width - 2, style, mark);
		}
	}

	public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
	{
		ToolStrip menu = (ToolStrip)control;
		foreach ((ToolStripItem item, int x, int width) in ToolStripLayout.Arrange(menu, size.Width))
		{
			if (cell.X >= x && cell.X < x + width && item.Enabled)
			{
				Open(menu, item);
				break;
			}
		}
	}

	/// <summary>
	/// F10 or an Alt+mnemonic opens the menu without waiting for a focus.
	/// </summary>
	public override bool HandleFormKey(Control control, Keys keyData, char character)
	{
		ToolStrip menu = (ToolStrip)control;
		if (!menu.Enabled)
			return false;
		if (keyData == Keys.F10)
		{
			ToolStripItem? first = GetTopLevelItems(menu).FirstOrDefault();
			if (first is not null)
			{
				Open(menu, first);
				return true;
			}
		}
		if ((keyData & ~Keys.KeyCode) == Keys.Alt && character != '\0')
		{
			ToolStripItem? item = GetTopLevelItems(menu)
				.FirstOrDefault(i => Control.IsMnemonic(character, i.Text));
			if (item is not null)
			{
				Open(menu, item);
				return true;
			}
		}
		// A menu item's shortcut key runs that item
		if (ToolStripManager.IsValidShortcut(keyData) && FindShortcut(menu.Items, keyData) is { } shortcut)
		{
			shortcut.PerformClick();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Shows a top-level item: its submenu below it, or its own click. Shared with <see cref="ToolStripPresenter"/>
	/// when Enter or Space activates a strip drop-down button.
	/// </summary>
	internal static void Open(ToolStrip menu, ToolStripItem item)
	{
		TerminalSession? session = TerminalSession.Current;
		if (session is null)
			return;
		session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
		if (item is not ToolStripDropDownItem topLevel)
		{
			item.PerformClick();
			return;
		}
		Rectangle? anchor = null;
		if (session.GetScreenBounds(menu) is Rectangle bounds)
		{
			if (menu is MenuStrip) // a menu bar's tabs are laid out by ToolStripLayout, other strips' by ToolStripPresenter
			{
				foreach ((ToolStripItem tab, int x, int width) in ToolStripLayout.Arrange(menu, bounds.Width))
				{
					if (tab == item)
						anchor = new Rectangle(bounds.X + x, bounds.Y, width, 1);
				}
			}
			else
				anchor = ToolStripPresenter.ItemBounds(menu, item, bounds);
		}
		if (anchor is null || !OpenDropDown(session, menu, topLevel, topLevel, anchor.Value, PopupPlacement.Below, 0))
			item.PerformClick(); // headless or nowhere to go: still fire the Click
	}

	/// <summary>
	/// Shows <paramref name="owner"/>'s drop-down as a popup list: the top-level tab below its anchor, a cascaded
	/// submenu beside the item that opened it.
	/// </summary>
	private static bool OpenDropDown(TerminalSession session, ToolStrip menu, ToolStripDropDownItem topLevel,
		ToolStripDropDownItem owner, Rectangle anchor, PopupPlacement placement, int level)
	{
		ControlAccess.OnDropDownShow(owner, EventArgs.Empty);
		ToolStripItem[] dropped = owner.DropDownItems.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
		if (dropped.Length == 0)
			return false;
		PopupList list = new(Array.ConvertAll(dropped, ToPopupItem), anchor, placement: placement,
			useMnemonics: true, checkColumn: Array.Exists(dropped, item =>
				item is ToolStripMenuItem { Checked: true } or ToolStripMenuItem { CheckOnClick: true }));
		if (level == 0)
			s_states.GetOrCreateValue(menu).Open = topLevel;
		session.OpenPopup(new MenuPopup(menu, topLevel, owner, list, level));
		ControlAccess.OnDropDownOpened(owner, EventArgs.Empty);
		return true;
	}

	internal static PopupItem ToPopupItem(ToolStripItem item)
	{
		if (item is ToolStripSeparator)
			return PopupItem.Separator;
		string shortcut = string.Empty;
		bool check = false;
		if (item is ToolStripMenuItem menuItem)
		{
			check = menuItem.Checked;
			if (menuItem.ShowShortcutKeys && menuItem.ShortcutKeys != Keys.None)
				shortcut = menuItem.ShortcutKeyDisplayString ?? s_keysConverter.ConvertToString(menuItem.ShortcutKeys) ?? string.Empty;
		}
		return new PopupItem(item.Text ?? string.Empty, shortcut, item.Enabled, check,
			item is ToolStripDropDownItem { HasDropDownItems: true }, item);
	}

	private static IEnumerable<ToolStripItem> GetTopLevelItems(ToolStrip menu) =>
		menu.Items.Cast<ToolStripItem>().Where(item => item.Available && item.Enabled);

	private static ToolStripMenuItem? FindShortcut(ToolStripItemCollection items, Keys shortcut)
	{
		foreach (ToolStripItem item in items)
		{
			if (!item.Enabled || !item.Available)
				continue;
			if (item is ToolStripMenuItem menuItem && menuItem.ShortcutKeys == shortcut)
				return menuItem;
			if (item is ToolStripDropDownItem drop && FindShortcut(drop.DropDownItems, shortcut) is { } nested)
				return nested;
		}
		return null;
	}

	/// <summary>
	/// A submenu over the terminal: a popup list of its owner's items, opening a child list beside an item that has
	/// one of its own.
	/// </summary>
	private sealed class MenuPopup : Popup
	{
		private readonly ToolStrip _menu;
		private readonly ToolStripDropDownItem _topLevel;
		private readonly ToolStripDropDownItem _owner;
		private readonly int _level;

		public MenuPopup(ToolStrip menu, ToolStripDropDownItem topLevel, ToolStripDropDownItem owner,
			PopupList list, int level) : base(list)
		{
			_menu = menu;
			_topLevel = topLevel;
			_owner = owner;
			_level = level;
		}

		public override void Accept(TerminalSession session, int index)
		{
			if (List.Items[index].Tag is not ToolStripItem item)
				return;
			if (item is ToolStripDropDownItem { HasDropDownItems: true } drop)
			{
				OpenDropDown(session, _menu, _topLevel, drop, List.GetRowBounds(index), PopupPlacement.Right,
					_level + 1);
				return;
			}
			session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
			item.PerformClick();
		}

		public override bool HandleKey(TerminalSession session, Keys keyData, char character)
		{
			switch (keyData)
			{
				case Keys.Left:
					if (_level > 0)
						session.ClosePopup(this, ToolStripDropDownCloseReason.AppFocusChange); // this menu goes away, its parent list is still open
					else
						OpenNeighbor(-1); // the neighbouring top-level tab
					return true;
				case Keys.Right: // a highlighted submenu opens, otherwise the next tab
					if (List.Selected >= 0 && List.Items[List.Selected].HasSubmenu)
						Accept(session, List.Selected);
					else
						OpenNeighbor(1);
					return true;
				case Keys.F10:
					session.CloseAllPopups(ToolStripDropDownCloseReason.AppFocusChange);
					return true;
			}
			if (character != '\0' && !char.IsControl(character) && List.Select(List.FindMnemonic(character)))
			{   // An item's mnemonic selects and accepts it
				Accept(session, List.Selected);
				return true;
			}
			return false;
		}

		public override void OnClosed()
		{
			ControlAccess.OnDropDownClosed(_owner, EventArgs.Empty);
			if (_level == 0 && s_states.TryGetValue(_menu, out MenuState? state) && state.Open == _topLevel)
				state.Open = null;
		}

		/// <summary>
		/// Opens the neighbouring top-level tab, wrapping around, for Left and Right on the main menu.
		/// </summary>
		private void OpenNeighbor(int direction)
		{
			ToolStripItem[] items = GetTopLevelItems(_menu).ToArray();
			int index = Array.IndexOf(items, _topLevel);
			if (index >= 0 && items.Length > 1)
				Open(_menu, items[(index + direction + items.Length) % items.Length]);
		}
	}
}
