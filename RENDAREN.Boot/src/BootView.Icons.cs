/*
 * Draws the kind icons for the entry tree and the boot path with GDI+, in the palette's colours.
 * Create makes one image per object kind and mark, plus a file image, each keyed by name so
 * callers look it up by kind and mark. Every image is drawn in a fixed 20-unit space that Canvas
 * scales to the requested device size, so the same coordinates serve any DPI. Draw picks a shape
 * by kind and, for a mark, lays a danger or warning badge over the lower-right corner.
 */
namespace RENDAREN.Boot;

using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

/// <summary>The icons of the entry tree and the boot path.</summary>
public sealed partial class BootView
{
    /// <summary>The icons of the tree. Built for a device size; <see cref="BootView.RebuildIcons"/> replaces it on a DPI change.</summary>
    internal static class Icons
    {
        /// <summary>An image list of every kind, with and without a marker, for the palette.</summary>
        public static ImageList Create(ThemePalette palette, int size = 20)
        {
            // 32-bit colour keeps the alpha of the anti-aliased edges.
            var list = new ImageList { ImageSize = new Size(size, size), ColorDepth = ColorDepth.Depth32Bit };
            // Keys are the kind's name followed by the mark, for example OsLoader, OsLoader! and
            // OsLoader?, so each kind has three images.
            foreach (var kind in Enum.GetValues<BcdObjectKind>())
                foreach (var mark in new[] { "", "!", "?" })
                    list.Images.Add(kind + mark, Draw(kind, mark, palette, size));
            list.Images.Add("file", File(palette, size));
            return list;
        }

        /// <summary>
        /// At size 40 the scale is 2, so a 7-unit square becomes 14 pixels; at 20 the drawing is
        /// one to one.
        /// </summary>
        private static (Bitmap Bitmap, Graphics Graphics) Canvas(int size)
        {
            // The caller disposes the Graphics; the Bitmap is returned to go into the image list.
            var bitmap = new Bitmap(size, size);
            var graphics = Graphics.FromImage(bitmap);
            graphics.ScaleTransform(size / 20F, size / 20F); // The drawing below is in a 20x20 space.
            return (bitmap, graphics);
        }

        /// <summary>The seed colours for this palette's kind accents: primary and the strong variant.</summary>
        public static (Color Primary, Color Strong) KindColors(ThemePalette palette)
        {
            // Kind colours come from the palette, so the icons follow the theme.
            var accents = palette.CategoryColors(2);
            // The first accent is the fill for most kinds; the second, stronger one is used for
            // outlines and the managers.
            return (accents[0], accents[1]);
        }

        /// <summary>A document with a fold.</summary>
        private static Bitmap File(ThemePalette palette, int size)
        {
            var (bitmap, graphics) = Canvas(size);
            // Only the Graphics is disposed; the returned bitmap stays alive for the image list.
            using (graphics)
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var sheet = new SolidBrush(palette.Muted);
                // The fold and the rules use the text colour that contrasts with the muted sheet,
                // so they stand out on it.
                using var fold = new SolidBrush(RendarenButton.ContrastText(palette.Muted));
                // A sheet with its top-right corner folded under, and three rules where the text would be.
                graphics.FillPolygon(sheet, [new Point(4, 1), new Point(12, 1), new Point(16, 5), new Point(16, 19), new Point(4, 19)]);
                graphics.FillPolygon(fold, [new Point(12, 1), new Point(16, 5), new Point(12, 5)]);
                // Three rules, at y 9, 12 and 15, each 7 units wide.
                for (var y = 9; y <= 15; y += 3)
                    graphics.FillRectangle(fold, 7, y, 7, 1);
                return bitmap;
            }
        }

