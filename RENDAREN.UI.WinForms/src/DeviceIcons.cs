/*
 * Draws a fixed set of device glyphs, either onto a GDI+ Graphics or as SVG text. Draw first
 * offers the prefixed key to RendarenIcons. Only when that declines does it scale and centre the
 * 32-unit grid into the target rectangle, build pens and brushes from the ink and background
 * colours, and hand them with a GdiIconCanvas to Paint. ToSvg runs the same Paint against an
 * SvgIconCanvas with fixed colours and wraps the result through SvgDocumentText. Paint issues each
 * glyph's calls in order, so later fills and strokes cover earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Device glyphs on a 32-unit grid. Each icon is declared once as an
/// <see cref="IconCanvas"/> program (<see cref="Paint"/>), which is played back either onto a
/// GDI+ <see cref="Graphics"/> or into an SVG document.
/// </summary>
public static class DeviceIcons
{
    /// <summary>
    /// Side length of the square grid that every coordinate in Paint is written against; Draw
    /// scales it to the target, and ToSvg passes it as the viewBox size.
    /// </summary>
    private const float Dim = 32f;
    /// <summary>
    /// Stroke widths are in grid units, so they scale with the icon: at a 64-pixel icon (scale 2)
    /// the main stroke is 4 pixels and the thin one 3.
    /// </summary>
    private const float LineWidth = 2f;
    private const float ThinLineWidth = 1.5f;
    /// <summary>
    /// Fractions of the rune box: the inset pulls the side points in from each edge, and the two
    /// mid lines put the upper and lower crossing points at 27% and 73% of the height.
    /// </summary>
    private const float RuneInset = 0.18f;
    private const float RuneMidLine = 0.27f;
    private const float RuneMidRightLine = 0.73f;

    /// <summary>The key an icon is looked up by.</summary>
    public static string Key(string id)
    {
        // Draw passes this prefixed form to RendarenIcons.TryDraw, so an imported glyph for id
        // "chip" is looked up as "device.chip".
        return "device." + id;
    }

    /// <summary>
    /// Paint one icon into <paramref name="bounds"/>. An imported glyph is preferred; when
    /// <see cref="RendarenIcons"/> cannot draw one, the built-in drawing from <see cref="Paint"/>
    /// is used instead.
    /// </summary>
    public static void Draw(Graphics g, string id, RectangleF bounds, Color ink, Color background)
    {
        // An empty or inverted target draws nothing, which also keeps the scale factor below from
        // being zero or negative.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // When an imported glyph draws, the built-in drawing is skipped and the graphics state is
        // left untouched.
        if (RendarenIcons.TryDraw(g, Key(id), bounds, ink))
        {
            return;
        }
        // The smoothing and transform changes below are undone by restoring this state in the
        // finally block, so the caller's Graphics comes back unchanged even if painting throws.
        var save = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Scale by the shorter side and centre along the longer one. For bounds 100 by 60 at
            // the origin, s is 60 / 32 = 1.875, the drawn square is 60 wide, and the offset is
            // (20, 0).
            float s = Math.Min(bounds.Width, bounds.Height) / Dim;
            g.TranslateTransform(
                bounds.X + (bounds.Width - Dim * s) / 2f,
                bounds.Y + (bounds.Height - Dim * s) / 2f);
            g.ScaleTransform(s, s);
            // Round joins and caps on both pens keep stroke ends and corners smooth at any scale.
            using var pen = new Pen(ink, LineWidth) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var thin = new Pen(ink, ThinLineWidth) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var fill = new SolidBrush(ink);
            // The background brush fills the inside of outlined shapes, so strokes drawn earlier,
            // or content under the icon, do not show through.
            using var back = new SolidBrush(background);
            // A translucent wash of the ink colour (alpha 48 of 255), used for screens and the
            // cloud fill.
            using var tint = new SolidBrush(Color.FromArgb(48, ink));
            Paint(new GdiIconCanvas(g), id, pen, thin, fill, back, tint);
        }
        finally
        {
            g.Restore(save);
        }
    }

    /// <summary>Render one icon to a new bitmap of <paramref name="size"/> pixels square.</summary>
    public static Bitmap Render(string id, int size, Color ink, Color background)
    {
        // The caller owns the returned bitmap and must dispose it; the Graphics used to draw into
        // it is disposed here before returning.
        var bitmap = new Bitmap(size, size);
        using var g = Graphics.FromImage(bitmap);
        // Areas the icon does not paint keep the bitmap's initial pixels.
        Draw(g, id, new RectangleF(0, 0, size, size), ink, background);
        return bitmap;
    }

    /// <summary>The Bluetooth rune inside <paramref name="box"/> as one polyline.</summary>
    public static PointF[] Rune(RectangleF box)
    {
        // Worked for the box Paint uses, (9, 4, 14, 24): l = 11.52, r = 20.48, x = 16, mid = 10.48
        // and midR = 21.52.
        float l = box.Left + (box.Width * RuneInset);
        float r = box.Right - (box.Width * RuneInset);
        float x = box.Left + (box.Width / 2f);
        float top = box.Top;
        float bottom = box.Bottom;
        float mid = box.Top + (box.Height * RuneMidLine);
        float midR = box.Top + (box.Height * RuneMidRightLine);
        // The points run from the upper-left stub to the lower right, down to the bottom tip, up
        // the spine to the top tip, down to the upper right, and out to the lower-left stub, so
        // one open polyline draws the whole rune.
        return new[]
        {
            new PointF(l, mid),
            new PointF(r, midR),
            new PointF(x, bottom),
            new PointF(x, top),
            new PointF(r, mid),
            new PointF(l, midR),
        };
    }

    /// <summary>
    /// The icon as a self-contained SVG document on the same 32-unit grid the canvas draws on.
    /// <paramref name="paint"/> is what the solid ink becomes and <paramref name="defs"/> is
    /// spliced in verbatim.
    /// </summary>
    public static string ToSvg(string id, string paint = "currentColor", string? defs = null)
    {
        // The pens and brushes carry fixed colours: black for ink, transparent in the background
        // slot, and black at alpha 48 for the tint. The caller's colour choice arrives only
        // through the paint string.
        var canvas = new SvgIconCanvas(paint);
        using var pen = new Pen(Color.Black, LineWidth) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var thin = new Pen(Color.Black, ThinLineWidth) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var fill = new SolidBrush(Color.Black);
        using var holes = new SolidBrush(Color.Transparent);
        using var tint = new SolidBrush(Color.FromArgb(48, Color.Black));
        Paint(canvas, id, pen, thin, fill, holes, tint);
        return SvgDocumentText(canvas, Dim, defs);
    }

    /// <summary>
    /// Serialise a painted <see cref="SvgIconCanvas"/> as a document, splicing
    /// <paramref name="defs"/> in right after the opening tag.
    /// </summary>
    public static string SvgDocumentText(SvgIconCanvas canvas, float viewBox, string? defs)
    {
        string document = canvas.Document(viewBox);
        // Null or empty defs leaves the canvas document as it is.
        if (string.IsNullOrEmpty(defs))
        {
            return document;
        }

        // The insertion point is just past the first '>' in the text. For "<svg ...>body" and defs
        // "X", the result is "<svg ...>\n  <defs>X</defs>body". With no '>' at all, IndexOf gives
        // -1, the index becomes 0, and the defs element is prepended.
        int opening = document.IndexOf('>') + 1;
        return document[..opening] + "\n  <defs>" + defs + "</defs>" + document[opening..];
    }

    /// <summary>
    /// The single source of every glyph. It calls only <see cref="IconCanvas"/> members, so
    /// the GDI+ and SVG playbacks cannot disagree.
    /// </summary>
    private static void Paint(IconCanvas g, string id, Pen pen, Pen thin, Brush fill, Brush back, Brush tint)
    {
        // A rounded box filled with the background and outlined.
        void Box(float x, float y, float width, float height, float radius)
        {
            // The path is disposed when Box returns; both calls below use it before then.
            using var path = Rounded(new RectangleF(x, y, width, height), radius);
            // Filling before stroking keeps the whole outline visible over the fill and hides
            // anything drawn earlier inside the box.
            g.FillPath(back, path);
            g.DrawPath(pen, path);
        }

        // Ids without a case here, including "usb" from Ids and any unknown string, fall through
        // to the default glyph.
        switch (id)
        {
            case "chip":
                g.DrawRectangle(pen, 8f, 8f, 16f, 16f);
                g.FillRectangle(fill, 12f, 12f, 8f, 8f);
                // Three pins per side at 11, 16 and 21 along each edge, each running 4 units
                // outward from the 8-to-24 body (3 to 7 and 25 to 29).
                for (int i = 0; i < 3; i++)
                {
                    float p = 11 + (i * 5);
                    g.DrawLine(pen, p, 3f, p, 7f);
                    g.DrawLine(pen, p, 25f, p, 29f);
                    g.DrawLine(pen, 3f, p, 7f, p);
                    g.DrawLine(pen, 25f, p, 29f, p);
                }

                break;
            case "hub":
                // A vertical trunk with two bent branches, capped by a filled triangle at the top,
                // a circle and a square at the branch ends, and an ellipse at the base.
                g.DrawLine(pen, 16f, 29f, 16f, 6f);
                g.DrawLines(pen, new[]
                {
                    new PointF(16f, 22f),
                    new PointF(8f, 16f),
                    new PointF(8f, 12f),
                });
                g.DrawLines(pen, new[]
                {
                    new PointF(16f, 18f),
                    new PointF(24f, 13f),
                    new PointF(24f, 9f),
                });
                g.FillPolygon(fill, new[]
                {
                    new PointF(12f, 7f),
                    new PointF(20f, 7f),
                    new PointF(16f, 1f),
                });
                g.FillEllipse(fill, 5f, 9f, 6f, 6f);
                g.FillRectangle(fill, 21f, 6f, 6f, 5f);
                g.FillEllipse(fill, 12.5f, 26f, 7f, 5f);
                break;
            case "keyboard":
                // Two rows of six 2.4-unit keys start at x = 5, 9, …, 25 and y = 11 and 15; the
                // longer line at y = 21 sits under them.
                Box(2f, 8f, 28f, 17f, 2f);
                for (int row = 0; row < 2; row++)
                {
                    for (int i = 0; i < 6; i++)
                    {
                        g.FillRectangle(fill, 5 + (i * 4), 11 + (row * 4), 2.4f, 2.4f);
                    }
                }

                g.DrawLine(pen, 9f, 21f, 23f, 21f);
                break;
            case "mouse":
                // Capsule gives a 7-unit radius here (half the 14 width), so the top and bottom
                // are full semicircles; the two lines then split off the buttons.
                using (var body = Capsule(9f, 3f, 14f, 26f))
                {
                    g.FillPath(back, body);
                    g.DrawPath(pen, body);
                }

                g.DrawLine(pen, 16f, 3f, 16f, 12f);
                g.DrawLine(pen, 9f, 12f, 23f, 12f);
                break;
            case "gamepad":
                // A capsule 15 units tall lying on its side, with a cross on the left and two
                // offset dots on the right.
                using (var body = Capsule(3f, 9f, 26f, 15f))
                {
                    g.FillPath(back, body);
                    g.DrawPath(pen, body);
                }

                g.DrawLine(pen, 9f, 14f, 9f, 20f);
                g.DrawLine(pen, 6f, 17f, 12f, 17f);
                g.FillEllipse(fill, 20f, 13f, 3f, 3f);
                g.FillEllipse(fill, 23f, 17f, 3f, 3f);
                break;
            case "remote":
                // A 5-unit radius on a 12-unit width gives a 10-unit corner diameter, leaving only
                // 2 straight units across the top and bottom.
                Box(10f, 2f, 12f, 28f, 5f);
                g.DrawEllipse(pen, 13f, 6f, 6f, 6f);
                g.DrawLine(pen, 13f, 17f, 19f, 17f);
                g.DrawLine(pen, 13f, 22f, 19f, 22f);
                break;
            case "pen":
                // The polyline returns to its start (6, 26), which closes the outline without a
                // polygon.
                g.DrawLines(pen, new[]
                {
                    new PointF(6f, 26f),
                    new PointF(8f, 20f),
                    new PointF(22f, 6f),
                    new PointF(26f, 10f),
                    new PointF(12f, 24f),
                    new PointF(6f, 26f),
                });
                // A cross stroke perpendicular to the barrel near its upper end.
                g.DrawLine(pen, 19f, 9f, 23f, 13f);
                break;
            case "touch":
                Box(2f, 4f, 28f, 19f, 2f);
                g.DrawLine(pen, 12f, 28f, 20f, 28f);
                g.DrawEllipse(pen, 15f, 11f, 6f, 6f);
                g.FillEllipse(fill, 17f, 13f, 2f, 2f);
                break;
            case "storage":
                // A plain rectangle with two filled squares, then a filled-and-outlined body whose
                // top edge coincides with the rectangle's bottom at y = 11.
                g.DrawRectangle(pen, 9f, 2f, 14f, 9f);
                g.FillRectangle(fill, 12f, 5f, 3f, 3f);
                g.FillRectangle(fill, 17f, 5f, 3f, 3f);
                Box(6f, 11f, 20f, 19f, 3f);
                g.DrawLine(pen, 12f, 22f, 20f, 22f);
                break;
            case "phone":
                Box(9f, 2f, 14f, 28f, 3f);
                g.DrawLine(pen, 14f, 26f, 18f, 26f);
                break;
            case "voip-phone":
                // The rectangle at the top is the display. The 3 by 3 grid below it sits at x =
                // 10.5, 15 and 19.5 and y = 16, 19.6 and 23.2.
                Box(6f, 5f, 20f, 23f, 3f);
                g.DrawRectangle(pen, 10f, 8f, 12f, 5f);
                for (int row = 0; row < 3; row++)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        g.FillRectangle(fill, 10.5f + (i * 4.5f), 16f + (row * 3.6f), 2.4f, 2f);
                    }
                }

                break;
            case "computer":
                // The tinted rectangle sits 3 units inside the box on every side, followed by a
                // neck and a foot.
                Box(3f, 5f, 26f, 17f, 2f);
                g.FillRectangle(tint, 6f, 8f, 20f, 11f);
                g.DrawLine(pen, 16f, 22f, 16f, 26f);
                g.DrawLine(pen, 10f, 27f, 22f, 27f);
                break;
            case "display":
                Box(2f, 5f, 28f, 18f, 1.5f);
                g.DrawLine(pen, 12f, 27f, 20f, 27f);
                g.DrawLine(pen, 16f, 23f, 16f, 27f);
                break;
            case "camera":
                // A background-filled disc with a solid centre, standing on a trapezoid whose open
                // top meets the disc's bottom at y = 21.
                g.FillEllipse(back, 7f, 3f, 18f, 18f);
                g.DrawEllipse(pen, 7f, 3f, 18f, 18f);
                g.FillEllipse(fill, 13f, 9f, 6f, 6f);
                g.DrawLines(pen, new[]
                {
                    new PointF(10f, 21f),
                    new PointF(8f, 29f),
                    new PointF(24f, 29f),
                    new PointF(22f, 21f),
                });
                break;
            case "printer":
                g.DrawRectangle(pen, 9f, 3f, 14f, 8f);
                // The tray rectangle is filled with background before its outline, so it hides the
                // body's lower edge where the two overlap (y 19 to 22).
                Box(3f, 11f, 26f, 11f, 2f);
                g.FillRectangle(back, 9f, 19f, 14f, 9f);
                g.DrawRectangle(pen, 9f, 19f, 14f, 9f);
                break;
            case "smartcard":
                Box(3f, 7f, 26f, 18f, 3f);
                g.FillRectangle(fill, 7f, 12f, 7f, 6f);
                break;
            case "fingerprint":
                for (int r = 0; r < 4; r++)
                {
                    // Concentric arcs about (16, 17): for r = 0 to 3 the radius is 3, 7, 11 and
                    // 15, and the sweep from 200° is 220°, 210°, 200° and 190°, so outer arcs end
                    // slightly earlier.
                    g.DrawArc(pen, 13 - (r * 4), 14 - (r * 4), 6 + (r * 8), 6 + (r * 8), 200f, 220 - (r * 10));
                }

                g.DrawLine(pen, 16f, 16f, 16f, 22f);
                break;
            case "serial":
                g.DrawPolygon(pen, new[]
                {
                    new PointF(3f, 10f),
                    new PointF(29f, 10f),
                    new PointF(25f, 22f),
                    new PointF(7f, 22f),
                });
                // Five pins on a 4-unit pitch from x = 7.5, then four from x = 9.5, offset by half
                // a pitch so they sit between the row above.
                for (int i = 0; i < 5; i++)
                {
                    g.FillEllipse(fill, 7.5f + (i * 4), 13f, 2.5f, 2.5f);
                }

                for (int i = 0; i < 4; i++)
                {
                    g.FillEllipse(fill, 9.5f + (i * 4), 17f, 2.5f, 2.5f);
                }

                break;
            case "headset":
            case "headphones":
                // The band is the upper half of a 22-unit circle (180° to 360°), and both cups are
                // solid rounded rectangles at its ends.
                g.DrawArc(pen, 5f, 4f, 22f, 22f, 180f, 180f);
                using (var cup = Rounded(new RectangleF(3f, 15f, 6f, 12f), 2f))
                {
                    g.FillPath(fill, cup);
                }

                using (var cup = Rounded(new RectangleF(23f, 15f, 6f, 12f), 2f))
                {
                    g.FillPath(fill, cup);
                }

                // Only "headset" adds the extra arc curving from the left cup; "headphones" shares
                // everything else.
                if (id == "headset")
                {
                    g.DrawArc(pen, 6f, 16f, 14f, 13f, 90f, 90f);
                }

                break;
            case "speaker":
                g.DrawPolygon(pen, new[]
                {
                    new PointF(4f, 12f),
                    new PointF(10f, 12f),
                    new PointF(17f, 6f),
                    new PointF(17f, 26f),
                    new PointF(10f, 20f),
                    new PointF(4f, 20f),
                });
                // Two arcs from -60° to 60° on the right of the cone, the second taller and wider
                // than the first.
                g.DrawArc(pen, 15f, 10f, 8f, 12f, -60f, 120f);
                g.DrawArc(pen, 15f, 5f, 13f, 22f, -60f, 120f);
                break;
            case "watch":
                // The strap lines are drawn first, so the background-filled face hides their ends
                // inside the circle; the polyline from the centre draws the two hands.
                g.DrawLine(pen, 12f, 2f, 20f, 2f);
                g.DrawLine(pen, 12f, 30f, 20f, 30f);
                g.DrawLine(pen, 12f, 2f, 11f, 8f);
                g.DrawLine(pen, 20f, 2f, 21f, 8f);
                g.DrawLine(pen, 12f, 30f, 11f, 24f);
                g.DrawLine(pen, 20f, 30f, 21f, 24f);
                g.FillEllipse(back, 7f, 7f, 18f, 18f);
                g.DrawEllipse(pen, 7f, 7f, 18f, 18f);
                g.DrawLines(pen, new[]
                {
                    new PointF(16f, 11f),
                    new PointF(16f, 16f),
                    new PointF(20f, 18f),
                });
                break;
            case "tag":
                g.DrawEllipse(pen, 8f, 8f, 16f, 16f);
                g.FillEllipse(fill, 13f, 13f, 6f, 6f);
                // Two 50° arcs on a 28-unit circle around the ring, one at the upper left (200° to
                // 250°) and one at the lower right (20° to 70°).
                g.DrawArc(pen, 2f, 2f, 28f, 28f, 200f, 50f);
                g.DrawArc(pen, 2f, 2f, 28f, 28f, 20f, 50f);
                break;
            case "sensor":
                g.DrawLine(pen, 14f, 4f, 14f, 18f);
                g.FillEllipse(back, 9f, 17f, 10f, 10f);
                g.DrawEllipse(pen, 9f, 17f, 10f, 10f);
                g.FillEllipse(fill, 12f, 20f, 4f, 4f);
                // The ticks use the thinner pen so they read lighter than the stem and bulb.
                g.DrawLine(thin, 20f, 7f, 24f, 7f);
                g.DrawLine(thin, 20f, 11f, 24f, 11f);
                g.DrawLine(thin, 20f, 15f, 24f, 15f);
                break;
            case "health":
                using (var heart = new GraphicsPath())
                {
                    // Two Béziers meeting at the top notch (16, 11) and the bottom tip (16, 27)
                    // form the heart; the trace over it uses the thin pen.
                    heart.AddBezier(16f, 27f, 2f, 18f, 3f, 6f, 16f, 11f);
                    heart.AddBezier(16f, 11f, 29f, 6f, 30f, 18f, 16f, 27f);
                    g.DrawPath(pen, heart);
                }

                g.DrawLines(thin, new[]
                {
                    new PointF(9f, 17f),
                    new PointF(13f, 17f),
                    new PointF(15f, 13f),
                    new PointF(18f, 21f),
                    new PointF(20f, 17f),
                    new PointF(23f, 17f),
                });
                break;
            case "car":
                // The nine points end where they start, so the body closes. The wheels are filled
                // with background so they cover the body's bottom line at y = 22.
                g.DrawLines(pen, new[]
                {
                    new PointF(3f, 22f),
                    new PointF(4f, 16f),
                    new PointF(9f, 14f),
                    new PointF(12f, 8f),
                    new PointF(21f, 8f),
                    new PointF(25f, 14f),
                    new PointF(29f, 16f),
                    new PointF(29f, 22f),
                    new PointF(3f, 22f),
                });
                g.FillEllipse(back, 6f, 19f, 7f, 7f);
                g.DrawEllipse(pen, 6f, 19f, 7f, 7f);
                g.FillEllipse(back, 19f, 19f, 7f, 7f);
                g.DrawEllipse(pen, 19f, 19f, 7f, 7f);
                break;
            case "network-adapter":
                g.DrawRectangle(pen, 5f, 5f, 22f, 18f);
                g.DrawLines(pen, new[]
                {
                    new PointF(10f, 23f),
                    new PointF(10f, 27f),
                    new PointF(22f, 27f),
                    new PointF(22f, 23f),
                });
                for (int i = 0; i < 4; i++)
                {
                    g.DrawLine(pen, 10 + (i * 4), 9f, 10 + (i * 4), 13f);
                }

                break;
            case "bluetooth":
                g.DrawLines(pen, Rune(new RectangleF(9f, 4f, 14f, 24f)));
                break;
            case "internet":
                // Winding fill mode makes the three overlapping ellipses and the rectangle fill as
                // one shape; with the default alternate mode the overlaps would be left empty.
                using (var ring = new GraphicsPath(FillMode.Winding))
                {
                    ring.AddEllipse(4, 13, 12, 12);
                    ring.AddEllipse(9, 6, 15, 15);
                    ring.AddEllipse(17, 11, 12, 12);
                    ring.AddRectangle(new RectangleF(10f, 17f, 14f, 8f));
                    g.FillPath(tint, ring);
                }

                // The outline is traced apart from the fill: the left half of the left circle, the
                // top of the middle circle from 200° to 340°, the right half of the right circle,
                // and a flat base at y = 25.
                g.DrawArc(pen, 4f, 13f, 12f, 12f, 90f, 180f);
                g.DrawArc(pen, 9f, 6f, 15f, 15f, 200f, 140f);
                g.DrawArc(pen, 17f, 11f, 12f, 12f, 270f, 180f);
                g.DrawLine(pen, 10f, 25f, 23f, 25f);
                break;
            case "router":
                // Two lines lean out from the top of the box, with dots at x = 7, 12 and 17 and a
                // short line on the right.
                Box(3f, 15f, 26f, 11f, 3f);
                g.DrawLine(pen, 9f, 15f, 7f, 6f);
                g.DrawLine(pen, 23f, 15f, 25f, 6f);
                for (int i = 0; i < 3; i++)
                {
                    g.FillEllipse(fill, 7 + (i * 5), 19.5f, 2.6f, 2.6f);
                }

                g.DrawLine(pen, 21f, 21f, 25f, 21f);
                break;
            case "switch":
                Box(2f, 10f, 28f, 13f, 2.5f);
                // Six ports on a 3.8-unit pitch from x = 5.5, as a taller row at y = 14 and a
                // short row at y = 18.5 beneath it.
                for (int i = 0; i < 6; i++)
                {
                    g.FillRectangle(fill, 5.5f + (i * 3.8f), 14f, 2.6f, 3f);
                }

                for (int i = 0; i < 6; i++)
                {
                    g.FillRectangle(fill, 5.5f + (i * 3.8f), 18.5f, 2.6f, 1.6f);
                }

                break;
            case "access-point":
                // A background-filled base ellipse with a centre dot and, above it, two arcs from
                // 220° to 320° of growing size.
                g.FillEllipse(back, 5f, 17f, 22f, 9f);
                g.DrawEllipse(pen, 5f, 17f, 22f, 9f);
                g.FillEllipse(fill, 14.5f, 20f, 3f, 3f);
                g.DrawArc(pen, 10f, 8f, 12f, 10f, 220f, 100f);
                g.DrawArc(pen, 6f, 3f, 20f, 16f, 220f, 100f);
                break;
            case "nas":
                Box(6f, 3f, 20f, 21f, 3f);
                // Three thin vertical lines at x = 11, 16 and 21, with a dot below them and a
                // stand beneath the box.
                for (int i = 0; i < 3; i++)
                {
                    g.DrawLine(thin, 11 + (i * 5), 7f, 11 + (i * 5), 16f);
                }

                g.FillEllipse(fill, 9f, 18.5f, 2.4f, 2.4f);
                g.DrawLine(pen, 16f, 24f, 16f, 28f);
                g.DrawLine(pen, 9f, 28f, 23f, 28f);
                break;
            case "virtual-machine":
                // The back box is drawn first, so the front Box's background fill hides the part
                // of it that overlaps; only the front box gets the tinted screen and the stand.
                Box(11f, 3f, 18f, 14f, 2f);
                Box(3f, 9f, 19f, 14f, 2f);
                g.FillRectangle(tint, 6f, 12f, 13f, 8f);
                g.DrawLine(pen, 12.5f, 23f, 12.5f, 27f);
                g.DrawLine(pen, 8f, 28f, 17f, 28f);
                break;
            case "ups":
                Box(8f, 3f, 16f, 26f, 3f);
                g.DrawLine(thin, 12f, 8f, 20f, 8f);
                g.FillPolygon(fill, new[]
                {
                    new PointF(17.5f, 11f),
                    new PointF(12f, 19f),
                    new PointF(15.5f, 19f),
                    new PointF(14f, 25f),
                    new PointF(20f, 16.5f),
                    new PointF(16.5f, 16.5f),
                });
                break;
            case "pdu":
                Box(2f, 11f, 24f, 10f, 2.5f);
                for (int i = 0; i < 3; i++)
                {
                    // Three thin rings at x = 5, 11.5 and 18, followed by a cord that leaves the
                    // right end at x = 26 and bends down.
                    g.DrawEllipse(thin, 5f + (i * 6.5f), 13.5f, 5f, 5f);
                }

                g.DrawLines(pen, new[]
                {
                    new PointF(26f, 16f),
                    new PointF(29f, 16f),
                    new PointF(29f, 26f),
                });
                break;
            case "segment":
                // Each node circle is 9 units wide from (x - 1, y - 1), so (5, 18) becomes a
                // circle centred at (8.5, 21.5) with radius 4.5; the three lines join the circles'
                // edges.
                var nodes = new (float X, float Y)[]
                {
                    (5f, 18f),
                    (16f, 7f),
                    (23f, 20f),
                };
                foreach (var (x, y) in nodes)
                {
                    g.FillEllipse(back, x - 1f, y - 1f, 9f, 9f);
                    g.DrawEllipse(pen, x - 1f, y - 1f, 9f, 9f);
                }

                g.DrawLine(pen, 11f, 18f, 16f, 14f);
                g.DrawLine(pen, 21f, 14f, 24f, 19f);
                g.DrawLine(pen, 12f, 22.5f, 22f, 23.5f);
                break;
            case "group":
                g.FillEllipse(fill, 5f, 13f, 6f, 6f);
                g.FillEllipse(fill, 13f, 13f, 6f, 6f);
                g.FillEllipse(fill, 21f, 13f, 6f, 6f);
                break;
            case "device":
                Box(7f, 6f, 18f, 20f, 4f);
                g.FillEllipse(fill, 14f, 20f, 4f, 4f);
                g.DrawLine(pen, 11f, 11f, 21f, 11f);
                break;
            default:
                // The fallback glyph: a rectangle with two filled squares, like "storage", but
                // over a solid rounded cabinet, with a lead running down to the bottom edge.
                g.DrawRectangle(pen, 9f, 3f, 14f, 10f);
                g.FillRectangle(fill, 12f, 6f, 3f, 3f);
                g.FillRectangle(fill, 17f, 6f, 3f, 3f);
                using (var cabinet = Rounded(new RectangleF(7f, 13f, 18f, 11f), 2f))
                {
                    g.FillPath(fill, cabinet);
                }

                g.DrawLine(pen, 16f, 24f, 16f, 30f);
                break;
        }
    }

    private static GraphicsPath Capsule(float x, float y, float width, float height)
    {
        // Half the shorter side becomes the radius, so Rounded turns the short ends into full
        // semicircles; 14 by 26 gives radius 7 and a 14-unit arc diameter.
        return Rounded(new RectangleF(x, y, width, height), Math.Min(width, height) / 2f);
    }

    /// <summary>
    /// The caller owns and disposes the returned path.
    /// </summary>
    private static GraphicsPath Rounded(RectangleF r, float radius)
    {
        var path = new GraphicsPath();
        // The arc diameter is twice the radius, capped at the shorter side and floored at 1:
        // radius 2 on 28 by 17 gives 4, radius 7 on 14 by 26 gives 14, and radius 0 gives 1.
        float d = Math.Max(1f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
        // Four quarter arcs run clockwise from the top-left corner. GraphicsPath joins consecutive
        // arcs with straight segments, and CloseFigure adds the final left edge.
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// All 40 ids, in order. "usb" has no case in Paint and draws the default glyph, while
    /// "headphones" and "headset" share one case.
    /// </summary>
    public static IReadOnlyList<string> Ids { get; } =
    [
        "chip", "hub", "usb", "keyboard", "mouse", "gamepad", "remote", "pen", "touch",
        "storage", "phone", "voip-phone", "computer", "display", "camera", "printer",
        "smartcard", "fingerprint", "serial", "headphones", "headset", "speaker", "watch",
        "tag", "sensor", "health", "car", "network-adapter", "bluetooth", "internet",
        "router", "switch", "access-point", "nas", "virtual-machine", "ups", "pdu",
        "segment", "group", "device",
    ];

}
