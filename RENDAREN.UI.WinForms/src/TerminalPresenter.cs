/*
 * Draws a RendarenTerminal's buffer onto a text canvas and handles its scrolling, keyboard, wheel
 * and mouse selection. A ConditionalWeakTable holds one State per control, so the presenter does
 * not keep controls alive. Paint rebuilds the wrapped row list when the buffer version or width
 * changes and records the visible height. The key and wheel handlers clamp against that row list
 * and height, so they act on what was last painted. Follow pins the view to the bottom until the
 * user scrolls away from it.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.UI.WinForms;

sealed class TerminalPresenter : ControlPresenter
{
	readonly ConditionalWeakTable<Control, State> states = new();
	State Get(Control control) => states.GetValue(control, _ => new());

	public override bool UseNativeMouseEvents => false;

	public override bool WantsKey(Control control, Keys keyData) =>
		(keyData & Keys.KeyCode) is Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End or Keys.Up or Keys.Down;

	public override void Paint(Control control, Canvas canvas, PaintContext context)
	{
		var terminal = (RendarenTerminal)control;
		var state = Get(control);
		var buffer = terminal.Buffer;
		var scheme = terminal.Scheme;
		var foreground = Rgb(scheme.Foreground);
		var background = Rgb(scheme.Background);
		canvas.Fill(' ', new(foreground, background, 0));
		var width = Math.Max(1, canvas.Size.Width);
		state.Height = Math.Max(1, canvas.Size.Height);
		if (state.Version != buffer.Version || state.Width != width)
		{
			// Remembers the buffer position shown at the top, so the same content stays in view
			// after a rewrap.
			var anchor = state.Top < state.Rows.Count ? state.Rows[state.Top] : (buffer.FirstLine, 0);
			state.Rows.Clear();
			// Splits each line into chunks of width columns; for example, width 80 and length 200
			// give rows at columns 0, 80 and 160. An empty line still gets one row.
			for (var line = 0; line < buffer.Count; line++)
				for (var column = 0; column < Math.Max(1, buffer.LineLength(line)); column += width)
					state.Rows.Add((buffer.FirstLine + line, column));
			if (!state.Follow)
				state.Top = Math.Max(0, state.Rows.FindLastIndex(row => row.Line < anchor.Item1 || row.Line == anchor.Item1 && row.Column <= anchor.Item2));
			state.Version = buffer.Version;
			state.Width = width;
		}
		var maximum = Math.Max(0, state.Rows.Count - state.Height);
		state.Top = state.Follow ? maximum : Math.Clamp(state.Top, 0, maximum);
		var selection = terminal.TerminalSelection;
		for (var row = 0; row < state.Height && state.Top + row < state.Rows.Count; row++)
		{
			var (number, column) = state.Rows[state.Top + row];
			var line = buffer[(int)(number - buffer.FirstLine)];
			for (var index = 0; index < width && column + index < line.Count; index++)
			{
				var cell = line[column + index];
				var style = new CellStyle(
					ColorOf(cell.Style.Foreground, scheme.Foreground, scheme),
					ColorOf(cell.Style.Background, scheme.Background, scheme),
					(cell.Style.Bold ? TextAttributes.Bold : 0) | (cell.Style.Underline ? TextAttributes.Underline : 0));
				if (cell.Style.Inverse)
				{
					var inverted = style;
					inverted.Foreground = style.Background;
					inverted.Background = style.Foreground;
					style = inverted;
				}
				var position = new TerminalPosition(number, column + index);
				// The selection end may lie before or after its start, depending on drag
				// direction, so both orders are tested. The range includes the start and excludes
				// the end.
				if (selection.Item1 is { } start
					? position.CompareTo(start) >= 0 && position.CompareTo(selection.Item2) < 0 || position.CompareTo(selection.Item2) >= 0 && position.CompareTo(start) < 0
					: false)
				{
					var highlighted = style;
					highlighted.Background = Rgb(scheme.Selection);
					style = highlighted;
				}
				canvas.Set(index, row, cell.Glyph, style);
			}
			// The cursor lives only on the last buffer line, and only in the wrapped row whose
			// column span contains it.
			if (terminal.CursorVisible && context.IsFocused(control) && number == buffer.FirstLine + buffer.Count - 1 &&
				buffer.CursorColumn >= column && buffer.CursorColumn < column + width)
				context.SetCursor(canvas, new(buffer.CursorColumn - column, row));
		}
	}

	static TerminalColor Rgb(Color color) => TerminalColor.Rgb(color.R, color.G, color.B);
	/// <summary>
	/// Maps a cell color index to a color. A negative index uses the fallback, and 0 to 15 use the
	/// scheme's ANSI palette. 232 and above are grays, for example 232 gives 8 and 255 gives 238.
	/// The rest form a 6x6x6 cube: 196 gives cube 180, so levels 5, 0, 0 make (255, 0, 0). Values
	/// from 0x01000000 up carry packed RGB in their low 24 bits.
	/// </summary>
	static TerminalColor ColorOf(int index, Color fallback, RendarenTerminalScheme scheme)
	{
		static byte Level(int part) => (byte)(part == 0 ? 0 : 55 + 40 * part);
		if (index < 0)
			return Rgb(fallback);
		if (index < 16)
			return Rgb(scheme.Ansi[index]);
		if (index >= 0x01000000)
			return TerminalColor.Rgb((byte)(index >> 16), (byte)(index >> 8), (byte)index);
		if (index >= 232)
		{
			var gray = (byte)(8 + (index - 232) * 10);
			return TerminalColor.Rgb(gray, gray, gray);
		}
		var cube = index - 16;
		return TerminalColor.Rgb(Level(cube / 36), Level(cube / 6 % 6), Level(cube % 6));
	}

	public override bool PreviewKey(Control control, Keys keys)
	{
		var state = Get(control);
		var top = keys switch
		{
			Keys.Up => state.Top - 1,
			Keys.Down => state.Top + 1,
			Keys.PageUp => state.Top - state.Height,
			Keys.PageDown => state.Top + state.Height,
			Keys.Control | Keys.Home => 0,
			Keys.Control | Keys.End => int.MaxValue,
			_ => -1
		};
		// Here -1 marks an unhandled key. Up from Top 0, or PageUp landing exactly on -1, also
		// yields -1, so those keys are kept and clamp to 0.
		if (top == -1 && keys is not (Keys.Up or Keys.PageUp))
			return false;
		state.Top = Math.Clamp(top, 0, Math.Max(0, state.Rows.Count - state.Height));
		// Reaching the bottom by any key turns following back on.
		state.Follow = keys == (Keys.Control | Keys.End) || state.Top == Math.Max(0, state.Rows.Count - state.Height);
		return true;
	}

	public override void HandleWheel(Control control, int delta)
	{
		var state = Get(control);
		state.Top = Math.Clamp(state.Top + (delta > 0 ? -3 : 3), 0, Math.Max(0, state.Rows.Count - state.Height));
		state.Follow = state.Top == Math.Max(0, state.Rows.Count - state.Height);
	}

	/// <summary>
	/// Turns a cell under the mouse into a buffer position. The row is clamped to the row list and
	/// the column to the painted width, and an empty list gives default.
	/// </summary>
	TerminalPosition Position(Control control, Point cell)
	{
		var state = Get(control);
		if (state.Rows.Count == 0)
			return default;
		var (number, column) = state.Rows[Math.Clamp(state.Top + cell.Y, 0, state.Rows.Count - 1)];
		return new(number, column + Math.Clamp(cell.X, 0, state.Width));
	}

	public override void HandleMouseDown(Control control, Size size, Point cell)
	{
		var position = Position(control, cell);
		Get(control).Drag = position;
		((RendarenTerminal)control).SetTerminalSelection(position, position);
	}
	public override void HandleMouseMove(Control control, Size size, Point cell)
	{
		if (Get(control).Drag is { } start)
			((RendarenTerminal)control).SetTerminalSelection(start, Position(control, cell));
	}
	public override void HandleMouseUp(Control control, Size size, Point cell) => Get(control).Drag = null;
	public override void Dispose() => states.Clear();

	sealed class State
	{
		public readonly List<(long Line, int Column)> Rows = [];
		public int Version = -1, Width, Height = 1, Top;
		public bool Follow = true;
		public TerminalPosition? Drag;
	}
}
