/*
 * Lays out the visible items of a tool strip along one row of text cells. Each item's width comes
 * from its kind or its text. Any leftover width is shared among spring status labels. Left-aligned
 * items are then placed from the left edge and right-aligned items from the right edge.
 */
using System.Windows.Forms;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal static class ToolStripLayout
{
    private const int ProgressBarWidth = 14;

    public static List<(ToolStripItem Item, int Left, int Width)> Arrange(ToolStrip strip, int width)
    {
        var items = strip.Items.Cast<ToolStripItem>().Where(item => item.Available).ToArray();
        var widths = Array.ConvertAll(items, measure);
        int[] springs = Enumerable.Range(0, items.Length)
            .Where(i => items[i] is ToolStripStatusLabel { Spring: true }).ToArray();

        // Leftover cells are split as evenly as integers allow, and later springs get the larger
        // share: 7 cells over 2 springs gives 3, then 4. When the items already fill or overflow
        // the width, the remainder is not positive and no spring grows.
        int remainder = width - widths.Sum();
        for (int part = 0; part < springs.Length && remainder > 0; part++)
        {
            int extra = remainder / (springs.Length - part);
            widths[springs[part]] += extra;
            remainder -= extra;
        }

        var placed = new List<(ToolStripItem, int, int)>(items.Length);
        int left = 0;
        int rightmost = width;
        for (int i = 0; i < items.Length; i++)
            if (items[i].Alignment == ToolStripItemAlignment.Right)
            {
                // Right-aligned items stack leftward in item order, so the first of them ends up
                // rightmost.
                rightmost -= widths[i];
                placed.Add((items[i], rightmost, widths[i]));
            }
            else
            {
                placed.Add((items[i], left, widths[i]));
                left += widths[i];
            }
        return placed;
    }

    private static int measure(ToolStripItem item) => item switch
    {
        ToolStripSeparator => 1,
        ToolStripProgressBar => ProgressBarWidth,
        _ => MnemonicText.Parse(item.Text, useMnemonic: item is not ToolStripStatusLabel).Text.Length + 2,
    };
}
