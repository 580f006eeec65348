/*
 * Lays out and draws a Label in terminal cells. A caption that BlockFont gives more than one row
 * is drawn as large block characters. Any other caption is split into lines and each line is
 * aligned according to TextAlign. Both GetCellBounds and Paint parse mnemonics, so an ampersand
 * marker takes up no cell.
 */
using System.Drawing;
using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>Draws the caption as single- or multi-row block characters in its cell rectangle.</summary>
internal sealed class LabelPresenter : ControlPresenter
{
    public override Rectangle GetCellBounds(Control control, CellMetrics metrics)
    {
        var label = (Label)control;
        var lines = GetLines(label);
        var rows = BlockFont.RowsFor(label);
        // For block text, AutoSize replaces the label's cell size with the measured size of the
        // parsed text, keeping the width at least 1 cell.
        if (rows > 1)
        {
            var cells = metrics.ToCells(label.Bounds);
            if (label.AutoSize)
            {
                var glyph = MnemonicText.Parse(label.Text, label.UseMnemonic);
                var size = BlockFont.Measure(glyph.Text, rows);
                cells.Size = new Size(Math.Max(1, size.Width), size.Height);
            }
            return cells;
        }
        // A fixed size label taller than one line keeps its whole area. Otherwise it gets one row
        // per text line.
        if (!label.AutoSize && !metrics.IsSingleLine(label.Height))
            return metrics.ToCells(label.Bounds);
        var rectangle = metrics.ToLine(label.Bounds, lines.Length);
        if (label.AutoSize)
            rectangle.Width = Math.Max(1, lines.Max(line => MnemonicText.Parse(line, label.UseMnemonic).Text.Length));
        return rectangle;
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var label = (Label)control;
        var style = context.StyleOf(label);
        canvas.Fill(' ', style);

        var rows = BlockFont.RowsFor(label);
        // Block text handles its own alignment and is drawn without the line by line path below.
        if (rows > 1)
        {
            BlockFont.Draw(canvas, MnemonicText.Parse(label.Text, label.UseMnemonic),
                rows, label.TextAlign, style, context.MnemonicColor(label, style));
            return;
        }

        var lines = GetLines(label);
        var width = canvas.Size.Width;
        var height = canvas.Size.Height;

        // A multi line label centres its block of lines vertically
        var top = label.TextAlign switch
        {
            ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight
                => Math.Max(0, (height - lines.Length) / 2),
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight
                => Math.Max(0, height - lines.Length),
            _ => 0
        };

        // For example, in a 5 row area a Middle aligned label with 2 lines starts at row (5 - 2) /
        // 2 = 1. Lines past the bottom of the area are dropped.
        for (var row = 0; row < lines.Length && top + row < height; row++)
        {
            var line = MnemonicText.Parse(lines[row], label.UseMnemonic);
            // For example, in 10 cells a 4 character line starts at 3 when centred and at 6 when
            // right aligned. The Math.Max keeps an overlong line starting at column 0.
            var left = label.TextAlign switch
            {
                ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter
                    => Math.Max(0, (width - line.Text.Length) / 2),
                ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight
                    => Math.Max(0, width - line.Text.Length),
                _ => 0
            };
            line.Draw(canvas, left, top + row, width - left, style, context.MnemonicColor(label, style));
        }
    }

    /// <summary>
    /// Null text gives a single empty line. Line endings are normalised first, so "\r\n" counts as
    /// one break.
    /// </summary>
    private static string[] GetLines(Label label)
        => ((label.Text ?? string.Empty).ReplaceLineEndings("\n")).Split('\n');
}
