using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Draws a ToolStrip as a line of bracketed buttons. Left and Right move the selection, Enter/Space activates
/// (a split button's drop-down half on Down), and Enter puts the focus in a hosted control.
/// </summary>
internal sealed class ToolStripPresenter : ControlPresenter
{
	public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
	{
		Rectangle bounds = metrics.ToCells(control.Bounds);
		return new Rectangle(bounds.X, bounds.Y, bounds.Width, 1);
	}

	private sealed class StripState
	{
		public int Selected;
	}

	private readonly ConditionalWeakTable<ToolStrip, StripState> _states = new();

	private static string Caption(ToolStripItem item)
	{
		if (!string.IsNullOrEmpty(item.Text))
			return item.Text;
		if (!string.IsNullOrEmpty(item.ToolTipText))
			return item.ToolTipText;
		if (!string.IsNullOrEmpty(item.AccessibleName))
			return item.AccessibleName;
		return string.IsNullOrEmpty(item.Name) ? "?" : item.Name;
	}

	/// <summary>
	/// The visible items with their cell columns: " [caption] " per button (a little width for a hosted control),
	/// one cell for a separator, so that mouse clicks and painting agree.
	/// </summary>
	private static List<(ToolStripItem Item, int X, int Width)> Items(ToolStrip strip)
	{
		List<(ToolStripItem, int, int)> items = [];
		int x = 0;
		foreach (ToolStripItem item in strip.Items)
		{
			if (!item.Available)
				continue;
			int width = item is ToolStripSeparator ? 2 :
				item is ToolStripControlHost ? 16 : MnemonicText.Parse(Caption(item), true).Text.Length + 4;
			items.Add((item, x, width));
			x += width;
		}
		return items;
	}

	public override void Paint(Control control, Canvas canvas, PaintContext context)
	{
		ToolStrip strip = (ToolStrip)control;
		CellStyle normal = new(context.Theme.MenuText, context.Theme.MenuBackground);
		canvas.Fill(' ', normal);
		List<(ToolStripItem Item, int X, int Width)> items = Items(strip);
		int selected = _states.GetOrCreateValue(strip).Selected;
		for (int i = 0; i < items.Count; i++)
		{
			(ToolStripItem item, int x, int width) = items[i];
			CellStyle style = item.Enabled ? normal : normal with { Foreground = context.Theme.DisabledText };
			if (context.IsFocused(strip) && selected == i)
				style = style with { Attributes = style.Attributes | TextAttributes.Inverse };
			if (item is ToolStripSeparator)
			{
				canvas.Set(x, 0, '│', style);
				continue;
			}
			if (item is ToolStripLabel)
			{
				canvas.DrawText(x + 1, 0, Caption(item), style);
				continue;
			}
			bool check = item is ToolStripButton { Checked: true };
			ToolStripControlHost? host = item as ToolStripControlHost;
			MnemonicText mnemonic = MnemonicText.Parse(host is not null ? host.Control.Text : Caption(item), host is null);
			canvas.Set(x, 0, '[', style);
			canvas.Set(x + width - 2, 0, ']', style);
			if (check)
				canvas.Set(x + 1, 0, context.Glyphs.CheckMark, style);
			mnemonic.Draw(canvas, x + (check ? 2 : 1), 0, width - (check ? 4 : 3), style,
				item.Enabled ? context.Theme.MenuMnemonicText : style.Foreground);
			if (item is ToolStripDropDownItem { HasDropDownItems: true })
				canvas.Set(x + width - 3, 0, context.Glyphs.DropDownArrow, style);
		}
	}

	/// <summary>
	/// A strip item's bounds on screen, from the same item layout this presenter paints, so that a popup can be
	/// anchored to a button.
	/// </summary>
	internal static Rectangle? ItemBounds(ToolStrip strip, ToolStripItem item, Rectangle bounds)
	{
		(ToolStripItem found, int x, int width) = Items(strip).FirstOrDefault(i => i.Item == item);
		return found is null ? null : new Rectangle(bounds.X + x, bounds.Y, width, 1);
	}

	private static void Activate(ToolStrip strip, ToolStripItem item, bool dropdown = false)
	{
		if (!item.Enabled || !item.Available || item is ToolStripSeparator or ToolStripLabel)
			return;
		if (item is ToolStripControlHost host) // Enter puts the focus in the hosted control
		{
			host.Control.Focus();
			return;
		}
		if (item is ToolStripSplitButton split && !dropdown)
		{
			split.PerformButtonClick(); // Enter/Space on a split button is its button part, Down its menu half
			return;
		}
		if (item is ToolStripDropDownItem { HasDropDownItems: true })
			MenuStripPresenter.Open(strip, item); // Enter pops its menu
		else
			item.PerformClick();
	}

	public override bool WantsKey(Control control, Keys keyData) =>
		(keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Enter or Keys.Space or Keys.Down;

	public override void HandleKey(Control control, Keys keyData)
	{
		ToolStrip strip = (ToolStrip)control;
		List<(ToolStripItem Item, int X, int Width)> items = Items(strip);
		if (items.Count == 0)
			return;
		StripState state = _states.GetOrCreateValue(strip);
		state.Selected = Math.Clamp(state.Selected, 0, items.Count - 1);
		switch (keyData)
		{
			case Keys.Left or Keys.Right:
				// Skip separators and labels, like a menu
				int direction = keyData == Keys.Right ? 1 : -1;
				for (int step = 1; step <= items.Count; step++)
				{
					int index = (state.Selected + direction * step + items.Count) % items.Count;
					if (items[index].Item is not (ToolStripSeparator or ToolStripLabel) && items[index].Item.Enabled)
					{
						state.Selected = index;
						break;
					}
				}
				break;
			case Keys.Enter or Keys.Space or Keys.Down:
				Activate(strip, items[state.Selected].Item, keyData == Keys.Down);
				break;
		}
	}

	public override bool HandleFormKey(Control control, Keys keyData, char character)
	{
		if ((keyData & ~Keys.KeyCode) != Keys.Alt || character == '\0')
			return false;
		ToolStrip strip = (ToolStrip)control;
		ToolStripItem? item = strip.Items.Cast<ToolStripItem>().FirstOrDefault(
			i => i.Enabled && i.Available && Control.IsMnemonic(character, i.Text));
		if (item is null)
			return false;
		Activate(strip, item);
		return true;
	}

	public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
	{
		ToolStrip strip = (ToolStrip)control;
		List<(ToolStripItem Item, int X, int Width)> items = Items(strip);
		int index = items.FindIndex(i => cell.X >= i.X && cell.X < i.X + i.Width);
		if (index < 0)
			return;
		_states.GetOrCreateValue(strip).Selected = index;
		Activate(strip, items[index].Item, cell.X >= items[index].X + items[index].Width - 3);
	}
}
