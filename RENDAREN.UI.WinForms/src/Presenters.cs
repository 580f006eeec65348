/*
 * Two controls live here: an abstract presenter that lays selectable items out in rows on a
 * terminal-style canvas, and a WinForms bar that shows and toggles the managed-settings lock. The
 * presenter keeps per-control state (scroll offset, current index, item rectangles) that Paint
 * rebuilds and that key and click handling then read, while subclasses supply the items, the
 * selection and what selecting does. The bar mirrors ManagementClient status, refreshes on the
 * client's Changed event (marshalled to the UI thread) and every 30 seconds while unlocked. On
 * click, Enter or Space it either locks or opens the unlock dialog.
 */
using System.Runtime.CompilerServices;
using TextForms;
using TextForms.Presenters;
using TextForms.Terminal;
using RENDAREN.Theming;
using RENDAREN.Management;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Draws an adaptive list of selectable UI objects. <see cref="RendarenTerminalItem.Pill"/>
/// marks compact horizontal controls; consecutive rounded pills share a visual row.
/// Arrow keys move through the same visual order that is drawn on screen.
/// </summary>
public abstract class RendarenItemsPresenter<TControl> : ControlPresenter where TControl : Control
{
	/// <summary>
	/// Called again on every paint, key and click, so indexes into it must match the Bounds built
	/// by the last Paint.
	/// </summary>
	protected abstract IReadOnlyList<RendarenTerminalItem> Items(TControl control);

	/// <summary>
	/// Compared against each item's Key with Equals; null matches nothing and leaves the stored
	/// Index unchanged.
	/// </summary>
	protected virtual object? Selection(TControl control) => null;

	protected virtual void Select(TControl control, RendarenTerminalItem item)
	{
	}

	/// <summary>
	/// When false, keys and clicks are declined and no item is ever drawn as current.
	/// </summary>
	protected virtual bool Interactive => true;

	public override bool UseNativeMouseEvents => false;

	/// <summary>
	/// Only unmodified navigation keys are claimed, so Shift, Ctrl or Alt combinations pass
	/// through.
	/// </summary>
	public override bool WantsKey(Control control, Keys keyData)
		=> Interactive && (keyData & Keys.Modifiers) == 0 && (keyData is Keys.Left or Keys.Up or Keys.Right or Keys.Down
			or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown or Keys.Enter or Keys.Space);

	/// <summary>
	/// Top is the first visible layout row, Index the current item, Height the canvas rows at the
	/// last paint, Bounds each item's cell in unscrolled rows, and Selected the selection seen at
	/// the last paint.
	/// </summary>
	private sealed class State
	{
		public int Top;
		public int Index;
		public int Height = 1;
		public readonly List<Rectangle> Bounds = new();
		public object? Selected;
	}

	/// <summary>
	/// Keyed weakly by control, so one presenter can serve many controls without keeping them
	/// alive.
	/// </summary>
	private readonly ConditionalWeakTable<Control, State> states = new();

	private State Get(Control control) => states.GetValue(control, _ => new State());

