/*
 * Draws two side-by-side views of a CPU package, the front in the left cell and the back in the
 * right, each with a caption strip above and below. Paint splits the area into two equal cells,
 * fits a package of shape-dependent aspect ratio into each, and calls DrawPackage once per side.
 * DrawPackage fills the substrate, then hands off to local Front or Reverse routines. These
 * compose lids, labels, contact grids, small parts, screws and tabs from shared brushes and pens,
 * placed through helpers that map percentages of the board to device coordinates. Smoothing and
 * text-rendering settings are changed only for the drawing and restored afterwards.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Paints an approximate mechanical drawing of the selected CPU package.
/// </summary>
internal static class CpuPackagePainter
{
    /// <summary>
    /// Only the width and height of bounds are used: the left cell starts at x 0 and the top
    /// captions at y 0, so drawing lands at the Graphics origin rather than at bounds.Location.
    /// </summary>
    internal static void Paint(Graphics g, Rectangle bounds, RendarenCpuPackage cpu, ThemePalette palette)
    {
        // Areas too small for two cells and their captions draw nothing at all.
        if (bounds.Width < 40 || bounds.Height < 50) return;
        // Spacing and caption padding go through LogicalToDeviceUnits so the layout scales with
        // DPI.
        var spacing = cpu.LogicalToDeviceUnits(12);
        var caption = cpu.Font.Height + cpu.LogicalToDeviceUnits(6);
        // Two equal cells share the width minus the gap; for example, a width of 412 with spacing
        // 12 gives cells 200 wide.
        var cell = (bounds.Width - spacing) / 2f;
        // Draws one centered line per cell-wide strip, with an ellipsis when the text is too long;
        // NoPrefix keeps '&' literal instead of making it a mnemonic.
        void Caption(string text, float left, float top, Color color)
            => TextRenderer.DrawText(g, text, cpu.Font, Rectangle.Round(new RectangleF(left, top, cell, caption)), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        // This is the vertical band left for the package after the top and bottom caption strips.
        var available = bounds.Height - 2 * caption;
        // Visual package aspect ratios (width relative to height).
        float aspect = cpu.Shape switch
        {
            CpuPackageShape.Rectangular => 0.82f,
            CpuPackageShape.XeonScalable or CpuPackageShape.XeonLarge => 0.74f,
            CpuPackageShape.XeonMax => 0.69f,
            CpuPackageShape.EpycSp3 or CpuPackageShape.EpycSp6 or CpuPackageShape.Threadripper => 1.29f,
            CpuPackageShape.EpycSp5 => 0.955f,
            CpuPackageShape.ItaniumPac418 => 1.9f,
            CpuPackageShape.ItaniumPac611 => 1.8648986f,
            CpuPackageShape.ItaniumLga1248 => 1.12f,
            CpuPackageShape.Cartridge => 2.2f,
            _ => 1f,
        };
        // Height is limited both by the band (minus a 5-unit margin) and by the cell width (minus
        // 8) divided by the aspect. With device units equal to logical ones, available 300, cell
        // 200 and aspect 1.29 give min(295, 148.8) = 148.8 high and 192 wide.
        var height = Math.Min(available - cpu.LogicalToDeviceUnits(5), (cell - cpu.LogicalToDeviceUnits(8)) / aspect);
        var width = height * aspect;
        // A degenerate package skips drawing, before any Graphics state is changed.
        if (height < 8 || width < 8) return;
        // These settings are saved so the finally block can restore them even if drawing throws.
        var oldSmoothing = g.SmoothingMode;
        var oldText = g.TextRenderingHint;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // Panel colors are resolved once and shared by both sides.
        var c = palette.ResolveDevicePanel();
        try
        {
            for (var side = 0; side < 2; side++)
            {
                // The back view starts one cell plus the gap to the right.
                var left = side * (cell + spacing);
                // The board is centered horizontally in its cell and vertically in the band below
                // the top caption.
                var board = new RectangleF(left + (cell - width) / 2f, caption + (available - height) / 2f, width, height);
                Caption(side == 0 ? UiStrings.Cpu_Front : UiStrings.Cpu_Back, left, 0, palette.Text);
                DrawPackage(g, board, cpu, c, palette.Surface, side == 1);
                // Each contact style maps to a short family name; any value not listed falls back
                // to the localized unknown-package text.
                var style = cpu.ContactStyle switch { CpuContactStyle.LandGrid => "LGA", CpuContactStyle.PinGrid => "PGA", CpuContactStyle.BallGrid or CpuContactStyle.MobileBall => "BGA", CpuContactStyle.EdgeConnector => "Slot", _ => UiStrings.Cpu_UnknownPackage };
                var modelText = cpu.ModelReference ? UiStrings.Cpu_ModelReference : cpu.Socket;
                // The front caption shows the socket or the model-reference text. The back shows
                // the style plus a positive contact count, e.g. LandGrid with 1200 contacts gives
                // "LGA · 1200", or the style alone when the count is zero.
                var caption2 = side == 0
                    ? modelText
                    : cpu.NominalContacts > 0 ? $"{style} · {cpu.NominalContacts}" : style;
                Caption(caption2, left, bounds.Height - caption, palette.Muted);
            }
        }
        finally { g.SmoothingMode = oldSmoothing; g.TextRenderingHint = oldText; }
    }

    /// <summary>
    /// Fills and outlines the substrate, adds side feet, then draws either the front or the back.
    /// The back flag also moves the pin-1 marker and the power tab to the right edge.
    /// </summary>
    private static void DrawPackage(Graphics g, RectangleF board, RendarenCpuPackage cpu, DevicePanelColors c, Color background, bool back)
    {
        // One hundredth of the shorter board side; stroke widths and label font sizes scale from
        // it.
        var unit = Math.Min(board.Width, board.Height) / 100f;
        // Maps percentages of the board to device coordinates. For a 100×150 board at (10,20),
        // R(10,20,50,50) gives x 20, y 50, width 50, height 75.
        RectangleF R(float x, float y, float w, float h) => new(
            board.Left + board.Width * x / 100f, board.Top + board.Height * y / 100f,
            board.Width * w / 100f, board.Height * h / 100f);
        // Every brush and pen here is disposed at the end of DrawPackage, after all local routines
        // have used it.
        using var gold = new LinearGradientBrush(board, c.Top, c.Bottom, 80);
        using var frame = new Pen(c.Border, Math.Max(1f, unit * .7f));
        using var accent = new SolidBrush(c.Highlight);
        using var dark = new SolidBrush(c.Bottom);
        using var bg = new SolidBrush(background);
        using var muted = new SolidBrush(c.Muted);
        using var lightEdge = new Pen(c.MetalLight, Math.Max(.6f, unit * .35f));
        // The substrate is an octagon whose corners are clipped by 1% of each side.
        using var outline = Polygon(board, (.01f, 0), (.99f, 0), (1, .01f), (1, .99f), (.99f, 1), (.01f, 1), (0, .99f), (0, .01f));
        g.FillPath(gold, outline); g.DrawPath(frame, outline);
        // Server shapes get two pairs of feet, a notched lid outline and extra rows of parts.
        var server = cpu.Shape is CpuPackageShape.XeonScalable or CpuPackageShape.XeonLarge or CpuPackageShape.XeonMax or CpuPackageShape.EpycSp3 or CpuPackageShape.EpycSp5 or CpuPackageShape.EpycSp6 or CpuPackageShape.Threadripper;
        var pac = cpu.Shape is CpuPackageShape.ItaniumPac418 or CpuPackageShape.ItaniumPac611;
        // Feet are skipped for PAC, Rectangular, MobileDie and CeramicPga shapes. Server shapes
        // get pairs at 17% and 77% of the height; the rest get one pair at 28%.
        if (!pac && cpu.Shape is not (CpuPackageShape.Rectangular or CpuPackageShape.MobileDie or CpuPackageShape.CeramicPga))
        {
            foreach (var y in server ? new[] { (float)17, 77 } : new[] { (float)28 })
                foreach (var right in new[] { false, true })
                {
                    // Each foot is 2.5% wide at the left or right edge, filled with the background
                    // color and outlined with the frame pen.
                    var foot = R(right ? 97.5f : 0, y, 2.5f, server ? 6 : 5);
                    g.FillRectangle(bg, foot); g.DrawRectangle(frame, foot.X, foot.Y, foot.Width, foot.Height);
                }
        }
        if (back) Reverse(); else Front();
        // Pin 1 marker near inserted lower left edge.
        var tri = R(back ? 94 : 2, 94, 4, 4);
        // The triangle's right angle sits at the lower left of its 4% box.
        g.FillPolygon(accent, [new PointF(tri.Left, tri.Bottom), new PointF(tri.Right, tri.Bottom), new PointF(tri.Left, tri.Top)]);

        // Vertices are fractions from 0 to 1 of r; callers own the returned path and dispose it.
        GraphicsPath Polygon(RectangleF r, params (float X, float Y)[] vertices)
        {
            var path = new GraphicsPath();
            path.AddPolygon(vertices.Select(p => new PointF(r.Left + p.X * r.Width, r.Top + p.Y * r.Height)).ToArray());
            return path;
        }
        void Front()
        {
            // Cartridges get a dark body, text and edge contacts, then return early so no lid is
            // drawn.
            if (cpu.Shape == CpuPackageShape.Cartridge)
            {
                var body = R(3, 4, 94, 83);
                g.FillRectangle(dark, body);
                Label(cpu.Vendor, R(10, 17, 78, 18), 12, true, c.Text);
                Label(cpu.ProductLine, R(10, 41, 78, 17), 10, true, c.Text);
                Label(cpu.Text, R(10, 61, 78, 15), 7, false, c.Text);
                EdgeContacts();
                Screw(6, 10); Screw(94, 10);
                return;
            }
            // These shapes show a bare die block in place of a lid, with parts columns on either
            // side.
            if (cpu.Shape is CpuPackageShape.MobileDie or CpuPackageShape.CeramicPga)
            {
                var die = R(29, 30, 42, 35);
                using var dieBrush = new LinearGradientBrush(die, c.Bottom, c.MetalDark, 45);
                g.FillRectangle(dieBrush, die); g.DrawRectangle(lightEdge, die.X, die.Y, die.Width, die.Height);
                Label(cpu.Vendor + " " + cpu.ProductLine, R(8, 8, 84, 14), 8, true, c.Text);
                Label(cpu.Text, R(8, 73, 84, 16), 7, false, c.Text);
                SmallParts(8, 28, 3, 8); SmallParts(82, 28, 3, 8);
                return;
            }
            // IHS package. Its physical lid is normally smaller than the LGA/PGA
            // substrate; for PAC show the mounting wing holes on the substrate.
            var lid = cpu.Shape == CpuPackageShape.ItaniumPac611 ? R(27, 6, 47, 88)
                : cpu.Shape == CpuPackageShape.ItaniumPac418 ? R(3, 5, 94, 90)
                : cpu.Shape is CpuPackageShape.EpycSp3 or CpuPackageShape.EpycSp6 or CpuPackageShape.Threadripper ? R(7, 13, 86, 74)
                : cpu.Shape == CpuPackageShape.EpycSp5 ? R(9, 8, 82, 84) : R(9, 8, 82, 84);
            // Works like R, but the percentages are relative to the lid, so labels follow its
            // size.
            RectangleF L(float x, float y, float w, float h) => new(lid.Left + lid.Width * x / 100f, lid.Top + lid.Height * y / 100f,
                lid.Width * w / 100f, lid.Height * h / 100f);
            // The Am5 outline has notches 9% deep in each side. Server outlines are indented 4%
            // between 32% and 68% of the height; the others are octagons with 6% corners.
            using var shape = cpu.Shape == CpuPackageShape.Am5 ? Polygon(lid,
                    (.07f, 0), (.24f, 0), (.24f, .09f), (.4f, .09f), (.4f, 0), (.6f, 0), (.6f, .09f), (.76f, .09f), (.76f, 0), (.93f, 0),
                    (1, .07f), (1, .24f), (.91f, .24f), (.91f, .4f), (1, .4f), (1, .6f), (.91f, .6f), (.91f, .76f), (1, .76f), (1, .93f),
                    (.93f, 1), (.76f, 1), (.76f, .91f), (.6f, .91f), (.6f, 1), (.4f, 1), (.4f, .91f), (.24f, .91f), (.24f, 1), (.07f, 1),
                    (0, .93f), (0, .76f), (.09f, .76f), (.09f, .6f), (0, .6f), (0, .4f), (.09f, .4f), (.09f, .24f), (0, .24f), (0, .07f))
                : server ? Polygon(lid, (.07f, 0), (.93f, 0), (1, .08f), (1, .27f), (.96f, .32f), (.96f, .68f), (1, .73f), (1, .92f), (.93f, 1), (.07f, 1), (0, .92f), (0, .73f), (.04f, .68f), (.04f, .32f), (0, .27f), (0, .08f))
                : Polygon(lid, (.06f, 0), (.94f, 0), (1, .06f), (1, .94f), (.94f, 1), (.06f, 1), (0, .94f), (0, .06f));
            // The four-stop blend alternates dark and light across the lid at 30 degrees.
            using var lidGradient = new LinearGradientBrush(lid, c.MetalDark, c.MetalLight, 30)
            {
                InterpolationColors = new ColorBlend { Positions = [0, .3f, .62f, 1], Colors = [c.MetalDark, c.MetalLight, c.MetalDark, c.MetalLight] }
            };
            g.FillPath(lidGradient, shape); g.DrawPath(lightEdge, shape);
            // The clip is intersected with the lid outline so the shading lines stay inside it;
            // Restore must follow before labels draw, or they would be clipped too.
            var save = g.Save(); g.SetClip(shape, System.Drawing.Drawing2D.CombineMode.Intersect);
            using (var lineShade = new Pen(Color.FromArgb(20, c.MetalDark), Math.Max(.4f, unit * .15f)))
                for (var y = lid.Top; y < lid.Bottom; y += Math.Max(2, unit * 1.1f)) g.DrawLine(lineShade, lid.Left, y, lid.Right, y);
            g.Restore(save);
            // AMD matches in any case, is printed uppercase and one size larger; other vendors are
            // lowercased.
            var amd = cpu.Vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase);
            Label(amd ? "AMD" : cpu.Vendor.ToLowerInvariant(), L(13, 16, 74, 17), amd ? 14 : 12, true, c.Engraving);
            // Product lines longer than 15 characters start at size 8 instead of 11.
            Label(cpu.ProductLine, L(13, 38, 75, 22), cpu.ProductLine.Length > 15 ? 8 : 11, true, c.Engraving);
            Label(cpu.Text, L(13, 62, 75, 14), 7, false, c.Engraving);
            if (cpu.Markings.Length > 0) Label(cpu.Markings, L(13, 79, 75, 13), 5, false, c.Engraving);
            if (!pac) SmallParts(2, 34, 2, 7);
            if (server) { SmallParts(22, 3, 8, 1); SmallParts(64, 93, 6, 1); }
            if (cpu.Shape == CpuPackageShape.Am5)
            {
                SmallParts(33, 2, 3, 1); SmallParts(2, 56, 1, 3); SmallParts(94, 29, 1, 3); SmallParts(53, 94, 3, 1);
            }
            // PAC lids get four corner screws at 7% and 93% across and 11% and 89% down, plus a
            // power tab.
            if (pac)
            {
                foreach (var x in new[] { (float)7, 93 }) foreach (var y in new[] { (float)11, 89 }) Screw(x, y);
                if (cpu.Shape == CpuPackageShape.ItaniumPac418) { Screw(30, 11); Screw(70, 89); }
                else { SmallParts(8, 21, 2, 5); SmallParts(80, 12, 2, 2); }
                PowerTab();
            }
        }
        void Reverse()
        {
            // Edge-connector backs show the contact row, four dark blocks at 22% steps, and a row
            // of parts.
            if (cpu.ContactStyle == CpuContactStyle.EdgeConnector)
            {
                EdgeContacts();
                for (var i = 0; i < 4; i++)
                {
                    var r = R(10 + i * 22, 25, 17, 40);
                    g.FillRectangle(dark, r); g.DrawRectangle(frame, r.X, r.Y, r.Width, r.Height);
                }
                SmallParts(10, 12, 12, 1);
                return;
            }
            // MobileBall backs show only a block of small parts and no contact field.
            if (cpu.ContactStyle == CpuContactStyle.MobileBall) { SmallParts(35, 35, 4, 4); return; }
            if (cpu.Shape == CpuPackageShape.ItaniumPac611)
            {
                ContactField(R(31, 18, 38, 64), false);
                PowerTab();
                SmallParts(77, 20, 2, 5);
                return;
            }
            if (cpu.Shape == CpuPackageShape.ItaniumPac418)
            {
                ContactField(R(20, 19, 25, 63), false);
                ContactField(R(56, 19, 25, 63), false);
                foreach (var x in new[] { (float)7, 93 }) foreach (var y in new[] { (float)11, 89 }) Screw(x, y);
                SmallParts(47, 30, 1, 5);
                PowerTab();
                return;
            }
            // EPYC socket contacts are separate banks with gaps.
            if (cpu.Shape is CpuPackageShape.EpycSp3 or CpuPackageShape.EpycSp6 or CpuPackageShape.Threadripper)
            {
                // Four banks, each 42%×40%, are drawn in a 2×2 layout with gaps between them.
                foreach (var x in new[] { (float)5, 53 })
                    foreach (var y in new[] { (float)6, 54 })
                        ContactField(R(x, y, 42, 40), false);
                SmallParts(47, 26, 1, 7); SmallParts(24, 47, 8, 1);
                return;
            }
            if (cpu.Shape is CpuPackageShape.XeonMax or CpuPackageShape.EpycSp5)
            {
                // Six banks, each 42%×27%, are drawn in two columns of three.
                foreach (var x in new[] { (float)5, 53 })
                    foreach (var y in new[] { (float)5, 36, 67 })
                        ContactField(R(x, y, 42, 27), false);
                SmallParts(47, 25, 1, 8);
                return;
            }
            if (cpu.Shape is CpuPackageShape.XeonScalable or CpuPackageShape.XeonLarge)
            {
                ContactField(R(5, 5, 38, 90), false); ContactField(R(57, 5, 38, 90), false);
                SmallParts(46, 18, 2, 11);
                return;
            }
            // Other packages get one field with an empty island in the middle.
            ContactField(R(6, 6, 88, 88), true);
            if (cpu.ContactStyle is CpuContactStyle.LandGrid or CpuContactStyle.BallGrid) SmallParts(39, 36, 3, 5);
        }
        void ContactField(RectangleF r, bool island)
        {
            // Pitch is at least 3 logical units or 1/53 of the shorter board side. For a
            // 148.8-wide board, 148.8/53 ≈ 2.81, so the 3-unit floor wins at 96 DPI, and an 88%
            // field (130.9) gets 43 columns.
            var pitch = Math.Max(cpu.LogicalToDeviceUnits(3), Math.Min(board.Width, board.Height) / 53);
            // At least two columns and rows are kept even when the field is tiny.
            var columns = Math.Max(2, (int)(r.Width / pitch));
            var rows = Math.Max(2, (int)(r.Height / pitch));
            // Cell size is recomputed from the whole counts so the grid spans r exactly.
            var x0 = r.Width / columns;
            var y0 = r.Height / rows;
            var diameter = Math.Min(x0, y0) * .55f;
            using var hole = new Pen(c.Border, Math.Max(.5f, unit * .4f));
            for (var row = 0; row < rows; row++)
                for (var column = 0; column < columns; column++)
                {
                    // The island skips cells within 18% of the column count and 23% of the row
                    // count from the center. With 43 columns the center is 21, so columns 14 to 28
                    // are skipped.
                    if (island && Math.Abs(column - (columns - 1) / 2f) < columns * .18f
                        && Math.Abs(row - (rows - 1) / 2f) < rows * .23f) continue;
                    // Pin grids leave the top-left 2×2 cells empty.
                    if (cpu.ContactStyle == CpuContactStyle.PinGrid && column < 2 && row < 2) continue;
                    var x = r.Left + (column + .5f) * x0;
                    var y = r.Top + (row + .5f) * y0;
                    // The pin stroke is drawn first so the contact disc covers its end.
                    if (cpu.ContactStyle == CpuContactStyle.PinGrid)
                        g.DrawLine(hole, x - diameter * .25f, y + diameter * .55f, x, y);
                    // Lands are flattened to 80% height; pins and balls are round, and balls get a
                    // small highlight ring.
                    if (cpu.ContactStyle == CpuContactStyle.LandGrid)
                        g.FillEllipse(accent, x - diameter / 2, y - diameter * .4f, diameter, diameter * .8f);
                    else
                    {
                        g.FillEllipse(accent, x - diameter / 2, y - diameter / 2, diameter, diameter);
                        if (cpu.ContactStyle == CpuContactStyle.BallGrid)
                            g.DrawEllipse(lightEdge, x - diameter * .2f, y - diameter * .25f, diameter * .35f, diameter * .35f);
                    }
                }
        }
        // Draws a grid of components at 3.2% horizontal and 4% vertical steps. Each is 2%×2.4%,
        // with muted end caps on 22% of its width and a light top edge.
        void SmallParts(float x, float y, int cols, int rows)
        {
            for (var r = 0; r < rows; r++)
                for (var col = 0; col < cols; col++)
                {
                    var p = R(x + col * 3.2f, y + r * 4, 2, 2.4f);
                    g.FillRectangle(dark, p); g.DrawLine(lightEdge, p.Left, p.Top, p.Right, p.Top);
                    g.FillRectangle(muted, p.Left, p.Top, p.Width * .22f, p.Height);
                    g.FillRectangle(muted, p.Right - p.Width * .22f, p.Top, p.Width * .22f, p.Height);
                }
        }
        // The screw is centered on (x, y) in board percent.
        void Screw(float x, float y) { var r = R(x - 1.6f, y - 2.2f, 3.2f, 4.4f); g.FillEllipse(dark, r); g.DrawEllipse(lightEdge, r); }
        // The tab is 6% wide at the left edge on the front and the right edge on the back. Its 12
        // bars step 4% from 26% down, so the last bar starts at 70%.
        void PowerTab()
        {
            var r = R(back ? 94 : 0, 24, 6, 52); g.FillRectangle(dark, r);
            for (var i = 0; i < 12; i++) { var d = R(back ? 95 : 0, 26 + i * 4, 5, 1.5f); g.FillRectangle(accent, d); }
        }
        // Fifty-two slots step 1.78% from 4%. Skipping indices 14 and 15 leaves a gap, so 50
        // contacts are drawn, and the last ends near 95.9%.
        void EdgeContacts() { for (var i = 0; i < 52; i++) { if (i is 14 or 15) continue; var p = R(4 + i * 1.78f, 90, 1.1f, 8); g.FillRectangle(accent, p); } }
        // Fits text into the box by shrinking the font until the wrapped text fits, then draws it
        // with ellipsis trimming.
        void Label(string text, RectangleF at, float size, bool bold, Color color)
        {
            // Empty text or boxes under 2 pixels are skipped entirely.
            if (text.Length == 0 || at.Width < 2 || at.Height < 2) return;
            using var f = new SolidBrush(color);
            using var style = new StringFormat
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Near,
                Trimming = StringTrimming.EllipsisCharacter
            };
            // The start size is unit×size, capped at 75% of the box height, with a floor of 1.
            // With unit 1.49 and size 12 it is 17.9; a 25-high box caps at 18.75, so 17.9 stays.
            var fontSize = Math.Max(1f, Math.Min(unit * size, at.Height * .75f));
            // Each pass shrinks the size by 15% until the text, wrapped to the box width with
            // unlimited height, fits, or the size reaches 1.
            while (fontSize > 1)
            {
                using var candidate = new Font(cpu.Font.FontFamily, fontSize, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                if (g.MeasureString(text, candidate, new SizeF(at.Width, 10000), style).Height <= at.Height) break;
                fontSize = Math.Max(1f, fontSize * .85f);
            }
            // A fresh font is built because each candidate is disposed inside the loop.
            using var font = new Font(cpu.Font.FontFamily, fontSize, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            g.DrawString(text, font, f, at, style);
        }
    }
}
