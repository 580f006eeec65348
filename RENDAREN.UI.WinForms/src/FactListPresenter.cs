/*
 * Draws a list of facts as one-line terminal rows with a label column, an optional status dot and
 * a value, and tracks which fact is selected in each list. The base presenter gets rows from
 * Items, asks Selection for the current key, and calls Select and PaintItem for each row. The
 * selected fact is recorded per list so that Ctrl+C in PreviewKey can copy that fact's value. When
 * nothing is selected, Ctrl+C copies the list's own CopyText result instead.
 */
using System.Runtime.InteropServices;
using TextForms.Presenters;
using TextForms.Terminal;

namespace RENDAREN.UI.WinForms;

internal sealed class FactListPresenter :
    RendarenItemsPresenter<RendarenFactList>
{
    /// <summary>
    /// Keyed by list control, so one presenter can serve several lists; entries are only added by
    /// Select and removed by Dispose.
    /// </summary>
    private readonly Dictionary<RendarenFactList, RendarenFact> selected = [];

    protected override IReadOnlyList<RendarenTerminalItem> Items(RendarenFactList control) =>
        [..control.Facts.Select(fact => new RendarenTerminalItem(fact, fact.Label, fact.Value))];

    protected override object? Selection(RendarenFactList control) => selected.GetValueOrDefault(control);

    protected override void Select(RendarenFactList control, RendarenTerminalItem item) {
        // Item keys are the facts themselves, as built in Items.
        var fact = (RendarenFact)item.Key!;
        selected[control] = fact;
        control.SelectTerminalFact(fact);
    }

    protected override void PaintItem(
        RendarenFactList control,
        RendarenTerminalItem item,
        Canvas canvas,
        PaintContext context,
        CellStyle style,
        bool active) {
        var fact = (RendarenFact)item.Key!;
        canvas.Fill(' ', style);
        const int valueIndent = 1;
        // The label column is half the canvas, but at least 1 and no wider than the longest label
        // plus 2. For example, with a 30-cell canvas and a 10-character longest label, the width
        // is min(max(1, 15), 12) = 12.
        var labelWidth = Math.Min(
            Math.Max(valueIndent, canvas.Size.Width / 2),
            control.Facts.Max(value => value.Label.Length) + 2);
        var font = control.FontForCell(fact, 0);
        var labelStyle = style with {
            Foreground = control.ForegroundForCell(fact, 0, style.Foreground),
            Attributes = style.Attributes | FontTextStyle(font)
        };
        if (!active) labelStyle = labelStyle with { Foreground = context.Theme.DisabledText };
        // The label is cut to labelWidth - 1 characters, so at least one blank cell separates it
        // from what follows.
        canvas.DrawText(0, 0, fact.Label.AsSpan(0, Math.Min(fact.Label.Length, Math.Max(0, labelWidth - 1))), labelStyle);
        var status = fact.Status ?? control.ColorForCell(fact, 1);
        // A status dot takes the cell at labelWidth plus one space, which pushes the value 2 cells
        // right.
        if (status is { } color) {
            canvas.Set(labelWidth, 0, '●', style with { Foreground = TerminalColor.Rgb(color.R, color.G, color.B) });
            labelWidth += 2;
        }
        var value = fact.Value;
        // Cuts an over-long value so it ends in an ellipsis within the remaining width. For
        // example, with 12 free cells, a 15-character value becomes its first 11 characters plus
        // "…".
        if (value.Length > Math.Max(0, canvas.Size.Width - labelWidth) &&
            Math.Max(0, canvas.Size.Width - labelWidth) is int max and > 0)
            value = value[..Math.Max(0, max - 1)] + "…";
        font = control.FontForCell(fact, 1);
        style = style with { Foreground = control.ForegroundForCell(fact, 1, style.Foreground) };
        if (fact.Emphasis) style = style with { Attributes = style.Attributes | TextAttributes.Bold };
        canvas.DrawText(labelWidth, 0, value, style with { Attributes = style.Attributes | FontTextStyle(font) });
    }

    public override bool PreviewKey(Control control, Keys keyData) {
        // Ctrl+C is always consumed, even when there is nothing to copy or the clipboard call
        // fails.
        if (keyData == (Keys.C | Keys.Control)) {
            var list = (RendarenFactList)control;
            var text = selected.TryGetValue(list, out var fact) ? fact.Value : list.CopyText();
            try {
                if (text.Length > 0) Clipboard.SetText(text);
            } catch (ExternalException) {
            }
            return true;
        }
        return base.PreviewKey(control, keyData);
    }

    public override void Dispose() {
        selected.Clear();
        base.Dispose();
    }
}