	public override void Paint(Control control, Canvas canvas, PaintContext context)
	{
		var items = Items((TControl)control);
		var state = Get(control);
		var style = context.StyleOf(control);
		canvas.Fill(' ', style);
		state.Height = Math.Max(1, canvas.Size.Height);
		var width = Math.Max(1, canvas.Size.Width);
		var column = 0;
		var row = 0;
		state.Bounds.Clear();
		var previousPill = false;
		var previousDepth = -1;
		for(var i = 0; i < items.Count; i++)
		{
			var item = items[i];
			// Two columns per depth level, capped to leave at least four columns: width 20 and
			// depth 3 give 6, width 6 and depth 3 give 2.
			var indent = Math.Min(Math.Max(0, width - 4), item.Depth * 2);
			var text = Caption(item);
			// Stays on the current row only for a pill following a pill at the same depth that
			// still fits; with width 20, column 12 and a 10-character pill, 12+10 > 20 wraps.
			if(!item.Pill || !previousPill || item.Depth != previousDepth || column + Math.Min(text.Length, width - indent) > width)
			{
				// The row advances only when something is already on it, so the first item lands
				// on row 0.
				if(column > 0) row++;
				column = indent;
			}
			// A pill takes its caption length clipped to the remaining width; any other item takes
			// the rest of the row.
			var itemWidth = item.Pill ? Math.Min(text.Length, width - column) : width - column;
			state.Bounds.Add(new Rectangle(column, row, Math.Max(1, itemWidth), 1));
			// Non-pills push the column to the full width, forcing the next item onto a new row;
			// pills leave a one-cell gap.
			column = item.Pill ? column + itemWidth + 1 : width;
			previousPill = item.Pill;
			previousDepth = item.Depth;
		}

		var selected = Selection((TControl)control);
		var selectedIndex = items.ToList().FindIndex(item => Equals(item.Key, selected));
		if(selectedIndex >= 0) state.Index = selectedIndex;
		state.Index = Math.Clamp(state.Index, 0, Math.Max(0, items.Count - 1));
		// Scrolls only when the selection changed since the last paint, and only as far as needed:
		// with Height 5, the selected item on row 12 and Top 0, Top becomes 8.
		if(!Equals(state.Selected, selected) && selectedIndex >= 0)
		{
			var top = state.Bounds[selectedIndex].Y;
			state.Top = Math.Clamp(state.Top, Math.Max(0, top - state.Height + 1), top);
		}
		state.Selected = selected;
		// Items are laid out in order, so the last rectangle's bottom is the total row count.
		var contentHeight = state.Bounds.Count == 0 ? 0 : state.Bounds[^1].Bottom;
		// Keeps the view from scrolling past the content, which also bounds the unclamped wheel
		// scrolling.
		state.Top = Math.Clamp(state.Top, 0, Math.Max(0, contentHeight - state.Height));
		for(var i = 0; i < items.Count; i++)
		{
			var rect = state.Bounds[i];
			rect.Y -= state.Top;
			if(rect.Y < 0 || rect.Y >= state.Height) continue;
			// The current item is highlighted only when something is selected or the control has
			// focus.
			var current = Interactive && i == state.Index && (selected is not null || context.IsFocused(control));
			var itemStyle = current ? context.FocusStyleOf(control) : style;
			if(items[i].Pill && !current) itemStyle = itemStyle with { Background = context.Theme.InactiveSelectionBackground };
			if(!current && items[i].Color is { } colour)
				itemStyle = itemStyle with { Foreground = TerminalColor.Rgb(colour.R, colour.G, colour.B) };
			PaintItem((TControl)control, items[i], canvas.Slice(rect), context, itemStyle, current);
		}
		// The scrollbar occupies the last column and draws over item text there.
		if(contentHeight > state.Height && width > 1)
			context.DrawScrollBar(canvas, width - 1, 0, state.Height, state.Top, state.Height, contentHeight, style);
	}

	protected static TextAttributes FontTextStyle(Font font) =>
		(font.Bold ? TextAttributes.Bold : 0) | (font.Italic ? TextAttributes.Italic : 0) | (font.Underline ? TextAttributes.Underline : 0);

	/// <summary>
	/// A pill reads "( caption · detail )"; a plain item reads "caption  detail".
	/// </summary>
	protected static string Caption(RendarenTerminalItem item) => item.Pill
		? "( " + item.Caption + (string.IsNullOrEmpty(item.Detail) ? "" : " · " + item.Detail) + " )"
		: item.Caption + (string.IsNullOrEmpty(item.Detail) ? "" : "  " + item.Detail);

	protected virtual void PaintItem(TControl control, RendarenTerminalItem item, Canvas canvas, PaintContext context,
		CellStyle style, bool selected)
	{
		canvas.Fill(' ', style);
		var text = Caption(item);
		// With width 8, "( Alpha · Beta )" becomes "( Alp" plus "… )", keeping the pill's closing
		// bracket; narrower pills and plain items keep width-1 characters plus "…".
		if(text.Length > canvas.Size.Width && canvas.Size.Width > 0)
			text = (item.Pill && canvas.Size.Width >= 5
				? text[..Math.Max(2, canvas.Size.Width - 3)] + "… )"
				: text[..Math.Max(0, canvas.Size.Width - 1)] + "…");
		canvas.DrawText(0, 0, text, style);
	}

	public override bool PreviewKey(Control control, Keys keyData)
	{
		if(!Interactive || (keyData & Keys.Modifiers) != 0) return false;
		var items = Items((TControl)control);
		var state = Get(control);
		// Paging moves by the visible row count, Enter and Space reselect the current item, and
		// any other key yields a sentinel.
		var index = keyData switch
		{
			Keys.Left or Keys.Up => state.Index - 1,
			Keys.Right or Keys.Down => state.Index + 1,
			Keys.Home => 0,
			Keys.End => items.Count - 1,
			Keys.PageUp => state.Index - state.Height,
			Keys.PageDown => state.Index + state.Height,
			Keys.Enter or Keys.Space => state.Index,
			_ => int.MinValue
		};
		if(index == int.MinValue) return false;
		// With no items the key is still reported as handled but nothing is selected.
		if(items.Count > 0)
		{
			// Clamping makes paging stop at the ends: Index 2, Height 10 and PageUp give -8,
			// clamped to 0.
			state.Index = Math.Clamp(index, 0, items.Count - 1);
			Select((TControl)control, items[state.Index]);
			control.Invalidate();
		}
		return true;
	}

