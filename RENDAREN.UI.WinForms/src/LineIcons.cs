/*
 * Draws the program's icons from a 16-by-16 design grid, either as thin outline glyphs or as
 * filled multicolour "accent" versions. For both, a glyph that RendarenIcons can supply under the
 * key "glyph." plus the lowercased enum name is used first. Otherwise a centred square inside the
 * bounds is mapped onto the grid and the shapes are drawn there. Paint holds the outline geometry
 * once, behind IconCanvas, so Draw (GDI+ through GdiIconCanvas) and ToSvg (SvgIconCanvas) share
 * it. Every GDI+ path saves the Graphics state and restores it in a finally block, so the caller's
 * transform and smoothing settings come back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RENDAREN.UI.WinForms
{
    /// <summary>
    /// Draws consistent vector icons with GDI+ so they stay sharp at high DPI,
    /// scale with control metrics and never depend on emoji glyph availability.
    /// </summary>
    public static class LineIcons
    {
        /// <summary>
        /// Builds the lookup key for RendarenIcons from the enum name, e.g. LineIcon.Home gives
        /// "glyph.home"; renaming an enum member therefore changes which registered glyph is found.
        /// </summary>
        public static string Key(LineIcon icon) =>
            "glyph." + icon.ToString().ToLowerInvariant();

        /// <summary>
        /// Renders <paramref name="icon"/> in <paramref name="color"/> inside
        /// <paramref name="bounds"/>.
        /// </summary>
        public static void Draw(Graphics graphics, LineIcon icon, RectangleF bounds, Color color)
        {
            // Leaving early on an empty or negative size matters below: scale would be zero or
            // negative, making the pen width 24/scale infinite and the scale transform degenerate.
            if (icon == LineIcon.None || bounds.Width <= 0 || bounds.Height <= 0)
                return;

            // When RendarenIcons reports that it drew the icon, the built-in outline is skipped
            // entirely.
            if (RendarenIcons.TryDraw(graphics, Key(icon), bounds, color))
                return;

            // Saved so the mode and transform changes below never leak to the caller; Restore in
            // finally runs even if painting throws.
            var state = graphics.Save();
            try
            {
                // The shorter side keeps the icon square, and the translation centres it, e.g.
                // bounds 40×24 give scale 24 and shift x by (40-24)/2 = 8 and y by 0.
                var scale = Math.Min(bounds.Width, bounds.Height);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.TranslateTransform(
                    bounds.X + (bounds.Width - scale) / 2f,
                    bounds.Y + (bounds.Height - scale) / 2f);
                // From here on one grid unit is scale/16 pixels, e.g. 1.5 px for scale 24, so all
                // coordinates in Paint are in 0–16 grid units.
                graphics.ScaleTransform(scale / 16f, scale / 16f);

                // The width is in grid units and is scaled by the transform: 24/scale units times
                // scale/16 gives 1.5 device pixels for any scale up to 24 (scale 16 gives 1.5
                // units, 1.5 px). Above 24 the floor of 1 unit wins and the stroke grows with
                // size, e.g. scale 48 gives 1 unit = 3 px.
                using var pen = new Pen(color, Math.Max(1f, 24f / scale))
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                    LineJoin = LineJoin.Round
                };
                // Used only by Paint's Dot helper for small filled circles.
                using var brush = new SolidBrush(color);
                Paint(new GdiIconCanvas(graphics), icon, pen, brush);
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Draws the filled, coloured variant of an icon. The registered glyph is asked for with
        /// null instead of a colour; if none is drawn, a hand-built version is painted for a set of
        /// icons, and the dark flag picks lighter tones for Home, Settings, List and Monitor.
        /// accent is used only by the fallback at the default branch.
        /// </summary>
        public static void DrawAccent(Graphics graphics, LineIcon icon, RectangleF bounds, Color accent, bool dark)
        {
            // The None check keeps the key "glyph.none" from being looked up; None then falls to
            // the default branch, where Draw returns at once.
            if (icon != LineIcon.None &&
                RendarenIcons.TryDraw(graphics, Key(icon), bounds, null))
            {
                return;
            }

            switch (icon)
            {
                case LineIcon.Home:
                    Canvas(graphics, bounds, g =>
                    {
                        using var path = new GraphicsPath();
                        // The roof apex is at (8, 1.4) and the eaves at y 7.6 reach out to 0.8 and
                        // 15.2, past the walls at 2.8 and 13.2, so one polygon gives roof overhang
                        // and body.
                        path.AddPolygon(new[]
                        {
                            new PointF(8f, 1.4f),
                            new PointF(15.2f, 7.6f),
                            new PointF(13.2f, 7.6f),
                            new PointF(13.2f, 14.5f),
                            new PointF(2.8f, 14.5f),
                            new PointF(2.8f, 7.6f),
                            new PointF(0.8f, 7.6f)
                        });
                        // The gradient band runs from y 1.4 to 1.4+13.1 = 14.5, the same top and
                        // bottom as the house polygon, so the full ramp spans the shape.
                        using var brush = Gradient(0f, 1.4f, 16f, 13.1f,
                            dark ? Color.FromArgb(201, 212, 227) : Color.FromArgb(111, 130, 158),
                            dark ? Color.FromArgb(151, 168, 192) : Color.FromArgb(70, 86, 110));
                        g.FillPath(brush, path);
                        using var door = new SolidBrush(dark ? Color.FromArgb(90, 104, 126) : Color.FromArgb(222, 230, 241));
                        // The door is centred (6.4 + 3.2/2 = 8) and sits on the base line (9.6 +
                        // 4.9 = 14.5).
                        g.FillRectangle(door, 6.4f, 9.6f, 3.2f, 4.9f);
                    });
                    break;
                case LineIcon.Star:
                    Canvas(graphics, bounds, g =>
                    {
                        // Ten points alternate between outer radius 7.2 (even i) and inner radius
                        // 3.1, stepping 36° from -90°, which points up because GDI+ y grows
                        // downward; i=0 is the top tip (8, 1.5) and the lower tips reach 8.7 +
                        // 7.2·sin 54° ≈ 14.5, matching the gradient's 1.5 to 14.5 span.
                        var points = new PointF[10];
                        for (var i = 0; i < 10; i++)
                        {
                            var angle = -Math.PI / 2 + i * Math.PI / 5d;
                            var radius = i % 2 == 0 ? 7.2f : 3.1f;
                            points[i] = new PointF(8f + radius * (float)Math.Cos(angle), 8.7f + radius * (float)Math.Sin(angle));
                        }
                        using var brush = Gradient(0f, 1.5f, 16f, 13f, Color.FromArgb(255, 214, 92), Color.FromArgb(245, 163, 0));
                        using var outline = new Pen(Color.FromArgb(214, 136, 0), 0.7f) { LineJoin = LineJoin.Round };
                        g.FillPolygon(brush, points);
                        g.DrawPolygon(outline, points);
                    });
                    break;
                case LineIcon.Settings:
                    Canvas(graphics, bounds, g =>
                    {
                        // Alternate fill leaves a region enclosed twice unfilled, so the ellipse
                        // added later to this same path becomes a hole in the gear rather than a
                        // filled disc.
                        using var path = new GraphicsPath(FillMode.Alternate);
                        var teeth = new System.Collections.Generic.List<PointF>();
                        // Each of the 8 teeth, 45° apart, adds four points: a root at radius 5.4
                        // at ±0.32 rad and a tip at radius 7.3 at ±0.18 rad. That yields 32
                        // points, and the narrower tips give each tooth tapered sides.
                        for (var i = 0; i < 8; i++)
                        {
                            var angle = i * Math.PI / 4d;
                            foreach (var (offset, radius) in new[] { (-0.32, 5.4f), (-0.18, 7.3f), (0.18, 7.3f), (0.32, 5.4f) })
                            {
                                teeth.Add(new PointF(
                                    8f + radius * (float)Math.Cos(angle + offset),
                                    8f + radius * (float)Math.Sin(angle + offset)));
                            }
                        }
                        path.AddPolygon(teeth.ToArray());
                        path.AddEllipse(5.7f, 5.7f, 4.6f, 4.6f);
                        using var brush = Gradient(0f, 0.7f, 16f, 14.6f,
                            dark ? Color.FromArgb(196, 205, 217) : Color.FromArgb(155, 166, 181),
                            dark ? Color.FromArgb(140, 152, 168) : Color.FromArgb(92, 104, 120));
                        g.FillPath(brush, path);
                    });
                    break;
                case LineIcon.Clock:
                    Canvas(graphics, bounds, g =>
                    {
                        // The clock face fades from white at the top to pale blue, and is ringed
                        // by a blue stroke.
                        using var brush = Gradient(1.5f, 1.5f, 13f, 13f, Color.White, Color.FromArgb(221, 234, 252));
                        using var ring = new Pen(Color.FromArgb(47, 123, 224), 1.4f);
                        using var hand = new Pen(Color.FromArgb(52, 67, 90), 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                        g.FillEllipse(brush, 1.6f, 1.6f, 12.8f, 12.8f);
                        g.DrawEllipse(ring, 1.6f, 1.6f, 12.8f, 12.8f);
                        // The hands form one polyline, from the 12 o'clock mark down to the centre
                        // and then out toward the lower right, so the round join draws the pivot.
                        g.DrawLines(hand, new[] { new PointF(8f, 4.6f), new PointF(8f, 8f), new PointF(10.6f, 9.6f) });
                    });
                    break;
                case LineIcon.Folder:
                    Canvas(graphics, bounds, g =>
                    {
                        using var back = new SolidBrush(Color.FromArgb(226, 160, 44));
                        // The back panel with its tab is filled first, and the front rounded
                        // rectangle (from y 6) then covers its lower part (down to y 8), leaving
                        // only the tab and a strip visible.
                        g.FillPolygon(back, new[] { new PointF(1.2f, 3.2f), new PointF(6.2f, 3.2f), new PointF(7.8f, 4.9f), new PointF(14.8f, 4.9f), new PointF(14.8f, 8f), new PointF(1.2f, 8f) });
                        using var path = RoundedRect(1.2f, 6f, 13.6f, 8.2f, 1.1f);
                        using var brush = Gradient(1.2f, 6f, 13.6f, 8.2f, Color.FromArgb(255, 222, 128), Color.FromArgb(246, 183, 55));
                        g.FillPath(brush, path);
                    });
                    break;
                case LineIcon.Pulse:
                    Canvas(graphics, bounds, g =>
                    {
                        using var path = new GraphicsPath();
                        // Four Béziers, each starting where the last ended, trace a heart: from
                        // the bottom tip (8, 14.6) up the left lobe to the notch at (8, 4.1), then
                        // over the right lobe and back down to the tip.
                        path.AddBezier(8f, 14.6f, 3.2f, 11.4f, .6f, 8.4f, .8f, 5.3f);
                        path.AddBezier(.8f, 5.3f, 1f, 1.8f, 5.6f, .8f, 8f, 4.1f);
                        path.AddBezier(8f, 4.1f, 10.4f, .8f, 15f, 1.8f, 15.2f, 5.3f);
                        path.AddBezier(15.2f, 5.3f, 15.4f, 8.4f, 12.8f, 11.4f, 8f, 14.6f);
                        using var brush = Gradient(0f, 1f, 16f, 13.6f, Color.FromArgb(255, 122, 147), Color.FromArgb(224, 48, 79));
                        g.FillPath(brush, path);
                        using var line = new Pen(Color.White, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                        // The white heartbeat trace runs flat at y 7.8 on both sides with a spike
                        // up and down in the middle.
                        g.DrawLines(line, new[] { new PointF(3f, 7.8f), new PointF(5.6f, 7.8f), new PointF(6.9f, 5.4f), new PointF(8.6f, 10.4f), new PointF(9.9f, 7.8f), new PointF(13f, 7.8f) });
                    });
                    break;
                case LineIcon.Add:
                    Canvas(graphics, bounds, g =>
                    {
                        using var brush = Gradient(1f, 1f, 14f, 14f, Color.FromArgb(107, 217, 138), Color.FromArgb(31, 157, 85));
                        g.FillEllipse(brush, 1, 1, 14, 14);
                        using var mark = new Pen(Color.White, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                        // The two strokes of the plus cross at the circle centre (8, 8), each 6.8
                        // units long.
                        g.DrawLine(mark, 8, 4.6f, 8, 11.4f); g.DrawLine(mark, 4.6f, 8, 11.4f, 8);
                    });
                    break;
                case LineIcon.Grid:
                    Canvas(graphics, bounds, g =>
                    {
                        // Four 6×6 tiles at 1.2 and 8.8 leave a 1.6-unit gap between them; each
                        // tile gets its own top and bottom colour pair.
                        foreach (var (x, y, c1, c2) in new[] { (1.2f, 1.2f, Color.FromArgb(79, 157, 247), Color.FromArgb(30, 111, 217)), (8.8f, 1.2f, Color.FromArgb(60, 207, 182), Color.FromArgb(17, 156, 138)), (1.2f, 8.8f, Color.FromArgb(255, 183, 74), Color.FromArgb(240, 138, 28)), (8.8f, 8.8f, Color.FromArgb(165, 139, 255), Color.FromArgb(115, 83, 224)) })
                        {
                            using var square = RoundedRect(x, y, 6f, 6f, 1.5f);
                            using var brush = Gradient(x, y, 6f, 6f, c1, c2);
                            g.FillPath(brush, square);
                        }
                    });
                    break;
                case LineIcon.List:
                    Canvas(graphics, bounds, g =>
                    {
                        using var slot = new Pen(dark ? Color.FromArgb(160, 172, 190) : Color.FromArgb(118, 131, 150), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                        // Three rows centred on y 3.4, 8 and 12.6. Each gets a 4×4 rounded square
                        // placed at y-2 so it centres on the row, and a line from 7.2 to 14.8.
                        foreach (var (y, c1, c2) in new[] { (3.4f, Color.FromArgb(79, 157, 247), Color.FromArgb(30, 111, 217)), (8f, Color.FromArgb(60, 207, 182), Color.FromArgb(17, 156, 138)), (12.6f, Color.FromArgb(255, 183, 74), Color.FromArgb(240, 138, 28)) })
                        {
                            using var dot = Gradient(1f, y - 2f, 4f, 4f, c1, c2);
                            using var pill = RoundedRect(1f, y - 2f, 4f, 4f, 1.1f);
                            g.FillPath(dot, pill);
                            g.DrawLine(slot, 7.2f, y, 14.8f, y);
                        }
                    });
                    break;
                case LineIcon.Package:
                    Canvas(graphics, bounds, g =>
                    {
                        using var top = new SolidBrush(Color.FromArgb(248, 221, 176));
                        using var left = Gradient(1.2f, 4.8f, 6.8f, 10f, Color.FromArgb(236, 185, 111), Color.FromArgb(221, 160, 78));
                        using var right = Gradient(8f, 4.8f, 6.8f, 10f, Color.FromArgb(214, 150, 70), Color.FromArgb(190, 126, 50));
                        // The box is an isometric cube: a top rhombus plus left and right faces
                        // that share the vertical edge at x 8 from y 8 to 15, with the right face
                        // shaded darker.
                        g.FillPolygon(top, new[] { new PointF(8f, 1.2f), new PointF(14.8f, 4.6f), new PointF(8f, 8f), new PointF(1.2f, 4.6f) });
                        g.FillPolygon(left, new[] { new PointF(1.2f, 4.6f), new PointF(8f, 8f), new PointF(8f, 15f), new PointF(1.2f, 11.6f) });
                        g.FillPolygon(right, new[] { new PointF(8f, 8f), new PointF(14.8f, 4.6f), new PointF(14.8f, 11.6f), new PointF(8f, 15f) });
                        // The seam brush has alpha 160, so the strip across the top face lets the
                        // lid colour show through.
                        using var seam = new SolidBrush(Color.FromArgb(160, 196, 138, 64));
                        g.FillPolygon(seam, new[] { new PointF(4.2f, 3.1f), new PointF(5.9f, 2.3f), new PointF(12.7f, 5.7f), new PointF(11f, 6.5f) });
                    });
                    break;
                case LineIcon.Help:
                case LineIcon.Info:
                    Canvas(graphics, bounds, g =>
                    {
                        // Help and Info share the circle and pen; this flag chooses both the
                        // colour pair and the mark drawn inside.
                        var help = icon == LineIcon.Help;
                        using var brush = Gradient(1f, 1f, 14f, 14f, help ? Color.FromArgb(90, 176, 255) : Color.FromArgb(84, 198, 232), help ? Color.FromArgb(21, 112, 214) : Color.FromArgb(21, 145, 201));
                        using var pen = new Pen(Color.White, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                        using var white = new SolidBrush(Color.White);
                        g.FillEllipse(brush, 1, 1, 14, 14);
                        if (help)
                        {
                            using var question = new GraphicsPath();
                            // The arc has centre (8, 5.8) and radius 2.2. It starts at the left
                            // (180°) and sweeps 250° clockwise over the top, ending near (8.75,
                            // 7.87); the path then joins it to the stem line that drops to (8,
                            // 9.2), and the dot sits below at y 10.6–12.4.
                            question.AddArc(5.8f, 3.6f, 4.4f, 4.4f, 180f, 250f);
                            question.AddLine(8.35f, 7.95f, 8f, 9.2f);
                            g.DrawPath(pen, question);
                            g.FillEllipse(white, 7.1f, 10.6f, 1.8f, 1.8f);
                        }
                        else
                        {
                            g.DrawLine(pen, 8f, 7.2f, 8f, 11.6f);
                            g.FillEllipse(white, 7.1f, 3.8f, 1.8f, 1.8f);
                        }
                    });
                    break;
                case LineIcon.Monitor:
                    Canvas(graphics, bounds, g =>
                    {
                        // The dark bezel is filled first; the screen gradient is then inset one
                        // unit on each side, leaving a frame.
                        using var frame = RoundedRect(.8f, 1.6f, 14.4f, 9.8f, 1.2f);
                        using var back = new SolidBrush(dark ? Color.FromArgb(92, 106, 126) : Color.FromArgb(62, 76, 94));
                        g.FillPath(back, frame);
                        using var screen = Gradient(1.8f, 2.6f, 12.4f, 7.8f, Color.FromArgb(111, 208, 255), Color.FromArgb(33, 130, 230));
                        g.FillRectangle(screen, 1.8f, 2.6f, 12.4f, 7.8f);
                        using var stand = new SolidBrush(Color.FromArgb(138, 150, 168));
                        g.FillRectangle(stand, 6.9f, 11.4f, 2.2f, 2.2f);
                        // The stand is a narrow neck from the bezel bottom (11.4) to 13.6 and a
                        // wider foot beneath it.
                        g.FillRectangle(stand, 4.6f, 13.4f, 6.8f, 1.3f);
                    });
                    break;
                default:
                    // Icons without accent art fall back to the outline form in the accent colour;
                    // Draw again tries RendarenIcons first, this time with that colour.
                    Draw(graphics, icon, bounds, accent);
                    break;
            }
        }

        /// <summary>
        /// Gives the accent painters the same centred square-to-16-unit mapping as Draw, but
        /// without creating a pen; each callback makes its own brushes and pens in grid units.
        /// </summary>
        private static void Canvas(Graphics graphics, RectangleF bounds, Action<Graphics> paint)
        {
            var state = graphics.Save();
            try
            {
                var side = Math.Min(bounds.Width, bounds.Height);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.TranslateTransform(bounds.X + (bounds.Width - side) / 2f, bounds.Y + (bounds.Height - side) / 2f);
                graphics.ScaleTransform(side / 16f, side / 16f);
                paint(graphics);
            }
            finally { graphics.Restore(state); }
        }

        /// <summary>
        /// The band is widened by 0.01 above and below, so shapes whose top or bottom lies exactly
        /// on y or y+h fall just inside the colour ramp rather than on its boundary, where the
        /// brush's default tiling restarts. It also keeps the height above zero when h is 0.
        /// </summary>
        private static LinearGradientBrush Gradient(float x, float y, float w, float h, Color top, Color bottom)
            => new(new RectangleF(x, y - .01f, w, h + .02f), top, bottom, LinearGradientMode.Vertical);

        /// <summary>
        /// Four quarter arcs are added clockwise from the top-left corner; GraphicsPath joins
        /// consecutive arcs with straight edges, and CloseFigure adds the left edge. The caller
        /// disposes the returned path, and every call site keeps 2r no larger than w and h.
        /// </summary>
        private static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
        {
            var path = new GraphicsPath();
            var d = 2 * r;
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + w - d, y, d, d, 270, 90);
            path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            path.AddArc(x, y + h - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Renders an icon into a new bitmap (e.g. for non-GDI hosts).
        /// Caller owns disposal.
        /// </summary>
        public static Bitmap Render(LineIcon icon, int size, Color color)
        {
            // A new Bitmap(size, size) starts fully transparent, so only the icon strokes are
            // opaque; size must be positive or the constructor throws.
            var bitmap = new Bitmap(size, size);
            using var g = Graphics.FromImage(bitmap);
            // Draw may hand the work to RendarenIcons, so the bitmap shows the registered glyph
            // when one exists.
            Draw(g, icon, new RectangleF(0, 0, size, size), color);
            return bitmap;
        }

        /// <summary>
        /// Renders <paramref name="icon"/> as an SVG document (viewBox 0 0 16 16),
        /// drawing exactly what <see cref="Draw"/> rasterizes. <paramref name="paint"/>
        /// is the stroke/fill paint, e.g. "currentColor" or a theme color.
        /// </summary>
        public static string ToSvg(LineIcon icon, string paint = "currentColor",
            string defs = null, float strokeWidth = 1.25f)
        {
            // Unlike Draw, this never consults RendarenIcons, so the SVG always contains the
            // outline geometry from Paint; the stroke width is the fixed strokeWidth in viewBox
            // units rather than Draw's size-dependent width.
            var canvas = new SvgIconCanvas(paint);
            // The pen and brush are black; the paint text is given to SvgIconCanvas separately.
            using var pen = new Pen(Color.Black, strokeWidth)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            using var brush = new SolidBrush(Color.Black);
            Paint(canvas, icon, pen, brush);
            // The canvas contents are wrapped into an SVG document with a 16-unit size, with defs
            // passed through.
            return DeviceIcons.SvgDocumentText(canvas, 16, defs);
        }

        /// <summary>
        /// Draws the outline version of each icon in 16-unit grid coordinates on any IconCanvas,
        /// with the pen for strokes and the brush only for dots. An icon with no case here, None
        /// included, draws nothing.
        /// </summary>
        private static void Paint(IconCanvas g, LineIcon icon, Pen pen, Brush brush)
        {
            void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, x1, y1, x2, y2);
            void Poly(params float[] xy)
            {
                // Coordinates come flattened as x,y pairs; integer division drops a trailing
                // unpaired value. Poly leaves the shape open, while Closed below joins the last
                // point back to the first.
                var pts = new PointF[xy.Length / 2];
                for (var i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
                g.DrawLines(pen, pts);
            }
            void Closed(params float[] xy)
            {
                var pts = new PointF[xy.Length / 2];
                for (var i = 0; i < pts.Length; i++) pts[i] = new PointF(xy[2 * i], xy[2 * i + 1]);
                g.DrawPolygon(pen, pts);
            }
            void Rect(float x, float y, float w, float h) => g.DrawRectangle(pen, x, y, w, h);
            void Circle(float cx, float cy, float r) => g.DrawEllipse(pen, cx - r, cy - r, 2 * r, 2 * r);
            // The default radius 0.85 gives a filled dot 1.7 units across.
            void Dot(float cx, float cy, float r = 0.85f) => g.FillEllipse(brush, cx - r, cy - r, 2 * r, 2 * r);
            // Draws a chevron arrowhead with its tip at (x, y), pointing along the unit vector
            // (dx, dy): it steps 2.6 units back to a tail point and spreads the two wings ±2 units
            // along the perpendicular (-dy, dx). For Refresh, (10.5, 3.67) with (-0.87, -0.5)
            // gives wings near (13.76, 3.23) and (11.76, 6.71).
            void Arrows(float x, float y, float dx, float dy)
            {
                var tailX = x - dx * 2.6f;
                var tailY = y - dy * 2.6f;
                Poly(tailX - dy * 2f, tailY + dx * 2f, x, y, tailX + dy * 2f, tailY - dx * 2f);
            }

            switch (icon)
            {
                case LineIcon.Minimize:
                    Line(3, 8.5f, 13, 8.5f);
                    break;
                case LineIcon.Maximize:
                    Rect(3.5f, 3.5f, 9, 9);
                    break;
                case LineIcon.Restore:
                    Rect(3.5f, 5.5f, 7, 7);
                    // The rear window is only a polyline for its visible top and right sides, so
                    // it appears to sit behind the front square.
                    Poly(5.5f, 5.5f, 5.5f, 3.5f, 12.5f, 3.5f, 12.5f, 10.5f, 10.5f, 10.5f);
                    break;
                case LineIcon.Close:
                    Line(4, 4, 12, 12);
                    Line(12, 4, 4, 12);
                    break;
                case LineIcon.Search:
                    Circle(6.5f, 6.5f, 4.2f);
                    Line(9.6f, 9.6f, 14, 14);
                    break;
                case LineIcon.Grid:
                    Rect(2.5f, 2.5f, 4.5f, 4.5f);
                    Rect(9, 2.5f, 4.5f, 4.5f);
                    Rect(2.5f, 9, 4.5f, 4.5f);
                    Rect(9, 9, 4.5f, 4.5f);
                    break;
                case LineIcon.List:
                    foreach (var y in new[] { 4f, 8f, 12f })
                    {
                        Dot(3, y);
                        Line(6, y, 14, y);
                    }
                    break;
                case LineIcon.Folder:
                    // Six points trace the folder body with its raised tab from x 2 to 7.5,
                    // stepping from y 4.5 down to 6.
                    Closed(2, 4.5f, 6, 4.5f, 7.5f, 6, 14, 6, 14, 13, 2, 13);
                    break;
                case LineIcon.Pulse:
                    Poly(1.5f, 8.5f, 4.5f, 8.5f, 6f, 5f, 8f, 12f, 10f, 3.5f, 11.5f, 8.5f, 14.5f, 8.5f);
                    break;
                case LineIcon.Star:
                    {
                        // Same star construction as the accent version, but with smaller radii
                        // (6.4 and 2.7) so the stroked outline fits the grid.
                        var points = new PointF[10];
                        for (var i = 0; i < 10; i++)
                        {
                            var angle = -Math.PI / 2 + i * Math.PI / 5;
                            var radius = i % 2 == 0 ? 6.4f : 2.7f;
                            points[i] = new PointF(8 + radius * (float)Math.Cos(angle), 8.6f + radius * (float)Math.Sin(angle));
                        }
                        g.DrawPolygon(pen, points);
                        break;
                    }
                case LineIcon.Add:
                    Line(8, 3, 8, 13);
                    Line(3, 8, 13, 8);
                    break;
                case LineIcon.Package:
                    // The hexagon outlines the box, and the polyline plus the vertical line add
                    // the edges meeting at the front corner (8, 8).
                    Closed(8, 2, 14, 5, 14, 11, 8, 14, 2, 11, 2, 5);
                    Poly(2, 5, 8, 8, 14, 5);
                    Line(8, 8, 8, 14);
                    break;
                case LineIcon.Help:
                    Circle(8, 8, 6.5f);
                    // The question-mark curve is built as a path so the arc and stem stroke as one
                    // line with a round join; the path is disposed right after drawing.
                    using (var question = new GraphicsPath())
                    {
                        question.AddArc(6, 4, 4, 4, 180, 250);
                        question.AddLine(8.35f, 7.97f, 8, 9.3f);
                        g.DrawPath(pen, question);
                    }
                    Dot(8, 11.6f);
                    break;
                case LineIcon.Info:
                    Circle(8, 8, 6.5f);
                    Line(8, 7.2f, 8, 11.5f);
                    Dot(8, 4.9f);
                    break;
                case LineIcon.Home:
                    Poly(2, 7.5f, 8, 2.5f, 14, 7.5f);
                    // The walls start at y 6.3, just under the roof line, and are left open at the
                    // top so they meet the roof strokes.
                    Poly(3.5f, 6.3f, 3.5f, 13.5f, 12.5f, 13.5f, 12.5f, 6.3f);
                    Poly(6.5f, 13.5f, 6.5f, 9.5f, 9.5f, 9.5f, 9.5f, 13.5f);
                    break;
                case LineIcon.Clock:
                    Circle(8, 8, 6.2f);
                    Poly(8, 4.5f, 8, 8, 10.6f, 9.6f);
                    break;
                case LineIcon.Settings:
                    {
                        // Same tooth pattern as the accent gear (four points per tooth, 32 in
                        // total), at radii 5 and 6.7. Here the hub is a separate stroked circle,
                        // not a hole.
                        var points = new List<PointF>();
                        for (var i = 0; i < 8; i++)
                        {
                            var angle = i * Math.PI / 4;
                            foreach (var (offset, radius) in new[] { (-0.3, 5f), (-0.17, 6.7f), (0.17, 6.7f), (0.3, 5f) })
                            {
                                points.Add(new PointF(
                                    8 + radius * (float)Math.Cos(angle + offset),
                                    8 + radius * (float)Math.Sin(angle + offset)));
                            }
                        }
                        g.DrawPolygon(pen, points.ToArray());
                        Circle(8, 8, 2.1f);
                        break;
                    }
                case LineIcon.Pin:
                    {
                        // The translate–rotate–translate sequence turns the pin 45° about the grid
                        // centre (8, 8) rather than about the origin, so the upright pin below is
                        // drawn tilted; Restore removes the rotation afterwards.
                        var state = g.Save();
                        g.TranslateTransform(8, 8);
                        g.RotateTransform(45);
                        g.TranslateTransform(-8, -8);
                        Rect(6, 1.5f, 4, 5.5f);
                        Line(4, 7, 12, 7);
                        Line(8, 7, 8, 14.5f);
                        g.Restore(state);
                        break;
                    }
                case LineIcon.Monitor:
                    Rect(2, 2.5f, 12, 8.5f);
                    Line(8, 11, 8, 13.5f);
                    Line(5, 13.5f, 11, 13.5f);
                    break;
                case LineIcon.Chip:
                    Rect(4, 4, 8, 8);
                    Rect(6.3f, 6.3f, 3.4f, 3.4f);
                    // Three pins per side, at 5.6, 8 and 10.4, each reach 2 units out from the 8×8
                    // body's edges (4 and 12).
                    foreach (var position in new[] { 5.6f, 8f, 10.4f })
                    {
                        Line(position, 4, position, 2);
                        Line(position, 12, position, 14);
                        Line(4, position, 2, position);
                        Line(12, position, 14, position);
                    }
                    break;
                case LineIcon.Memory:
                    Rect(1.5f, 4.5f, 13, 6);
                    foreach (var x in new[] { 3f, 6.75f, 10.5f })
                    {
                        Rect(x, 6, 2.5f, 3);
                    }
                    // y here steps through horizontal positions 3, 5, …, 13, giving six contact
                    // lines that hang from the module's bottom edge at 10.5 down to 12.3.
                    for (var y = 3f; y <= 13f; y += 2f)
                    {
                        Line(y, 10.5f, y, 12.3f);
                    }
                    break;
                case LineIcon.Back:
                    Line(13, 8, 3, 8);
                    Poly(7.5f, 3.5f, 3, 8, 7.5f, 12.5f);
                    break;
                case LineIcon.Forward:
                    Line(3, 8, 13, 8);
                    Poly(8.5f, 3.5f, 13, 8, 8.5f, 12.5f);
                    break;
                case LineIcon.Up:
                    Line(8, 13, 8, 3);
                    Poly(3.5f, 7.5f, 8, 3, 12.5f, 7.5f);
                    break;
                case LineIcon.Pane:
                    Rect(2, 3, 12, 10);
                    Line(6, 3, 6, 13);
                    break;
                case LineIcon.Cut:
                    Circle(4.5f, 11.5f, 2);
                    Circle(11.5f, 11.5f, 2);
                    Line(5.8f, 9.9f, 11f, 2.5f);
                    Line(10.2f, 9.9f, 5f, 2.5f);
                    break;
                case LineIcon.Copy:
                    Rect(2.5f, 5, 8, 9);
                    Poly(5, 5, 5, 2.5f, 13.5f, 2.5f, 13.5f, 11, 10.5f, 11);
                    break;
                case LineIcon.Paste:
                    Rect(3, 3.5f, 10, 11);
                    Rect(5.5f, 2, 5, 3);
                    break;
                case LineIcon.Delete:
                    Line(2.5f, 4, 13.5f, 4);
                    Poly(6, 4, 6, 2.5f, 10, 2.5f, 10, 4);
                    Poly(3.8f, 4, 4.8f, 14, 11.2f, 14, 12.2f, 4);
                    Line(6.8f, 6.5f, 6.8f, 11.5f);
                    Line(9.2f, 6.5f, 9.2f, 11.5f);
                    break;
                case LineIcon.Refresh:
                    // A circle of radius 5 around (8, 8) starts at -60°, at (10.5, 3.67), and
                    // sweeps 300° clockwise, leaving a 60° gap near the top right.
                    g.DrawArc(pen, 3, 3, 10, 10, -60, 300);
                    // The tip sits at the arc's start point, and the direction is the reverse of
                    // the arc's direction of travel there, so the arrowhead points into the gap.
                    Arrows(10.5f, 3.67f, -0.870f, -0.500f);
                    break;
                case LineIcon.Export:
                    // The tray is open at the top between x 5 and 11, where the upward arrow
                    // leaves it.
                    Poly(5, 6, 2.5f, 6, 2.5f, 13.5f, 13.5f, 13.5f, 13.5f, 6, 11, 6);
                    Line(8, 10, 8, 1.8f);
                    Poly(5, 4.5f, 8, 1.8f, 11, 4.5f);
                    break;
                case LineIcon.Globe:
                    Circle(8, 8, 6.5f);
                    // The inner ellipse is the meridian; the two latitude lines are shortened to
                    // 2.6–13.4, because the circle's half-width at 3.4 units from the centre is
                    // about 5.54, so they end just inside it.
                    g.DrawEllipse(pen, 5, 1.5f, 6, 13);
                    Line(1.5f, 8, 14.5f, 8);
                    Line(2.6f, 4.6f, 13.4f, 4.6f);
                    Line(2.6f, 11.4f, 13.4f, 11.4f);
                    break;
                case LineIcon.Play:
                    g.DrawPolygon(pen, new PointF[] { new(4.5f, 2.8f), new(13, 8), new(4.5f, 13.2f) });
                    break;
                case LineIcon.Stop:
                    Rect(3.5f, 3.5f, 9, 9);
                    break;
                case LineIcon.Save:
                    g.DrawPolygon(pen, new PointF[] { new(2.5f, 2.5f), new(11.5f, 2.5f), new(13.5f, 4.5f), new(13.5f, 13.5f), new(2.5f, 13.5f) });
                    Poly(5, 2.5f, 5, 6, 10.5f, 6, 10.5f, 2.5f);
                    Rect(4.5f, 9, 7, 4.5f);
                    break;
                case LineIcon.Power:
                    // The arc is centred at (8, 8.5) and runs from -55° to 235°, leaving a gap at
                    // the top that the vertical stroke from 1.8 to 8 passes through.
                    g.DrawArc(pen, 2.8f, 3.3f, 10.4f, 10.4f, -55, 290);
                    Line(8, 1.8f, 8, 8);
                    break;
                case LineIcon.Terminal:
                    Rect(1.5f, 2.5f, 13, 11);
                    Poly(4, 6, 6.5f, 8, 4, 10);
                    Line(8, 10.5f, 11.5f, 10.5f);
                    break;
                case LineIcon.Route:
                    Circle(3.4f, 12.6f, 1.7f);
                    Circle(12.6f, 3.4f, 1.7f);
                    // The S-shaped curve runs from the right edge of the lower-left circle (3.4 +
                    // 1.7 = 5.1) to the left edge of the upper-right one (12.6 - 1.7 = 10.9).
                    g.DrawBezier(pen, 5.1f, 12.6f, 14f, 12.6f, 2f, 3.4f, 10.9f, 3.4f);
                    break;
                case LineIcon.Port:
                    // Eight points trace a connector face with a narrower tab along the bottom,
                    // between x 5 and 11.
                    Closed(2f, 3.5f, 14f, 3.5f, 14f, 10.5f, 11f, 10.5f, 11f, 13f, 5f, 13f, 5f, 10.5f, 2f, 10.5f);
                    foreach (var x in new[] { 5f, 7f, 9f, 11f })
                    {
                        Line(x, 5.5f, x, 7.5f);
                    }
                    break;
                case LineIcon.Calculator:
                    Rect(3f, 1.5f, 10f, 13f);
                    Rect(5f, 3.5f, 6f, 3f);
                    // Two rows of three keys sit below the display rectangle.
                    foreach (var y in new[] { 9f, 11.8f })
                    {
                        foreach (var x in new[] { 5.5f, 8f, 10.5f })
                        {
                            Dot(x, y, 0.75f);
                        }
                    }
                    break;
                case LineIcon.Network:
                    Rect(5.8f, 1.5f, 4.4f, 3.5f);
                    Rect(1.5f, 11f, 4.4f, 3.5f);
                    Rect(10.1f, 11f, 4.4f, 3.5f);
                    Line(8, 5f, 8, 8);
                    // The bracket runs from the centres of the lower boxes (1.5 + 2.2 = 3.7 and
                    // 10.1 + 2.2 = 12.3) up to the bus at y 8, which the stem from the top box's
                    // bottom edge (5) reaches.
                    Poly(3.7f, 11f, 3.7f, 8f, 12.3f, 8f, 12.3f, 11f);
                    break;
                case LineIcon.Wifi:
                    // Both arcs are centred at (8, 11) and cover 225° to 315°, the upper quarter;
                    // the dot at y 12.4 sits just below that centre.
                    g.DrawArc(pen, 1.5f, 4.5f, 13, 13, 225, 90);
                    g.DrawArc(pen, 4.5f, 7.5f, 7, 7, 225, 90);
                    Dot(8, 12.4f, 1.1f);
                    break;
                case LineIcon.Bluetooth:
                    // One polyline traces the Bluetooth rune: a diagonal down, the right point, up
                    // the spine and the upper point, then the opposite diagonal.
                    Poly(4.5f, 4.5f, 11.5f, 11.5f, 8, 14, 8, 2, 11.5f, 4.5f, 4.5f, 11.5f);
                    break;
                case LineIcon.Radar:
                    Circle(8, 8, 6.2f);
                    Circle(8, 8, 3.1f);
                    // The sweep line runs from the centre to the upper right, and the dot marks a
                    // contact in the lower left.
                    Line(8, 8, 12.4f, 3.6f);
                    Dot(4.6f, 10.5f, 1.0f);
                    break;
                case LineIcon.Feedback:
                    // The bubble's bottom edge drops to a tail point at (4.5, 13.8) between x 4.5
                    // and 8.
                    Closed(2, 2.5f, 14, 2.5f, 14, 10.5f, 8, 10.5f, 4.5f, 13.8f, 4.5f, 10.5f, 2, 10.5f);
                    Line(4.8f, 5.3f, 11.2f, 5.3f);
                    Line(4.8f, 7.8f, 9.2f, 7.8f);
                    break;
                case LineIcon.Lock:
                    Rect(3, 7, 10, 7.5f);
                    // The shackle is the top half of an ellipse whose centre line is y 1.5 + 6.5/2
                    // = 4.75, so the straight legs run from 4.75 down to the body top at 7.
                    g.DrawArc(pen, 5, 1.5f, 6, 6.5f, 180, 180);
                    Line(5, 4.75f, 5, 7);
                    Line(11, 4.75f, 11, 7);
                    Dot(8, 10.75f, 1f);
                    break;
                case LineIcon.Unlock:
                    Rect(3, 7, 10, 7.5f);
                    // The shackle is shifted right to x 9–15, and only its left leg is drawn down
                    // to the body, so the lock reads as open.
                    g.DrawArc(pen, 9, 1.5f, 6, 6.5f, 180, 180);
                    Line(9, 4.75f, 9, 7);
                    Dot(8, 10.75f, 1f);
                    break;
            }
        }
    }
}