        private static Bitmap Draw(BcdObjectKind kind, string mark, ThemePalette palette, int size)
        {
            var (bitmap, graphics) = Canvas(size);
            using (graphics)
            {
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var (colorValue, strongValue) = KindColors(palette);
                using var color = new SolidBrush(colorValue);
                using var strong = new SolidBrush(strongValue);
                using var muted = new SolidBrush(palette.Muted);
                using var outline = new Pen(strongValue, 2);
                switch (kind)
                {
                    case BcdObjectKind.BootManager:
                        // A panel with a list on it.
                        graphics.FillRectangle(strong, 2, 3, 16, 14);
                        using (var panel = new SolidBrush(RendarenButton.ContrastText(strongValue)))
                        {
                            graphics.FillRectangle(panel, 5, 6, 10, 2);
                            graphics.FillRectangle(panel, 5, 10, 10, 2);
                            graphics.FillRectangle(panel, 5, 14, 6, 1);
                        }
                        break;
                    // The three firmware kinds share a chip: three pin lines each way at 6, 10 and
                    // 14 behind a 12-unit square; only the firmware manager uses the strong
                    // colour.
                    case BcdObjectKind.FirmwareBootManager or BcdObjectKind.EfiApplication or BcdObjectKind.FirmwareApplication:
                        using (var pins = new Pen(palette.Muted, 1.5F))
                            for (var pin = 0; pin < 3; pin++)
                            {
                                var offset = 6 + pin * 4;
                                graphics.DrawLine(pins, offset, 1, offset, 18);
                                graphics.DrawLine(pins, 1, offset, 18, offset);
                            }
                        graphics.FillRectangle(kind == BcdObjectKind.FirmwareBootManager ? strong : color, 4, 4, 12, 12);
                        break;
                    // Both loader kinds are four 7-unit squares with a 2-unit gap between them.
                    case BcdObjectKind.OsLoader or BcdObjectKind.LegacyLoader:
                        graphics.FillRectangle(color, 2, 2, 7, 7);
                        graphics.FillRectangle(color, 11, 2, 7, 7);
                        graphics.FillRectangle(color, 2, 11, 7, 7);
                        graphics.FillRectangle(color, 11, 11, 7, 7);
                        break;
                    // Clipping out an offset circle leaves a crescent of the filled one.
                    case BcdObjectKind.Resume:
                        using (var cut = new GraphicsPath())
                        {
                            cut.AddEllipse(8, 1, 12, 12);
                            graphics.SetClip(cut, System.Drawing.Drawing2D.CombineMode.Exclude);
                            graphics.FillEllipse(color, 3, 3, 14, 14);
                            graphics.ResetClip();
                        }
                        break;
                    // A module with four contrasting bars on it and a muted strip below.
                    case BcdObjectKind.MemoryDiagnostics:
                        graphics.FillRectangle(color, 1, 6, 18, 8);
                        using (var bars = new SolidBrush(RendarenButton.ContrastText(colorValue)))
                            for (var bar = 0; bar < 4; bar++)
                                graphics.FillRectangle(bars, 3 + bar * 4, 8, 2, 4);
                        graphics.FillRectangle(muted, 2, 14, 16, 2);
                        break;
                    // A ring with eight spokes, one every 45 degrees, running from radius 5 to 8.5
                    // around the centre at (10, 10).
                    case BcdObjectKind.Inherited:
                        graphics.DrawEllipse(outline, 5, 5, 10, 10);
                        for (var spoke = 0; spoke < 8; spoke++)
                        {
                            var angle = spoke * Math.PI / 4;
                            graphics.DrawLine(outline, 10 + (float)Math.Cos(angle) * 5, 10 + (float)Math.Sin(angle) * 5, 10 + (float)Math.Cos(angle) * 8.5F, 10 + (float)Math.Sin(angle) * 8.5F);
                        }
                        break;
                    case BcdObjectKind.DeviceOptions:
                        // A muted disc with a 4-unit hole cut out by the clip.
                        using (var ring = new GraphicsPath()) { ring.AddEllipse(8, 8, 4, 4); graphics.SetClip(ring, System.Drawing.Drawing2D.CombineMode.Exclude); graphics.FillEllipse(muted, 2, 2, 16, 16); graphics.ResetClip(); }
                        break;
                    // Any other kind gets a small muted dot.
                    default:
                        graphics.FillEllipse(muted, 5, 5, 10, 10);
                        break;
                }
                // A marked image first gets a surface-coloured disc so the badge stands apart from
                // the shape beneath; "!" uses Danger and "?" Warning.
                if (mark.Length > 0)
                {
                    using var badge = new SolidBrush(mark == "!" ? palette.Danger : palette.Warning);
                    using var gap = new SolidBrush(palette.Surface);
                    graphics.FillEllipse(gap, 11, 11, 9, 9);
                    graphics.FillEllipse(badge, 12, 12, 7, 7);
                }
                return bitmap;
            }
        }
    }
}