	public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
	{
		if(!Interactive) return;
		var state = Get(control);
		// The clicked cell is shifted by Top to compare with unscrolled rectangles from the last
		// paint; before any paint Bounds is empty and nothing is hit.
		var index = state.Bounds.FindIndex(rect => rect.Contains(new Point(cell.X, cell.Y + state.Top)));
		var items = Items((TControl)control);
		// Also guards against the item list having shrunk since Bounds was built.
		if(index < 0 || index >= items.Count) return;
		state.Index = index;
		Select((TControl)control, items[index]);
		control.Invalidate();
	}

	/// <summary>
	/// Moves three rows per notch, floored at zero; the upper limit is applied at the next Paint.
	/// </summary>
	public override void HandleWheel(Control control, int delta) => Get(control).Top = Math.Max(0, Get(control).Top + (delta > 0 ? -3 : 3));

	public override void Dispose() => states.Clear();
}

/// <summary>
/// The application-wide management lock bar: it states whether the managed settings are
/// locked or unlocked and by whom, and carries a single lock/unlock action. It is visible
/// exactly when managed and follows the application palette.
/// </summary>
public sealed class RendarenManagementBar : Control, IPaletteAware
{
	/// <summary>
	/// Set during OnPaint and used for hover and click hit-testing; empty when no action text is
	/// shown.
	/// </summary>
	private Rectangle actionBounds;
	private bool hot;
	private ThemePalette palette = ThemePalette.Light;
	private ManagementStatus status = ManagementStatus.NotManaged;
	private string actionText = "";
	private int shownMinutes = -1;
	/// <summary>
	/// Enabled only by Refresh while unlocked, so the minutes left are redrawn as time passes.
	/// </summary>
	private readonly System.Windows.Forms.Timer countdown = new() { Interval = 30000 };

	public RendarenManagementBar()
	{
		// Re-evaluates the stored status against the current time rather than querying the client
		// again.
		countdown.Tick += (_, _) => Refresh(status);
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
			| ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
		Dock = DockStyle.Top;
		TabStop = true;
		AccessibleRole = AccessibleRole.StatusBar;
		Visible = ManagementClient.IsManaged;
		Refresh(ManagementClient.IsManaged ? ManagementClient.Status(false) : ManagementStatus.NotManaged);
	}

	/// <summary>
	/// Creates the bar, places it above <paramref name="header"/> and keeps it out
	/// of DPI layout correction.
	/// </summary>
	public static RendarenManagementBar Attach(Control window, Control header)
	{
		var bar = new RendarenManagementBar();
		// Height is scaled for DPI here because the bar is then excluded from DpiLayout.
		bar.Height = bar.LogicalToDeviceUnits(30);
		window.Controls.Add(bar);
		DpiLayout.Exclude(bar);
		// The order of these two calls sets the z-order between bar and header, which WinForms
		// uses to order Top-docked controls.
		bar.SendToBack();
		header.SendToBack();
		return bar;
	}

	public void ApplyPalette(ThemePalette value)
	{
		palette = value;
		Invalidate();
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		// Subscribed only while a handle exists, so LockChanged can always marshal with
		// BeginInvoke.
		ManagementClient.Changed += LockChanged;
	}

	protected override void OnHandleDestroyed(EventArgs e)
	{
		ManagementClient.Changed -= LockChanged;
		base.OnHandleDestroyed(e);
	}

	protected override void Dispose(bool disposing)
	{
		if(disposing) countdown.Dispose();
		base.Dispose(disposing);
	}

	private void LockChanged(object? sender, EventArgs e)
	{
		// Status is read on the raising thread and applied on the UI thread; the handle check
		// avoids posting to a destroyed control.
		var current = ManagementClient.Status(false);
		if(IsHandleCreated && !IsDisposed) BeginInvoke(() => Refresh(current));
	}

