/*
 * Turns a TreeView into an owner-drawn navigation list. Apply records a palette provider per tree
 * in a weak table, switches the tree to full owner drawing with flat rows, and hooks DrawNode and
 * focus events once. Draw asks the provider for a palette on every paint, fills the row or a
 * selection, adds a rounded accent when focused, then an image chosen by ImageOf, a chevron for
 * nodes with children and finally the text. Calling Apply again only swaps the provider and
 * repaints.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Drawing = System.Drawing;
using DG = System.Drawing.Drawing2D;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms
{
    /// <summary>Paints navigation rows with flat selection, a rounded focus accent, chevrons, and per-theme colors.</summary>
    public static class NavigationTreeStyle
    {
        /// <summary>
        /// Weak keys let a disposed tree be collected without unregistering; the provider is looked
        /// up on each paint so swapping it takes effect at once.
        /// </summary>
        private static readonly ConditionalWeakTable<TreeView, Func<ThemePalette>> Applied = new();

        public static bool IsApplied(TreeView tree) { return Applied.TryGetValue(tree, out _); }

        public static void Apply(TreeView tree, Func<ThemePalette> palette)
        {
            ArgumentNullException.ThrowIfNull(tree, nameof(tree));
            ArgumentNullException.ThrowIfNull(palette, nameof(palette));

            // Already styled: replace the provider and repaint, skipping the setup below so
            // handlers are not added twice.
            if (Applied.TryGetValue(tree, out _ ))
            {
                Applied.AddOrUpdate(tree, palette);
                tree.Invalidate();
                return;
            }

            Applied.Add(tree, palette);
            // OwnerDrawAll hands every part of the row, including expand glyphs, to Draw.
            tree.DrawMode = TreeViewDrawMode.OwnerDrawAll;
            tree.ShowLines = false;
            tree.FullRowSelect = true;
            tree.HotTracking = false;
            tree.BorderStyle = BorderStyle.None;
            // Rows are at least 28 pixels at 96 DPI scaled by the tree's DPI, so 42 at 144 DPI; a
            // taller existing height is kept.
            tree.ItemHeight = Math.Max(tree.ItemHeight, (int)Math.Round(28 * tree.DeviceDpi / 96f));
            tree.DrawNode += (_, e) => Draw(tree, e);
            // Only the selected row looks different with focus, so only it is repainted.
            tree.GotFocus += (_, _) => InvalidateSelected(tree);
            tree.LostFocus += (_, _) => InvalidateSelected(tree);
            tree.Invalidate();
        }

        // Focus adds or removes only the selected row's indicator.
        private static void InvalidateSelected(TreeView tree)
        {
            var node = tree.SelectedNode;
            if (node is null)
                return;
            var bounds = node.Bounds;
            // An empty rectangle means there is no visible row to repaint.
            if (!bounds.IsEmpty)
                tree.Invalidate(new Drawing.Rectangle(0, bounds.Top, tree.ClientSize.Width, bounds.Height));
        }

        private static void Draw(TreeView tree, DrawTreeNodeEventArgs e)
        {
            if (e.Node is null || e.Bounds.IsEmpty) return;

            // Without a registered provider or with a null palette, the row falls back to system
            // drawing.
            if (!Applied.TryGetValue(tree, out var paletteFactory) || paletteFactory() is not { } palette)
            {
                e.DrawDefault = true;
                return;
            }

            var node = e.Node;
            var graphics = e.Graphics;
            // The row spans the full client width from x 0, not just the node's text bounds.
            var bounds = new Drawing.Rectangle(0, e.Bounds.Top, tree.ClientSize.Width, e.Bounds.Height);
            var selected = node.IsSelected;
            // An opaque tree BackColor wins; a translucent one falls back to the palette surface
            // since rows are filled directly.
            var background = tree.BackColor.A == 255 ? tree.BackColor : palette.Surface;
            var scale = tree.DeviceDpi / 96f;
            if (selected)
                ThemePainter.Selection(graphics, bounds, palette, background, tree.Focused, scale);
            else
                using (var brush = new Drawing.SolidBrush(background)) graphics.FillRectangle(brush, bounds);

            var state = graphics.Save();
            graphics.SmoothingMode = DG.SmoothingMode.AntiAlias;
            var itemScale = tree.DeviceDpi / 96f;
            if (selected && tree.Focused)
            {
                // At 96 DPI this is a 3-pixel-wide pill at x 1 made of two half circles inset 6
                // pixels from the row edges; in a 28-pixel row it spans y 6 to 22.
                var accentWidth = 3f * itemScale;
                var inset = 6f * itemScale;
                using var pill = new DG.GraphicsPath();
                pill.AddArc(1, bounds.Top + inset, accentWidth, accentWidth, 180, 180);
                pill.AddArc(1, bounds.Bottom - inset - accentWidth, accentWidth, accentWidth, 0, 180);
                pill.CloseFigure();
                using var accent = new Drawing.SolidBrush(palette.Accent);
                graphics.FillPath(accent, pill);
            }
            // Node bounds begin at the text, so the tree's indentation places it and the image
            // sits 3 pixels to its left.
            var iconLeft = node.Bounds.Left;
            var imageStart = iconLeft;
            using var image = ImageOf(tree, node, selected);
            if (image is not null)
            {
                var size = tree.ImageList!.ImageSize;
                imageStart = iconLeft - size.Width - 3;
                graphics.InterpolationMode = DG.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, new Drawing.Rectangle(imageStart, bounds.Top + (bounds.Height - size.Height) / 2, size.Width, size.Height));
            }

            if (node.Nodes.Count > 0)
            {
                var chevronScale = itemScale;
                // The chevron is centered 11 scaled pixels left of the image or text; at 96 DPI it
                // is 8 by 4 pixels, pointing down when expanded and right when collapsed, and is
                // skipped if it would cross x 1.
                var centerX = imageStart - 11 * chevronScale;
                var centerY = bounds.Top + bounds.Height / 2f;
                var glyph = 2f * chevronScale;
                var half = 4f * chevronScale;
                if (centerX - half >= 1)
                {
                    using var chevron = new Drawing.Pen(palette.Muted, 1.5f * chevronScale) { StartCap = DG.LineCap.Round, EndCap = DG.LineCap.Round, LineJoin = DG.LineJoin.Round };
                    if (node.IsExpanded)
                        graphics.DrawLines(chevron, [new Drawing.PointF(centerX - half, centerY - glyph), new Drawing.PointF(centerX, centerY + glyph), new Drawing.PointF(centerX + half, centerY - glyph)]);
                    else
                        graphics.DrawLines(chevron, [new Drawing.PointF(centerX - glyph, centerY - half), new Drawing.PointF(centerX + glyph, centerY), new Drawing.PointF(centerX - glyph, centerY + half)]);
                }
            }
            // Restoring drops antialiasing and bicubic interpolation before the text is drawn.
            graphics.Restore(state);

            // A disabled tree mutes all text; otherwise a node's own ForeColor wins over the
            // palette text.
            var foreground = tree.Enabled
                ? (node.ForeColor.IsEmpty ? palette.Text : node.ForeColor)
                : palette.Muted;
            // NoPrefix keeps ampersands literal and EndEllipsis trims long names, leaving 4 pixels
            // at the right edge.
            TextRenderer.DrawText(graphics, node.Text,
                node.NodeFont ?? tree.Font,
                new Drawing.Rectangle(iconLeft, bounds.Top, Math.Max(0, bounds.Right - iconLeft - 4), bounds.Height),
                foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }

        // Selected and unselected rows can use different images: the node's key
        // comes first, then its index, then the tree's default indexes.
        private static Drawing.Image? ImageOf(TreeView tree, TreeNode node, bool selected)
        {
            var imageList = tree.ImageList;
            if (imageList is null || imageList.Images.Count == 0) return null;

            var key = selected && !string.IsNullOrEmpty(node.SelectedImageKey) ? node.SelectedImageKey : node.ImageKey;
            if (!string.IsNullOrEmpty(key) && imageList.Images.ContainsKey(key)) return imageList.Images[key];
            var i = selected && node.SelectedImageIndex >= 0 ? node.SelectedImageIndex : node.ImageIndex;
            // With no node index the tree's indexes apply, and an unset ImageIndex clamps to 0, so
            // a node and tree both at -1 show image 0; the uint cast turns negatives into huge
            // values so one comparison rejects both ends.
            if (i < 0) i = selected && tree.SelectedImageIndex >= 0 ? tree.SelectedImageIndex : Math.Max(0, tree.ImageIndex);
            // Never let an out-of-range index throw on every repaint.
            return (uint)i < imageList.Images.Count ? imageList.Images[i] : null;
        }
    }
}
