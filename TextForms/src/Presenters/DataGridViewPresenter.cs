/*
 * Draws a Windows Forms DataGridView onto a character canvas and drives it from keys, typed
 * characters, clicks, the wheel and the scroll bar. Each grid gets a GridState that the grid holds
 * weakly. Paint fills it every frame with row offsets, the visible rows, the laid-out columns and
 * the scroll position, and the input handlers read it back, so hit testing and paging follow the
 * last painted frame. Prepare moves focus to the grid's editing control when an edit starts or
 * moves to another cell. Navigation goes through Move, which ends any edit first, and editing goes
 * through Edit, which toggles checkboxes and clicks buttons instead of opening an editor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;
namespace TextForms.Presenters
{
	/// <summary>Keyboard rendering for grids: row/column selectors, scroll bars, and checkbox/button columns.</summary>
	internal sealed class DataGridViewPresenter : ControlPresenter
	{
		/// <summary>
		/// Keyed weakly by grid, so a state lives as long as its grid and needs no removal;
		/// GetOrCreateValue gives any method a default state before the first paint.
		/// </summary>
		private readonly ConditionalWeakTable<DataGridView, GridState> _states = new();

		/// <summary>Per-grid render state, including the <c>Metrics</c> captured each frame.</summary>
		private sealed class GridState
		{
			/// <summary>
			/// Top and Left are the first shown row and column as indices into the visible,
			/// display-ordered arrays, not grid indices; MaxTop is the largest Top, computed in
			/// Paint.
			/// </summary>
			public int Top, Left, MaxTop;
			/// <summary>
			/// Count of fully shown rows from the last paint, used as the PageUp/PageDown step; it
			/// is at least 1, so paging always moves.
			/// </summary>
			public int Rows = 1;
			/// <summary>
			/// Cell body in canvas cells, below the header line and inside any border; the vertical
			/// scroll bar uses its last column.
			/// </summary>
			public Rectangle Area;
			/// <summary>
			/// Starts at (-1,-1), so the first paint always scrolls the current cell into view.
			/// </summary>
			public Point LastCurrent = new(-1, -1);
			public CellMetrics Metrics;
			/// <summary>
			/// Canvas X and width in cells of each column drawn in the last paint, used for click
			/// hit testing and editor placement.
			/// </summary>
			public readonly List<(DataGridViewColumn Column, int X, int Width)> Columns = [];
			public readonly List<(int Row, int Y, int Height)> VisibleRows = [];
			/// <summary>
			/// Prefix sums of row heights. The single zero lets RowOffsets[^1] and RowOffsets[Top]
			/// work before the first paint and for an empty grid.
			/// </summary>
			public int[] RowOffsets = new int[1];
			/// <summary>
			/// Cell whose editor last got focus from Prepare; (-1,-1) while nothing is edited.
			/// </summary>
			public Point EditingCell = new(-1, -1);
			public Control Editor;
		}

		public override void Prepare(Control control, CellMetrics metrics)
		{
			var grid = (DataGridView)control;
			var state = _states.GetOrCreateValue(grid);
			var editor = grid.IsCurrentCellInEditMode ? grid.EditingControl : null;
			// With no edit in progress the remembered editor is cleared, so the next edit focuses
			// its editor again even if it is the same control.
			if (editor is null) { state.Editor = null; state.EditingCell = new Point(-1, -1); return; }
			// The editing panel and its control are made visible before Paint places them and
			// paints the panel's children.
			grid.EditingPanel.Visible = true;
			editor.Visible = true;
			// Focus changes only when the editor or the edited cell changes, so later frames do
			// not take focus back each time.
			if (!ReferenceEquals(state.Editor, editor) || state.EditingCell != grid.CurrentCellAddress)
			{
				state.Editor = editor;
				state.EditingCell = grid.CurrentCellAddress;
				editor.Focus();
			}
		}

		/// <summary>Visible columns in display order; hidden columns do not consume grid space.</summary>
		private static DataGridViewColumn[] Columns(DataGridView grid) => [.. grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex)];
		/// <summary>
		/// Visible rows in collection order; positions in this array, not DataGridViewRow.Index,
		/// are what Top, VisibleRows and Move use.
		/// </summary>
		private static DataGridViewRow[] Rows(DataGridView grid) => [.. grid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible)];

		/// <summary>
		/// Lays out and draws the grid in one pass and stores that layout in the grid's state for
		/// the input handlers.
		/// </summary>
		public override void Paint(Control control, Canvas canvas, PaintContext context)
		{
			var grid = (DataGridView)control;
			var state = _states.GetOrCreateValue(grid);
			state.Metrics = context.Metrics;
			var style = context.StyleOf(grid);
			var body = canvas.Size;
			canvas.Fill(' ', style);
			var outer = TreeViewPresenter.Area(grid.BorderStyle, body);
			// A nonzero top offset from the border helper means room was reserved for a border, so
			// a frame is drawn around the whole canvas.
			if (outer.Y > 0)
				context.DrawFrame(canvas, canvas.Bounds, context.Glyphs.FieldBorder, style);
			int header = grid.ColumnHeadersVisible ? 1 : 0;
			// The row selector is 5 cells wide: a marker and the 1-based row number.
			int selector = grid.RowHeadersVisible ? 5 : 0;
			state.Area = new Rectangle(outer.X, outer.Y + header, outer.Width, Math.Max(0, outer.Height - header));
			var columns = Columns(grid);
			var rows = Rows(grid);
			// Row heights in rows: 1 by default, several for multi-line text.
			var heights = rows.Select(row => Math.Max(1, context.Metrics.ToRows(row.Height))).ToArray();
			// Heights 1, 3, 1 give offsets 0, 1, 4, 5; the last entry is the total content height
			// in text rows.
			state.RowOffsets = new int[rows.Length + 1]; // row i spans [RowOffsets[i], RowOffsets[i+1])
			for (int i = 0; i < rows.Length; i++) state.RowOffsets[i + 1] = state.RowOffsets[i] + heights[i];
			// MaxTop starts at the last row and drops while the rows from MaxTop-1 to the end
			// still fit. With offsets 0,1,4,5 and an area 4 high, rows 1..2 need 4 lines, so
			// MaxTop becomes 1, while rows 0..2 need 5, so it stops there.
			state.MaxTop = Math.Max(0, rows.Length - 1);
			while (state.MaxTop > 0 && state.RowOffsets[^1] - state.RowOffsets[state.MaxTop - 1] <= state.Area.Height) state.MaxTop--;
			state.Top = Math.Clamp(state.Top, 0, state.MaxTop);
			var current = grid.CurrentCellAddress;
			// Positions in the visible arrays, or -1 when the current cell is hidden or there is
			// none.
			var currentRow = Array.FindIndex(rows, r => r.Index == current.Y);
			int currentColumn = Array.FindIndex(columns, c => c.Index == current.X);
			// The view scrolls only when the current cell moves, so wheel scrolling stays free.
			if (current != state.LastCurrent)
			{
				if (currentRow >= 0)
				{
					// Scroll up to the current row if it is above Top, then down one row at a time
					// until the current row's bottom offset fits in the area.
					state.Top = Math.Min(state.Top, currentRow);
					while (state.Top < currentRow && state.RowOffsets[currentRow + 1] - state.RowOffsets[state.Top] > state.Area.Height) state.Top++;
				}
				// Only left scrolling happens here; scrolling right needs the viewport width and
				// happens after the scroll bar is drawn.
				if (currentColumn >= 0 && currentColumn < state.Left) state.Left = currentColumn;
				state.LastCurrent = current;
			}
			state.Top = Math.Clamp(state.Top, 0, state.MaxTop);
			state.VisibleRows.Clear();
			// Rows are added until one would start below the area, so the last row may be partly
			// cut off.
			for (int row = state.Top, y = state.Area.Y; row < rows.Length && y < state.Area.Bottom; row++)
			{
				state.VisibleRows.Add((row, y, heights[row]));
				y += heights[row];
			}
			// Only rows whose full height fits are counted, so a partly shown last row does not
			// enlarge the paging step.
			state.Rows = Math.Max(1, state.VisibleRows.Count(r => r.Y + r.Height <= state.Area.Bottom));
			state.Left = Math.Clamp(state.Left, 0, Math.Max(0, columns.Length - 1));
			// Vertical scroll bar on the right edge.
			bool vertical = context.DrawScrollBar(canvas, state.Area.Right - 1, state.Area.Y, state.Area.Height, state.RowOffsets[state.Top], state.Area.Height, state.RowOffsets[^1], style);
			int viewportWidth = Math.Max(0, state.Area.Width - selector - (vertical ? 1 : 0));
			// Drop left columns while the current one does not fit.
			while (currentColumn > state.Left && columns.Skip(state.Left).Take(currentColumn - state.Left + 1).Sum(c => Math.Max(4, context.Metrics.ToColumns(c.Width))) > viewportWidth) state.Left++;
			state.Columns.Clear();
			for (int column = state.Left, x = state.Area.X + selector; column < columns.Length && x < state.Area.Right - (vertical ? 1 : 0); column++)
			{
				// The last column is clipped to the space left rather than dropped.
				int width = Math.Min(Math.Max(4, context.Metrics.ToColumns(columns[column].Width)), state.Area.Right - (vertical ? 1 : 0) - x);
				state.Columns.Add((columns[column], x, width));
				x += width;
			}
			var text = new CellStyle(context.Theme.MenuText, context.Theme.MenuBackground);
			if (header > 0)
			{
				canvas.Fill(new Rectangle(outer.X, outer.Y, outer.Width, 1), ' ', text);
				foreach (var (column, left, width) in state.Columns)
				{
					// The sort marker is added to the header text, which is cut to width-1 so the
					// separator in the column's last cell stays visible.
					string value = column.HeaderText + (ReferenceEquals(grid.SortedColumn, column) ? (grid.SortOrder == SortOrder.Ascending ? " ^" : " v") : "");
					canvas.DrawText(left, outer.Y, value.AsSpan(0, Math.Min(value.Length, Math.Max(0, width - 1))), text);
					canvas.Set(left + width - 1, outer.Y, '│', text);
				}
			}
			var gridCanvas = canvas.Slice(state.Area);
			// Offsetting back by the area origin lets the loops below use the same canvas
			// coordinates stored in VisibleRows and Columns.
			var view = gridCanvas.Slice(new Rectangle(-state.Area.X, -state.Area.Y, canvas.Size.Width, canvas.Size.Height));
			foreach (var (rowIndex, y, height) in state.VisibleRows)
			{
				var row = rows[rowIndex];
				if (selector > 0)
				{
					// The new-row placeholder shows " *"; other rows show ">" on the current row
					// or a space, then Index+1, such as ">12". Text past 5 cells is cut.
					string marker = row.IsNewRow ? " *" : (row.Index == current.Y ? ">" : " ") + (row.Index + 1).ToString(CultureInfo.InvariantCulture);
					view.Fill(new Rectangle(state.Area.X, y, selector, height), ' ', text);
					view.DrawText(state.Area.X, y, marker.AsSpan(0, Math.Min(marker.Length, selector)), text);
				}
				foreach (var (column, left, width) in state.Columns)
				{
					var cell = row.Cells[column.Index];
					bool isCurrent = cell.ColumnIndex == current.X && cell.RowIndex == current.Y;
					var cellStyle = cell.InheritedStyle;
					var attr = new CellStyle(
						StyleMapper.MapColor(cellStyle.ForeColor, context.Theme, style.Foreground),
						StyleMapper.MapColor(cellStyle.BackColor, context.Theme, style.Background));
					// Selected and current cells both use the theme's selection colors over the
					// cell's own colors.
					if (cell.Selected || isCurrent) { attr.Foreground = context.Theme.SelectionText; attr.Background = context.Theme.SelectionBackground; }
					view.Fill(new Rectangle(left, y, width, height), ' ', attr);
					object formatted;
					// A value that fails to format is shown as error text, so one bad cell does
					// not break the frame.
					try { formatted = cell.FormattedValue; } catch (Exception e) when (e is FormatException or InvalidCastException) { formatted = "! " + e.Message; }
					// An image is drawn when the formatted value is one, or when the raw value is
					// an image whose formatted value is just its ToString text.
					var image = formatted as Image ?? (cell.Value is Image value && Equals(formatted, value.ToString()) ? value : null);
					if (image is not null && width > 1)
					{
						var layout = cell is DataGridViewImageCell imageCell ? imageCell.ImageLayout : DataGridViewImageCellLayout.Zoom;
						// Non-image cells use Zoom. Stretch and Normal map to the matching picture
						// box modes, and any other layout zooms.
						var sizeMode = layout switch { DataGridViewImageCellLayout.Stretch => PictureBoxSizeMode.StretchImage, DataGridViewImageCellLayout.Normal => PictureBoxSizeMode.CenterImage, _ => PictureBoxSizeMode.Zoom };
						var padding = cellStyle.Padding;
						int pad = context.Metrics.ToColumns(padding.Left), padTop = context.Metrics.ToRows(padding.Top);
						// Cell padding is converted from pixels to cells, and the last cell column
						// is left for the separator.
						var imageBounds = new Rectangle(left + pad, y + padTop,
							Math.Max(0, width - 1 - pad - context.Metrics.ToColumns(padding.Right)),
							Math.Max(0, height - padTop - context.Metrics.ToRows(padding.Bottom)));
						if (imageBounds.Width > 0 && imageBounds.Height > 0)
							PictureBoxPresenter.PaintImage(cell, grid, image, view.Slice(imageBounds),
								sizeMode, context.ImageCellAspectRatio, context.Metrics.CellWidth, attr.Background);
					}
					string cellText = image is not null ? "" : formatted?.ToString() ?? "";
					// Checkbox cells show [X] when checked, [-] for null or indeterminate, else [
					// ]; button cells wrap their text in brackets and combo box cells get " v".
					if (cell is DataGridViewCheckBoxCell checkBox) cellText = IsChecked(checkBox) ? "[X]" : cell.Value is null || (cell.Value is CheckState unknown && unknown == CheckState.Indeterminate) ? "[-]" : "[ ]";
					else if (cell is DataGridViewButtonCell) cellText = $"[{cellText}]";
					else if (cell is DataGridViewComboBoxCell) cellText += " v";
					int valueWidth = Math.Min(cellText.Length, Math.Max(0, width - 1));
					bool right = cellStyle.Alignment is DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.BottomRight;
					// Right-aligned text ends one cell before the separator; center alignments are
					// drawn from the left.
					int textX = right ? Math.Max(0, width - 1 - valueWidth) : 0;
					int textY = cellStyle.Alignment is DataGridViewContentAlignment.BottomLeft or DataGridViewContentAlignment.BottomCenter or DataGridViewContentAlignment.BottomRight ? height - 1 : cellStyle.Alignment is DataGridViewContentAlignment.MiddleLeft or DataGridViewContentAlignment.MiddleCenter or DataGridViewContentAlignment.MiddleRight ? height / 2 : 0;
					view.DrawText(left + textX, y + textY, cellText.AsSpan(0, valueWidth), attr);
					for (int line = 0; line < height; line++) view.Set(left + width - 1, y + line, '│', attr);
				}
			}
			// The editor is placed only while its column and row are on screen; otherwise it keeps
			// its last bounds.
			if (grid.IsCurrentCellInEditMode && grid.EditingControl is { } editor)
				if (state.Columns.FirstOrDefault(c => c.Column.Index == current.X) is { Column: not null } column && state.VisibleRows.FindIndex(r => r.Row == currentRow) is var visible && visible >= 0)
			{
				// Keep the actual editor's native rendering; only update placement.
				var (_, editY, editHeight) = state.VisibleRows[visible];
				var panel = grid.EditingPanel;
				// A borderless TextBox without AutoSize can be sized to fill the cell exactly.
				if (editor is TextBox editorText) { editorText.AutoSize = false; editorText.BorderStyle = BorderStyle.None; }
				// Cell coordinates are converted to pixels, one cell narrower so the separator
				// stays visible; the panel's children are then painted into that same cell
				// rectangle.
				panel.Bounds = new Rectangle(context.Metrics.ToPixelsX(column.X), context.Metrics.ToPixelsY(editY), context.Metrics.ToPixelsX(Math.Max(1, column.Width - 1)), context.Metrics.ToPixelsY(editHeight));
				editor.Bounds = new Rectangle(Point.Empty, panel.ClientSize);
				var editorCanvas = view.Slice(new Rectangle(column.X, editY, Math.Max(1, column.Width - 1), editHeight));
				context.PaintChildren(panel, editorCanvas);
			}
		}

		/// <summary>
		/// Enter, the range from Space through Down (Space, PageUp, PageDown, End, Home and the
		/// arrows), Delete and F2 are claimed whatever modifiers are held.
		/// </summary>
		public override bool WantsKey(Control control, Keys keyData) => (keyData & Keys.KeyCode) is Keys.Enter or (>= Keys.Space and <= Keys.Down) or Keys.Delete or Keys.F2;
		/// <summary>
		/// Every character is claimed, because typing outside edit mode starts an edit in
		/// HandleChar.
		/// </summary>
		public override bool WantsChar(Control control, char character) => true;

		/// <summary>Moves the current cell, committing edits first. Uses visible-index ordering throughout.</summary>
		private static bool Move(DataGridView grid, int column, int row)
		{
			var columns = Columns(grid);
			var rows = Rows(grid);
			// If EndEdit fails, for example on validation, the current cell stays put; targets
			// outside the grid are clamped to its edges.
			if (columns.Length == 0 || rows.Length == 0 || !grid.EndEdit()) return false;
			column = Math.Clamp(column, 0, columns.Length - 1);
			row = Math.Clamp(row, 0, rows.Length - 1);
			grid.CurrentCell = rows[row].Cells[columns[column].Index];
			return true;
		}

		/// <summary>True for a checked value, including the column's own TrueValue.</summary>
		private static bool IsChecked(DataGridViewCheckBoxCell cell) =>
			cell.Value is true or CheckState.Checked || (cell.TrueValue is not null && Equals(cell.Value, cell.TrueValue));

		private static void Toggle(DataGridView grid)
		{
			// Non-checkbox cells and read-only cells or grids are ignored.
			if (grid.CurrentCell is not DataGridViewCheckBoxCell { ReadOnly: false } cell || grid.ReadOnly) return;
			// While the checkbox cell is in edit mode, the action only commits that edit.
			if (grid.IsCurrentCellInEditMode) { grid.EndEdit(); return; }
			// When TrueValue or FalseValue is null, plain true or false is stored.
			cell.Value = IsChecked(cell) ? (cell.FalseValue ?? false) : (cell.TrueValue ?? true);
			ControlAccess.OnCellContentClick(grid, new DataGridViewCellEventArgs(cell.ColumnIndex, cell.RowIndex));
		}

		private static void Edit(DataGridView grid, bool selectAll)
		{
			if (grid.CurrentCell is null || grid.CurrentCell.ReadOnly || grid.ReadOnly) return;
			if (grid.CurrentCell is DataGridViewCheckBoxCell) { Toggle(grid); return; }
			if (grid.CurrentCell is DataGridViewButtonCell) { ControlAccess.OnCellContentClick(grid, new DataGridViewCellEventArgs(grid.CurrentCell.ColumnIndex, grid.CurrentCell.RowIndex)); return; }
			// Other cells enter edit mode, and the editor gets focus only if BeginEdit succeeds.
			if (grid.BeginEdit(selectAll)) grid.EditingControl?.Focus();
		}

		/// <summary>
		/// Runs ahead of the editor. Escape cancels and Enter commits, both giving focus back to
		/// the grid, and other keys are passed on.
		/// </summary>
		public override bool PreviewKey(Control control, Keys keyData)
		{
			var grid = (DataGridView)control;
			if (!grid.IsCurrentCellInEditMode || grid.EditingControl is null) return false;
			if (keyData == Keys.Escape) { ControlAccess.CancelEdit(grid, true); grid.Focus(); return true; }
			if (keyData == Keys.Enter) { if (grid.EndEdit()) grid.Focus(); return true; }
			return false;
		}

		public override bool HandleCommandKey(Control control, Keys keyData)
		{
			var grid = (DataGridView)control;
			// Only Escape during an edit is claimed here.
			if (keyData != Keys.Escape || !grid.IsCurrentCellInEditMode) return false;
			if (ControlAccess.CancelEdit(grid, true)) grid.Focus();
			return true;
		}

		public override void HandleKey(Control control, Keys keyData)
		{
			var grid = (DataGridView)control;
			// Any Alt combination is ignored.
			if ((keyData & Keys.Alt) != 0) return;
			var state = _states.GetOrCreateValue(grid);
			var columns = Columns(grid);
			var rows = Rows(grid);
			// Positions in the visible arrays, falling back to 0 when the current cell is hidden
			// or absent.
			int x = Math.Max(0, Array.FindIndex(columns, c => c.Index == grid.CurrentCellAddress.X));
			int y = Math.Max(0, Array.FindIndex(rows, r => r.Index == grid.CurrentCellAddress.Y));
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Left: Move(grid, x - 1, y); break;
				case Keys.Right: Move(grid, x + 1, y); break;
				case Keys.Up: Move(grid, x, y - 1); break;
				case Keys.Down: Move(grid, x, y + 1); break;
				case Keys.Home: Move(grid, 0, (keyData & Keys.Control) != 0 ? 0 : y); break;
				case Keys.End: Move(grid, columns.Length - 1, (keyData & Keys.Control) != 0 ? rows.Length - 1 : y); break;
				// Paging steps by the count of fully shown rows from the last paint.
				case Keys.PageUp: Move(grid, x, y - state.Rows); break;
				case Keys.PageDown: Move(grid, x, y + state.Rows); break;
				case Keys.Enter: case Keys.F2: Edit(grid, true); break;
				// Space toggles only on checkbox cells.
				case Keys.Space when grid.CurrentCell is DataGridViewCheckBoxCell: Toggle(grid); break;
			}
		}

		public override void HandleChar(Control control, char character)
		{
			if (char.IsControl(character)) return;
			var grid = (DataGridView)control;
			if (!grid.IsCurrentCellInEditMode) Edit(grid, true);
			// If the edit opened a TextBox, the character is forwarded through a new
			// TextBoxPresenter, so the key that started the edit is not lost.
			if (grid.EditingControl is TextBox text) new TextBoxPresenter().HandleChar(text, character);
		}

		public override bool HandleScrollBar(Control control, Size size, Point cell)
		{
			var grid = (DataGridView)control;
			var state = _states.GetOrCreateValue(grid);
			// The requested offset is in text rows and is turned into a row index by a binary
			// search on RowOffsets.
			if (!ScrollBar.TryScroll(cell, state.Area, state.RowOffsets[state.Top], state.Area.Height, state.RowOffsets[^1], out int offset)) return false;
			int target = Array.BinarySearch(state.RowOffsets, offset);
			// On a miss, ~target is the next row start. With offsets 0,1,4,5 and offset 2,
			// scrolling down from Top 0 goes to row 2, while scrolling up from Top 2 goes to row
			// 1, the row that contains offset 2.
			if (target < 0) target = ~target - (offset <= state.RowOffsets[state.Top] ? 1 : 0);
			// A hit on the bar's first or last line overrides this with a one-row step up or down.
			if (cell.Y == state.Area.Y) target = state.Top - 1; else if (cell.Y == state.Area.Bottom - 1) target = state.Top + 1;
			// Scrolling first commits any edit and is dropped if that fails, but the hit still
			// counts as handled.
			if (grid.EndEdit()) state.Top = Math.Clamp(target, 0, state.MaxTop);
			return true;
		}

		public override void HandleWheel(Control control, int delta)
		{
			var grid = (DataGridView)control;
			var state = _states.GetOrCreateValue(grid);
			// Each call scrolls three rows, up for a positive delta, whatever the delta's size.
			if (grid.EndEdit()) state.Top = Math.Clamp(state.Top + (delta > 0 ? -3 : 3), 0, state.MaxTop);
		}

		public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
		{
			var grid = (DataGridView)control;
			var state = _states.GetOrCreateValue(grid);
			// Scroll bar hits take priority over cells.
			if (HandleScrollBar(control, size, cell)) return;
			var column = state.Columns.FirstOrDefault(c => cell.X >= c.X && cell.X < c.X + c.Width);
			if (column.Column is null) return;
			// The header line lies just above Area; a click there reports row -1 along with the
			// mouse event.
			if (grid.ColumnHeadersVisible && cell.Y == state.Area.Y - 1) { ControlAccess.OnColumnHeaderMouseClick(grid, new DataGridViewCellMouseEventArgs(column.Column.Index, -1, e.X, e.Y, e)); return; }
			var rows = Rows(grid);
			int visible = state.VisibleRows.FindIndex(r => cell.Y >= r.Y && cell.Y < r.Y + r.Height);
			// Clicks outside the body or between rows are ignored, and so is the click when the
			// current edit cannot be ended.
			if (!state.Area.Contains(cell) || visible < 0 || !grid.EndEdit()) return;
			int row = state.VisibleRows[visible].Row;
			if (row >= rows.Length) return;
			grid.CurrentCell = rows[row].Cells[column.Column.Index];
			ControlAccess.OnCellClick(grid, new DataGridViewCellEventArgs(column.Column.Index, rows[row].Index));
			// The click event can run code that disposes the grid, so nothing more is done then.
			if (grid.IsDisposed) return;
			// A single click toggles a checkbox cell or reports a content click on a button cell.
			if (grid.CurrentCell is DataGridViewCheckBoxCell) Toggle(grid);
			else if (grid.CurrentCell is DataGridViewButtonCell) ControlAccess.OnCellContentClick(grid, new DataGridViewCellEventArgs(column.Column.Index, rows[row].Index));
			base.HandleClick(control, size, cell, e);
		}

		public override void HandleDoubleClick(Control control, Size size, Point cell, MouseEventArgs e)
		{
			// Double-click starts editing, toggles a checkbox or clicks a button; the base handler
			// runs only if the control was not disposed meanwhile.
			Edit((DataGridView)control, true);
			if (!control.IsDisposed) base.HandleDoubleClick(control, size, cell, e);
		}
	}
}