	private void Refresh(ManagementStatus current)
	{
		status = current;
		var now = DateTimeOffset.UtcNow;
		var free = current.IsUnlocked(now);
		// Minutes round up, so 4 minutes 10 seconds left shows 5; -1 marks no countdown.
		var minutes = free ? (int)Math.Ceiling((current.UnlockedUntilUtc!.Value - now).TotalMinutes) : -1;
		var who = current.UnlockedBy == ManagementRole.Administrator
			? UiStrings.Management_TheAdministrator
			: ManagementTexts.Manager(current);
		var text = current.Unavailable
			? UiStrings.Management_Bar_Unavailable
			: free ? string.Format(UiStrings.Management_Bar_Unlocked, who, minutes) : string.Format(UiStrings.Management_Bar_Locked, ManagementTexts.Manager(current));
		// Unavailable status gets no action text, so there is nothing to click.
		var action = current.Unavailable ? "" : free ? UiStrings.Management_Bar_Lock : UiStrings.Management_Bar_Unlock;
		shownMinutes = minutes;
		countdown.Enabled = free;
		if(Visible != current.Managed) Visible = current.Managed;
		// Repainting is skipped when text and action are unchanged, though the minutes and timer
		// are still updated above.
		if(text == Text && action == actionText) return;
		Text = text;
		actionText = action;
		AccessibleName = text;
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		// The icon uses the current time, while the text comes from the last Refresh.
		var free = status.IsUnlocked(DateTimeOffset.UtcNow);
		using(var background = new SolidBrush(palette.Raised)) g.FillRectangle(background, ClientRectangle);
		using(var line = new Pen(palette.Border)) g.DrawLine(line, 0, Height - 1, Width, Height - 1);
		var pad = this.LogicalToDeviceUnits(12);
		var icon = this.LogicalToDeviceUnits(16);
		var gap = this.LogicalToDeviceUnits(8);
		LineIcons.Draw(g, free ? LineIcon.LockOpen : LineIcon.Lock, new RectangleF(pad, (Height - icon) / 2f, icon, icon),
			free ? palette.Success : palette.Warning);
		actionBounds = Rectangle.Empty;
		var textRight = Width - pad;
		if(actionText.Length > 0)
		{
			var size = TextRenderer.MeasureText(g, actionText, Font);
			// Right-aligned and full height, so a click anywhere in that vertical strip hits the
			// action.
			actionBounds = new Rectangle(Width - pad - size.Width, 0, size.Width, Height);
			textRight = actionBounds.Left - gap;
			using var font = new Font(Font, hot ? FontStyle.Underline : FontStyle.Regular);
			TextRenderer.DrawText(g, actionText, font, actionBounds, palette.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			if(Focused && ShowFocusCues)
				ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(actionBounds, 3, -4), palette.Text, palette.Raised);
		}
		var left = pad + icon + gap;
		// Text fills the space between icon and action and ends with an ellipsis when too narrow.
		TextRenderer.DrawText(g, Text, Font, new Rectangle(left, 0, Math.Max(0, textRight - left), Height),
			palette.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// Hover toggles the underline and hand cursor, repainting only the action area.
		var value = actionBounds.Contains(e.Location);
		if(value == hot) return;
		hot = value;
		Cursor = value ? Cursors.Hand : Cursors.Default;
		Invalidate(actionBounds);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		base.OnMouseLeave(e);
		if(!hot) return;
		hot = false;
		Invalidate(actionBounds);
	}

	protected override void OnMouseClick(MouseEventArgs e)
	{
		base.OnMouseClick(e);
		if(e.Button == MouseButtons.Left && actionBounds.Contains(e.Location)) Act();
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		Invalidate();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Invalidate();
	}

		/// <summary>
		/// Treating Enter and Space as input keys lets them reach OnKeyDown instead of dialog key
		/// handling.
		/// </summary>
		protected override bool IsInputKey(Keys keyData) =>
			keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if(e.KeyCode is not (Keys.Enter or Keys.Space)) return;
		e.Handled = true;
		Act();
	}

	private void Act()
	{
		// When unlocked, locks at once; otherwise shows the unlock dialog modally over the owning
		// form, then re-reads status so the bar updates without waiting for Changed.
		if(status.IsUnlocked(DateTimeOffset.UtcNow)) ManagementClient.Lock();
		else using(var dialog = new RendarenUnlockDialog()) dialog.ShowDialog(FindForm());
		Refresh(ManagementClient.Status(false));
	}

	/// <summary>
	/// The whole minutes shown now, or -1 without a countdown.
	/// </summary>
	internal int ShownMinutes => shownMinutes;

}
