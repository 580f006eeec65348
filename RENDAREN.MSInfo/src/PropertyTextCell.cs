/*
 * A grid text cell that, when its style asks for wrapping, sizes and draws its own text so long
 * values wrap across the whole cell height. Without wrapping, sizing and painting both fall back
 * to the base cell. GetPreferredSize and Paint use the same 8-pixel total padding (4 per side), so
 * the height the grid reserves matches the area the text is later drawn into.
 */
namespace RENDAREN.MSInfo;

using System.Drawing;
using System.Windows.Forms;

public class PropertyTextCell : DataGridViewTextBoxCell
    {
        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            // Cells that don't wrap keep the stock single-line size.
            if (cellStyle.WrapMode != DataGridViewTriState.True)
                return base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);

            const int horizontalPadding = 8;
            // The width comes from the layout constraint when the grid supplies one. Otherwise it
            // is the column width, or 200 when the cell has no owning column. Example: constraint
            // 0 and column width 300 give 300 available, so the text is measured at 292.
            int availableWidth = constraintSize.Width > 0
                ? constraintSize.Width
                : OwningColumn?.Width ?? 200;
            // The floor of 20 keeps the measuring width usable in very narrow columns. Example: 10
            // available gives 20, and the returned width is 28.
            var textWidth = Math.Max(20, availableWidth - horizontalPadding);
            string text = Convert.ToString(GetValue(rowIndex)) ?? "";
            // An empty value is measured as one space, so an empty row still gets one line of
            // height instead of none.
            SizeF size = graphics.MeasureString(
                text.Length == 0 ? " " : text,
                cellStyle.Font ?? DataGridView.Font,
                textWidth,
                StringFormat.GenericDefault);

            // Grid measurements use whole pixels. Fractional text height can make
            // the last wrapped line overflow the clipped cell and look cut off.
            return new Size(
                textWidth + horizontalPadding,
                (int)Math.Ceiling(size.Height) + horizontalPadding);
        }

        protected override void Paint(
            Graphics graphics,
            Rectangle clipBounds,
            Rectangle cellBounds,
            int rowIndex,
            DataGridViewElementStates cellState,
            object? value,
            object? formattedValue,
            string? errorText,
            DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle,
            DataGridViewPaintParts paintParts)
        {
            // This is the same wrap test as in GetPreferredSize, so sizing and drawing always take
            // the same branch.
            if (cellStyle.WrapMode != DataGridViewTriState.True)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState,
                    value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }

            // Paint everything except text; the text is drawn below so that it
            // wraps across the full cell height.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState,
                value, formattedValue, errorText, cellStyle, advancedBorderStyle,
                paintParts & ~DataGridViewPaintParts.ContentForeground);

            // When the caller did not ask for the content foreground, background and borders are
            // already done and there is no text to draw.
            if ((paintParts & DataGridViewPaintParts.ContentForeground) == 0)
                return;

            // The 4-pixel inset on each side matches the 8-pixel padding used when sizing. Width
            // and height are clamped to 1 so a collapsed cell still gives a valid rectangle.
            RectangleF textBounds = new(
                cellBounds.X + 4,
                cellBounds.Y + 4,
                Math.Max(1, cellBounds.Width - 8),
                Math.Max(1, cellBounds.Height - 8));

            using SolidBrush brush = new(
                (cellState & DataGridViewElementStates.Selected) != 0
                    ? cellStyle.SelectionForeColor
                    : cellStyle.ForeColor);

            // Restoring the saved state afterwards keeps this cell's clip from affecting whatever
            // is painted next with the same Graphics.
            var previousState = graphics.Save();
            // Text that overflows is clipped to the part of this cell that is being repainted.
            graphics.SetClip(Rectangle.Intersect(clipBounds, cellBounds));
            graphics.DrawString(
                Convert.ToString(formattedValue) ?? "",
                cellStyle.Font ?? DataGridView.Font,
                brush,
                textBounds,
                StringFormat.GenericDefault);
            graphics.Restore(previousState);
        }
    }
