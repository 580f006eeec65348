/*
 * Fills a ProgressBar's cells with a done glyph in proportion to the value and a remaining glyph
 * after it.
 */
using System.Drawing;
using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>Draws a <see cref="ProgressBar"/> bar proportional to its value.</summary>
internal sealed class ProgressBarPresenter : ControlPresenter
{
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
        => metrics.IsSingleLine(control.Height) ? metrics.ToLine(control.Bounds, 1) : metrics.ToCells(control.Bounds);

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var bar = (ProgressBar)control;
        CellStyle style = context.StyleOf(bar) with { Foreground = context.Theme.ControlText };
        var range = bar.Maximum - bar.Minimum;
        // An empty or inverted range counts as no progress. For example, Minimum 0, Maximum 200,
        // Value 50 and a width of 20 fill 5 cells.
        var ratio = range <= 0 ? 0 : (double)(bar.Value - bar.Minimum) / range;
        var done = (int)Math.Round(canvas.Size.Width * Math.Clamp(ratio, 0, 1));

        // The remaining glyph covers the whole bar first, then the done part is drawn over its
        // left side.
        canvas.Fill(context.Glyphs.ProgressRemaining, style);
        canvas.Fill(new Rectangle(0, 0, done, canvas.Size.Height), context.Glyphs.ProgressDone, style);
    }
}
