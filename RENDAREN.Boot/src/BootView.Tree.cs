/*
 * Builds the entry tree from the session's working copy and owner-draws both the tree and the
 * element list in the view's colors. FillTree groups the entries and restores the selection by id.
 * DrawTreeNode reads the same working copy again for each node to decide emphasis and badges, so
 * it depends on node tags holding entry ids. DrawElement relies on item tags to tell sections,
 * changed rows and inherited rows apart. The remaining members convert findings for the shared
 * panel, scale pixel sizes to the DPI, and release the menus and the session subscription.
 */
namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>The entry tree, and the drawing of the tree and the element list.</summary>
public sealed partial class BootView
{
    /// <summary>Every entry of the store, grouped by where it is used; each entry appears once, in its first group.</summary>
    private void FillTree()
    {
        if (session is null) return;
        var working = session.Working;
        // Holds the ids that already have a group, compared without case. Add returns false for a
        // repeat, and that drops the entry from every later group.
        var placed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This is lazy: nothing is placed until the loop below lists each group in array order, so
        // that order decides which group keeps a shared entry.
        IEnumerable<BcdEntry> Unplaced(IEnumerable<BcdEntry> entries) => entries.Where(e => placed.Add(e.Id));
        // Ids that resolve to no entry are dropped.
        IEnumerable<BcdEntry> Targets(IReadOnlyList<string> ids) => ids.Select(working.Find).OfType<BcdEntry>();
        // Groups in placement order: both manager kinds, then the menu, tools, the remaining
        // loaders, and firmware applications in firmware order followed by any others. After those
        // come the remaining applications (all kinds except inherited, device options and other),
        // then inherited entries sorted by title, and finally a catch-all for whatever is left.
        var groups = new (string Title, IEnumerable<BcdEntry> Entries)[]
        {
            (Strings.Group_Managers, Unplaced(working.Entries.Where(e => e.Kind is BcdObjectKind.BootManager or BcdObjectKind.FirmwareBootManager).OrderBy(e => e.Kind))),
            (Strings.Group_Menu, Unplaced(Targets(working.DisplayOrder))),
            (Strings.Group_Tools, Unplaced(Targets(working.ToolsOrder))),
            (Strings.Group_OtherLoaders, Unplaced(working.Entries.Where(e => e.Kind == BcdObjectKind.OsLoader))),
            (Strings.Group_Firmware, Unplaced(Targets(working.FirmwareOrder).Where(e => e.Kind == BcdObjectKind.FirmwareApplication).Concat(working.Entries.Where(e => e.Kind == BcdObjectKind.FirmwareApplication)))),
            (Strings.Group_OtherApplications, Unplaced(working.Entries.Where(e => e.Kind is not (BcdObjectKind.Inherited or BcdObjectKind.DeviceOptions or BcdObjectKind.Other)))),
            (Strings.Group_Inherited, Unplaced(working.Entries.Where(e => e.Kind == BcdObjectKind.Inherited).OrderBy(e => BcdTypes.Title(e)))),
            (Strings.Group_Other, Unplaced(working.Entries)),
        };

        tree.BeginUpdate();
        tree.Nodes.Clear();
        TreeNode? selectedNode = null;
        foreach (var (title, entries) in groups)
        {
            var list = entries.ToList();
            // Empty groups get no node.
            if (list.Count == 0)
                continue;
            var group = new TreeNode(title) { ImageKey = "group", SelectedImageKey = "group" };
            foreach (var entry in list)
            {
                var level = BcdFindings.Worst(working, entry);
                // The image key is the kind name plus a suffix for the worst finding, e.g.
                // OsLoader! for a loader with a problem and OsLoader? for one with a notice.
                var marker = entry.Kind + (level == FindingLevel.Problem ? "!" : level == FindingLevel.Notice ? "?" : "");
                var node = new TreeNode(BcdTypes.Title(entry)) { Tag = entry.Id, ImageKey = marker, SelectedImageKey = marker };
                group.Nodes.Add(node);
                // With no selection yet, the manager entry is picked.
                if (BcdIds.Equal(entry.Id, selectedId ?? ManagerId))
                    selectedNode = node;
            }
            tree.Nodes.Add(group);
        }
        tree.ExpandAll();
        tree.EndUpdate();
        if (selectedNode is not null)
            tree.SelectedNode = selectedNode;
        tree.SelectedNode?.EnsureVisible();
    }

