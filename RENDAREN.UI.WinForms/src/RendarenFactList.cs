/*
 * Draws a read-only list of label/value facts as a grid that flows down and then across, and lets
 * the user copy one value or all facts. SetFacts replaces the data. OnPaint works out the layout
 * and records each row's rectangle in rows. The mouse and keyboard handlers read those rectangles
 * to move the hover index hot. The context menu and Ctrl+C both copy through CopyText, so the menu
 * and the keyboard produce the same text.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>Read-only label/value rows flowed into columns, with hover highlighting and copy.</summary>
public class RendarenFactList : Control, IPaletteAware
{
	readonly List<RendarenFact> facts = new();
	Font? emphasis;
	ThemePalette palette = ThemePalette.Light;
	/// <summary>
	/// -1 means no row. menuRow holds the hot row from the moment the menu opened, so Copy Value
	/// copies that row even if hot changes while the menu is up.
	/// </summary>
	int hot = -1, menuRow = -1;
	/// <summary>
	/// Rebuilt on every paint; until the first paint it is empty, so hit tests return -1.
	/// </summary>
	Rectangle[] rows = Array.Empty<Rectangle>();

	public RendarenFactList()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		TabStop = true;
		ToolStripMenuItem copyValue = new(UiStrings.Copy_Value, null, (_, _) => Copy(menuRow)) { ShortcutKeyDisplayString = UiStrings.Copy_ValueKey };
		ToolStripMenuItem copyAll = new(UiStrings.Copy_All, null, (_, _) => Copy(-1));
		ContextMenuStrip menu = new();
		menu.Items.AddRange(new ToolStripItem[] { copyValue, copyAll });
		menu.Opening += (_, e) =>
		{
			// Holding hot here also keeps Copy Value disabled when the menu is opened away from
			// any row.
			menuRow = hot;
			copyValue.Enabled = menuRow >= 0;
			if (facts.Count == 0) e.Cancel = true;
		};
		ContextMenuStrip = menu;
	}

	public IReadOnlyList<RendarenFact> Facts => facts;
	internal void SelectTerminalFact(RendarenFact fact)
	{
		// IndexOf gives -1 for a fact not in the list, which clears the highlight.
		hot = facts.IndexOf(fact);
		Invalidate();
	}

	public void SetFacts(IEnumerable<RendarenFact> values)
	{
		// hot is reset because the old index may point past the end of the new list or at a
		// different fact.
		facts.Clear(); facts.AddRange(values); hot = -1; AccessibilityNotifyClients(AccessibleEvents.Reorder, -1); Invalidate();
	}

	public void ApplyPalette(ThemePalette palette) { this.palette = palette; BackColor = palette.Surface; Invalidate(); }
	internal Font FontForCell(RendarenFact fact, int column) => column == 1 && fact.Emphasis ? EmphasisFont : Font;
	internal TextForms.Terminal.TerminalColor ForegroundForCell(RendarenFact fact, int column, TextForms.Terminal.TerminalColor fallback) => fallback;
	internal Color? ColorForCell(RendarenFact fact, int column) => null;

	/// <summary>
	/// A row of -1 or any out-of-range row copies every fact as "Label: Value" lines.
	/// </summary>
	public string CopyText(int row = -1) => row >= 0 && row < facts.Count ? facts[row].Value : string.Join(Environment.NewLine, facts.Select(f => $"{f.Label}: {f.Value}"));

	void Copy(int row)
	{
		string text = CopyText(row);
		// An empty list gives an empty string, and nothing is put on the clipboard.
		if (text.Length == 0) return;
		// ExternalException is ignored, so a clipboard held by another process does not crash the
		// control.
		try { Clipboard.SetText(text); } catch (ExternalException) { }
	}

	Font EmphasisFont => emphasis ??= new Font(Font, FontStyle.Bold);
	/// <summary>
	/// The cached bold font was built from the old Font. It is dropped here so EmphasisFont
	/// rebuilds it at the new size.
	/// </summary>
	protected override void OnFontChanged(EventArgs e) { emphasis?.Dispose(); emphasis = null; base.OnFontChanged(e); }

	/// <summary>
	/// Example: a 15px font at 96 DPI gives 15 + 9 = 24px rows.
	/// </summary>
	int RowHeight => Font.Height + this.LogicalToDeviceUnits(9);

	/// <summary>Height needed to show every fact at a given display-column count (synchronous so hosts can reflow).</summary>
	public int HeightFor(int columns) => ((facts.Count + Math.Max(1, columns) - 1) / Math.Max(1, columns)) * RowHeight;

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		g.Clear(BackColor);
		rows = new Rectangle[facts.Count];
		if (facts.Count == 0) return;
		int h = RowHeight;
		// Column-major flow: facts.Count rows wrap into N side-by-side columns
		// (row capacity from the client height, capped by available width).
		int cap = Math.Max(1, ClientSize.Height / h);
		// Example: 4 facts and a height that fits one row gives cap 1 and cols 4. If the width
		// allows only 3 columns of 220 logical px, cols becomes 3, cap becomes ceil(4/3) = 2, and
		// the next line cuts cols to 2. When the width caps the columns, the rows can run past the
		// client height.
		int cols = Math.Max(1, (facts.Count + cap - 1) / cap);
		cols = Math.Min(cols, Math.Max(1, ClientSize.Width / this.LogicalToDeviceUnits(220)));
		cap = (facts.Count + cols - 1) / cols;
		cols = (facts.Count + cap - 1) / cap; // no trailing empty columns
		int colWidth = ClientSize.Width / cols;
		int pad = this.LogicalToDeviceUnits(12), dot = this.LogicalToDeviceUnits(9);
		// The label column is the widest label plus padding, but never more than 45% of the column
		// width.
		int label = Math.Min(colWidth * 45 / 100, facts.Max(f => TextRenderer.MeasureText(f.Label, Font).Width) + pad);
		g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
		for (int i = 0; i < facts.Count; i++)
		{
			RendarenFact fact = facts[i];
			// Column-major placement: with cap 5, fact 7 lands in column 1, row 2.
			int c = i / cap, r = i % cap;
			Rectangle rect = rows[i] = new Rectangle(c * colWidth, r * h, colWidth, h);
			if (i == hot) using (var hover = new SolidBrush(palette.Selection)) g.FillRectangle(hover, rect);
			TextRenderer.DrawText(g, fact.Label, Font, new Rectangle(rect.X + this.LogicalToDeviceUnits(2), rect.Y, label - pad, h), palette.Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
			int x = rect.X + label;
			if (fact.Status is Color status)
				using (var brush = new SolidBrush(status))
				{
					g.FillEllipse(brush, x, rect.Y + (h - dot) / 2f, dot, dot);
					// The value text moves right past the status dot and a 7px gap.
					x += dot + this.LogicalToDeviceUnits(7);
				}
			TextRenderer.DrawText(g, fact.Value, fact.Emphasis ? EmphasisFont : Font, new Rectangle(x, rect.Y, Math.Max(0, rect.Right - x - this.LogicalToDeviceUnits(4)), h), palette.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
		}
	}

	int RowAt(Point point) => Array.FindIndex(rows, r => r.Contains(point));
	protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); int row = RowAt(e.Location); if (row != hot) { hot = row; Invalidate(); } }
	/// <summary>
	/// The highlight stays while the context menu is visible, so the row the menu acts on stays
	/// marked.
	/// </summary>
	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hot != -1 && ContextMenuStrip?.Visible is not true) { hot = -1; Invalidate(); } }
	protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }
	/// <summary>
	/// With no hovered row, hot is -1, so Ctrl+C copies all facts.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.Control && e.KeyCode == Keys.C) { Copy(hot); e.Handled = true; } }
	protected override void Dispose(bool disposing) { if (disposing) { emphasis?.Dispose(); ContextMenuStrip?.Dispose(); } base.Dispose(disposing); }
}
