/*
 * Lays out and draws a block map control as a text grid, with a wrapped colour legend at the top,
 * two-character block cells below it and a description line at the bottom, and turns keys and
 * clicks into block selections. Layout keeps one State per control and rebuilds it only when the
 * canvas size or the map's DataVersion changes. Paint, PreviewKey and the click handlers all go
 * through Layout, so they agree on the grid. Range and Index convert between grid cells and the
 * map's units in both directions.
 */
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

internal sealed class BlockMapPresenter : MapPresenter
{
	private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, State>
		 states = new();

	private State Layout(RendarenBlockMap map, Size size)
	{
		var state = this.states.GetValue(map, _ => new State());
		if (state.Size == size && state.Version == map.DataVersion)
			return state;
		state.Size = size;
		state.Version = map.DataVersion;
		state.Legend.Clear();
		var x = 0;
		var y = 0;
		// Legend rows are capped at the height less two, divided by three; a height of 11 allows 3
		// rows, which leaves most of the space for the grid.
		var maximumRows = Math.Max(0, (size.Height - 2) / 3);
		for (var i = 0; i < map.Kinds.Count && y < maximumRows; i++)
		{
			if (map.KindTotals[i] is 0 && !map.Kinds[i].Prominent)
				continue;
			var label = map.Kinds[i].Label;
			var width = Math.Min(size.Width, label.Length + 4);
			// An entry moves to a new row when it would pass the right edge, except at x 0, so a
			// label wider than the canvas still gets a row to itself.
			if (x > 0 && x + width > size.Width)
			{
				x = 0;
				y++;
			}
			if (y >= maximumRows)
				break;
			state.Legend.Add((i, new Point(x, y), label));
			x += width;
		}
		// The grid starts on the row after the last legend entry, or at the top when there is no
		// legend.
		state.Top = state.Legend.Count is 0 ? 0 : state.Legend[^1].Where.Y + 1;
		// Each cell is two characters wide, and the last row is kept free for the description
		// line.
		state.Columns = Math.Max(0, size.Width / 2);
		state.Rows = Math.Max(0, size.Height - state.Top - 1);
		state.Cells = map.AggregateCells(state.Columns * state.Rows);
		return state;
	}

	/// <summary>
	/// Maps a cell to its share of the units; with 1000 units over 300 cells, cell 2 spans 6 to 10.
	/// The long casts keep the products from overflowing.
	/// </summary>
	private static RendarenBlockRange Range(
		 RendarenBlockMap map, State state, int cell) =>
		 new((int)((long)cell * map.Units / state.Cells.Length),
			  (int)((long)(cell + 1) * map.Units / state.Cells.Length));

	/// <summary>
	/// This is the inverse of Range: unit 9 with 300 cells over 1000 units gives (10*300-1)/1000 =
	/// 2. It returns -1 when nothing is selected or there are no cells.
	/// </summary>
	private static int Index(RendarenBlockMap map, State state) =>
		 map.SelectedUnit >= 0 && state.Cells.Length is not 0
			  ? (int)Math.Min(state.Cells.Length - 1,
					((long)(map.SelectedUnit + 1) * state.Cells.Length - 1) / map.Units)
			  : -1;

	public override void Paint(
		 Control control, TextForms.Terminal.Canvas canvas,
		 TextForms.Presenters.PaintContext context)
	{
		var map = (RendarenBlockMap)control;
		var state = this.Layout(map, canvas.Size);
		var style = context.StyleOf(map);
		canvas.Fill(' ', style);
		foreach (var (kind, at, label) in state.Legend)
		{
			canvas.DrawText(at.X, at.Y, "██",
				 style with { Foreground = TextColor(map.KindColors[kind]) });
			Text(canvas, at.X + 3, at.Y, Math.Min(label.Length, canvas.Size.Width - at.X - 3),
				 label, style);
		}
		var selected = Index(map, state);
		for (var i = 0; i < state.Cells.Length; i++)
		{
			var x = i % state.Columns * 2;
			var y = state.Top + i / state.Columns;
			// The selected cell is drawn as "[]" in a style built by Colored; every other cell
			// draws a square in its kind's colour.
			var cell = i == selected ? Colored(style, map.KindColors[state.Cells[i]])
				 : style with { Foreground = TextColor(map.KindColors[state.Cells[i]]) };
			canvas.DrawText(x, y, i == selected ? "[]" : "■ ", cell);
		}
		if (canvas.Size.Height > 0 && map.SelectedRange is not null)
			Text(canvas, 0, canvas.Size.Height - 1, canvas.Size.Width,
				 map.AccessibleDescription ?? "", style);
	}

	public override bool PreviewKey(Control control, Keys keyData)
	{
		if (!this.WantsKey(control, keyData))
			return false;
		var map = (RendarenBlockMap)control;
		if (keyData is Keys.Enter or Keys.Space)
		{
			map.ActivateBlock();
			return true;
		}
		// Without a State the control has not been laid out yet, so the key is consumed without
		// moving. Otherwise the layout is refreshed at its last size, so data changes are picked
		// up.
		if (!this.states.TryGetValue(map, out var state))
			return true;
		state = this.Layout(map, state.Size);
		if (state.Cells.Length is 0)
			return true;
		var selected = Index(map, state);
		// With no selection (-1), Down and Right both land on cell 0. The clamp below turns Left
		// and Up into cell 0 as well, and it holds moves past either end on the first or last
		// cell.
		var next = keyData switch
		{
			Keys.Home => 0,
			Keys.End => state.Cells.Length - 1,
			Keys.Left => selected - 1,
			Keys.Right => selected + 1,
			Keys.Up => selected - state.Columns,
			Keys.Down => selected < 0 ? 0 : selected + state.Columns,
			Keys.PageUp => selected - state.Columns * state.Rows,
			Keys.PageDown => selected + state.Columns * state.Rows,
			_ => selected
		};
		map.SelectTerminalRange(Range(map, state,
			 Math.Clamp(next, 0, state.Cells.Length - 1)));
		return true;
	}

	public override void HandleClick(
		 Control control, Size size, Point cell, MouseEventArgs e)
	{
		if (e.Button is not MouseButtons.Left)
			return;
		var map = (RendarenBlockMap)control;
		var state = this.Layout(map, size);
		// The index is used only after the checks below pass, and those checks also reject the
		// empty tail of a partial last row.
		var index = (cell.Y - state.Top) * state.Columns + cell.X / 2;
		if (cell.Y >= state.Top && cell.Y < state.Top + state.Rows
			 && cell.X >= 0 && cell.X < state.Columns * 2 && index < state.Cells.Length)
			map.SelectTerminalRange(Range(map, state, index));
	}

	public override void HandleDoubleClick(
		 Control control, Size size, Point cell, MouseEventArgs e)
	{
		// Selects through the single-click path first, then repeats the hit test so that only a
		// double-click on a real cell activates the block.
		this.HandleClick(control, size, cell, e);
		var map = (RendarenBlockMap)control;
		var state = this.Layout(map, size);
		var index = (cell.Y - state.Top) * state.Columns + cell.X / 2;
		if (e.Button is MouseButtons.Left && cell.Y >= state.Top && cell.Y < state.Top + state.Rows
			 && cell.X >= 0 && cell.X < state.Columns * 2 && index < state.Cells.Length)
			map.ActivateBlock();
	}

	public override void Dispose() => this.states.Clear();

	private sealed class State
	{
		public Size Size;
		public int Version = -1, Columns, Top, Rows;
		public int[] Cells = [];
		public List<(int Kind, Point Where, string Label)> Legend = new();
	}
}