    /// <summary>Draws a tree node: a chevron and bold title for groups, an icon, title and badges for entries.</summary>
    private void DrawTreeNode(object? sender, DrawTreeNodeEventArgs e)
    {
        if (e.Node is not { Bounds: not { IsEmpty: true } } node)
        {
            // A node without a place yet has nothing to draw.
        }
        else
        {
            // The row is painted across the full client width, not just the node's text bounds.
            var full = new Rectangle(0, node.Bounds.Y, tree.ClientSize.Width, tree.ItemHeight);
            // Group nodes have no tag, so they never get the selection fill.
            using (var back = new SolidBrush(e.State.HasFlag(TreeNodeStates.Selected) && e.Node.Tag is not null ? selection : surface))
                e.Graphics.FillRectangle(back, full);

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var iconSize = tree.ImageList?.ImageSize.Width ?? S(20);
            var iconLeft = node.Bounds.X;
            // The chevron or icon sits in the slot to the left of the text: one icon width plus a
            // 2-pixel gap.
            var chevronX = iconLeft - iconSize - S(2);
            var centerY = full.Y + (full.Height / 2);
            if (node.Nodes.Count > 0)
            {
                var cx = chevronX + S(8);
                using var chevronPen = new Pen(muted, 1.6F * this.DeviceDpi / 96F);
                if (node.IsExpanded)
                    e.Graphics.DrawLines(chevronPen, [new Point(cx - S(4), centerY - S(2)), new Point(cx, centerY + S(2)), new Point(cx + S(4), centerY - S(2))]);
                else
                    e.Graphics.DrawLines(chevronPen, [new Point(cx - S(2), centerY - S(4)), new Point(cx + S(2), centerY), new Point(cx - S(2), centerY + S(4))]);
            }
            else
            {
                var image = tree.ImageList?.Images[node.ImageKey];
                if (image is not null)
                    e.Graphics.DrawImage(image, chevronX, centerY - (image.Height / 2), image.Width, image.Height);
            }
            var textBounds = new Rectangle(iconLeft, full.Y, full.Right - iconLeft, full.Height);
            // Group nodes, and entries no longer in the working copy, are drawn as bold accent
            // titles without badges.
            if (node.Tag is not string id || session?.Working.Find(id) is not { } entry)
            {
                using var group = new Font(tree.Font, System.Drawing.FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, node.Text, group, textBounds, accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                return;
            }

            // A new entry counts as changed.
            var changed = session!.IsNew(id) || IsChanged(entry);
            var bold = changed ? new Font(tree.Font, System.Drawing.FontStyle.Bold) : null;
            try
            {
                TextRenderer.DrawText(e.Graphics, node.Text, bold ?? tree.Font, textBounds, changed ? accent : text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                var measured = TextRenderer.MeasureText(e.Graphics, node.Text, bold ?? tree.Font, textBounds.Size, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                var working = session.Working;
                var alias = session.IsNew(id) ? session.Alias(id) : BcdIds.Alias(id, working.CurrentId);
                // The alias is dropped when it equals the title. For example, a default entry that
                // is also running, with a title different from its alias, shows alias · default ·
                // current.
                var badges = string.Join(" · ", new[] { alias == node.Text ? null : alias, BcdIds.Equal(id, working.DefaultId) ? Strings.Badge_Default : null, BcdIds.Equal(id, working.CurrentId) ? Strings.Badge_Current : null }.Where(s => s is not null));
                // Badges are drawn only when more than 40 pixels remain past the measured title,
                // and they start 16 pixels after it.
                if (measured + 40 < textBounds.Width)
                    TextRenderer.DrawText(e.Graphics, badges, tree.Font, new Rectangle(textBounds.X + measured + 16, textBounds.Y, textBounds.Width - measured - 16, textBounds.Height), muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
            finally
            {
                bold?.Dispose();
            }
        }
    }
    /// <summary>Draws a section header or an element row.</summary>
    private void DrawElement(object? sender, DrawListViewItemEventArgs e)
    {
        // Rows are told apart by tag: section, changed or inherited; any other tag is drawn as a
        // plain row.
        var section = e.Item.Tag as string == "section";
        using (var back = new SolidBrush(e.Item.Selected && !section ? selection : surface))
            e.Graphics.FillRectangle(back, e.Bounds);

        if (section)
        {
            using var font = new Font(elements.Font, System.Drawing.FontStyle.Bold);
            TextRenderer.DrawText(e.Graphics, e.Item.Text, font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, e.Bounds.Width - 6, e.Bounds.Height), accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            return;
        }
        var tag = e.Item.Tag as string;
        var color = tag == "changed" ? accent : tag == "inherited" ? muted : text;
        // The name column is 188 pixels wide and always muted; the value column starts at 200 and
        // takes the row's color.
        TextRenderer.DrawText(e.Graphics, e.Item.Text, elements.Font, new Rectangle(e.Bounds.X + 6, e.Bounds.Y, 188, e.Bounds.Height), muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(e.Graphics, e.Item.SubItems.Count > 1 ? e.Item.SubItems[1].Text : "", elements.Font, new Rectangle(e.Bounds.X + 200, e.Bounds.Y, e.Bounds.Width - 200 - 6, e.Bounds.Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }

    /// <summary>All descendants of a control.</summary>
    private static System.Collections.Generic.IEnumerable<Control> Descendants(Control root)
    {
        // Depth-first: each child comes before its own descendants.
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var nested in Descendants(child))
                yield return nested;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooks the session event so the session no longer calls into the disposed view.
            if (session is not null)
                session.Changed -= SessionChanged;
            menu.Dispose();
            backupMenu.Dispose();
            restartMenu.Dispose();
            openMenu.Dispose();
            tree.ImageList?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>Converts a per-entry finding for the shared panel, including a repair affordance.</summary>
    private RendarenFinding Shared(BootFinding finding)
    {
        // A repair is offered when the view can edit, or when it has neither Apply nor Options and
        // is only a command to show. Its label ends in an ellipsis for options, nothing for a
        // direct apply, and the command mark otherwise.
        var repair = finding.Repair is not null && ((finding.Repair.Apply is null && finding.Repair.Options is null) || CanEdit)
            ? "→ " + finding.Repair.Title + (finding.Repair.Options is not null ? " …" : finding.Repair.Apply is not null ? "" : "  " + Strings.Repair_CommandMark)
            : null;
        // The level is cast by number, so the two level enums must keep matching values.
        return new RendarenFinding((RendarenFindingLevel)finding.Level, finding.Text, finding.Source is null ? null : string.Format(Strings.Finding_Source, finding.Source), repair, finding);
    }

    /// <summary>
    /// Scales a 96-DPI pixel count to the control's DPI; at 144 DPI, S(8) is 12.
    /// </summary>
    private int S(int logical) => this.LogicalToDeviceUnits(logical);
}
