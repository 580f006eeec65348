/*
 * Paints and hit-tests a one-row status strip. Paint and HandleClick both lay items out with
 * ToolStripLayout.Arrange at the same width, so a clicked column maps to the item painted there.
 * Separators become a bar, progress bars a filled proportion, and other items an aligned caption.
 */
using System.Drawing;
using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// A status strip along the bottom of a window: its progress bars as bars, at their proportion; its other items as
/// captions, which a click performs.
/// </summary>
internal sealed class StatusStripPresenter : ControlPresenter
{
	public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
	{
		Rectangle bounds = metrics.ToCells(control.Bounds);
		// Bottom - 1 is the last row inside the bounds: Y 10 and Height 3 give row 12.
		return new Rectangle(bounds.X, bounds.Bottom - 1, bounds.Width, 1);
	}

	public override void Paint(Control control, Canvas canvas, PaintContext context)
	{
		ToolStrip strip = (ToolStrip)control;
		CellStyle style = new(context.Theme.MenuText, context.Theme.MenuBackground);
		canvas.Fill(' ', style);
		foreach ((ToolStripItem item, int x, int width) in ToolStripLayout.Arrange(strip, canvas.Size.Width))
		{
			CellStyle itemStyle = item.Enabled ? style : style with { Foreground = context.Theme.DisabledText };
			switch (item)
			{
				case ToolStripSeparator:
					canvas.Set(x, 0, '│', itemStyle);
					continue;
				case ToolStripProgressBar bar:
					int range = bar.Maximum - bar.Minimum;
					// An empty or inverted range draws an empty bar instead of dividing by zero.
					double proportion = range <= 0 ? 0 : (double)(bar.Value - bar.Minimum) / range;
					int total = width - 2;
					// Width 12 gives 10 cells; Value 50 of 0–200 gives 0.25, and Math.Round(2.5)
					// rounds to even, giving 2. The clamp keeps an out-of-range value within the
					// bar.
					int done = (int)Math.Round(total * Math.Clamp(proportion, 0, 1));
					canvas.Fill(new Rectangle(x + 1, 0, total, 1), context.Glyphs.ProgressRemaining, itemStyle);
					// The done glyphs overwrite the left part of the bar already filled with
					// remaining glyphs.
					canvas.Fill(new Rectangle(x + 1, 0, done, 1), context.Glyphs.ProgressDone, itemStyle);
					continue;
			}
			// A caption, without its mnemonic marker
			MnemonicText mnemonic = MnemonicText.Parse(item.Text, useMnemonic: false);
			string text = mnemonic.Text;
			if (text.Length > width - 2)
				text = text[..Math.Max(0, width - 2)];
			// The offset counts the spare cells within width - 2: all of them for right alignment,
			// half of them for centre.
			int offset = item.TextAlign switch
			{
				ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight =>
					width - 2 - text.Length,
				ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter =>
					(width - 2 - text.Length) / 2,
				_ => 0,
			};
			canvas.DrawText(x + 1 + offset, 0, text, itemStyle);
		}
	}

	public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
	{
		ToolStrip strip = (ToolStrip)control;
		foreach ((ToolStripItem item, int x, int width) in ToolStripLayout.Arrange(strip, size.Width))
		{
			if (cell.X >= x && cell.X < x + width && item.Enabled)
			{
				item.PerformClick();
				break;
			}
		}
	}
}
