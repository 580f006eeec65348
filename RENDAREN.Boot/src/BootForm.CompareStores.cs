/*
 * Shows the difference between two stores as a list grouped by entry and reports which rows the
 * user ticked. Each row is tagged with its BcdDifference, and the check state is read back through
 * `Chosen` and written through `Tick`. Rows that cannot be restored are blocked from being ticked,
 * and Restore stays disabled until at least one row is ticked.
 */
using System.Runtime.InteropServices;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Boot;

/// <summary>The difference between two stores, grouped by entry. Where restoring
/// is allowed, the entries that can be restored may be ticked and are handed
/// back through <see cref="Chosen"/>.</summary>
sealed class CompareDialog : RendarenDialog
{
    readonly BcdDiff diff;
    readonly ListView rows = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };

    public CompareDialog(BcdDiff diff, string hereLabel, string thereLabel, bool canRestore)
    {
        this.diff = diff;
        Text = Strings.Diff_Title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new(980, 560);
        MinimumSize = new(640, 360);

        // This overrides the initializer's CheckBoxes = true, so when restoring is not allowed no
        // check boxes appear at all.
        rows.CheckBoxes = canRestore;
        rows.Columns.Add(Strings.Diff_Entry, 230);
        rows.Columns.Add(Strings.Diff_Element, 170);
        rows.Columns.Add(Strings.Diff_Here, 270);
        rows.Columns.Add(Strings.Diff_There, 270);

        foreach (var entry in diff.Differences.GroupBy(d => d.Entry))
        {
            var group = new ListViewGroup(entry.Key);
            rows.Groups.Add(group);
            foreach (var d in entry)
            {
                // When a whole entry exists on only one side, a marker text replaces the element
                // name; otherwise a null element shows as empty.
                var element = d.Kind switch
                {
                    DiffKind.OnlyHere => Strings.Diff_OnlyHere,
                    DiffKind.OnlyThere => Strings.Diff_OnlyThere,
                    _ => d.Element ?? "",
                };
                // The tag carries the difference itself, and `Chosen` and `Tick` cast it back, so
                // every row needs a BcdDifference tag.
                var item = new ListViewItem(new[] { d.Entry, element, d.HereText ?? "–", d.ThereText ?? "–" }, group) { Tag = d };
                if (!d.CanRestore) item.ForeColor = Palette.Muted;
                rows.Items.Add(item);
            }
        }

        // A difference this machine cannot restore never stays ticked.
        rows.ItemCheck += (_, e) =>
        {
            // Overwriting NewValue cancels the tick before it takes effect; this also covers ticks
            // set from code through `Tick`.
            if (rows.Items[e.Index].Tag is BcdDifference d && !d.CanRestore)
                e.NewValue = CheckState.Unchecked;
        };

        var header = new Label
        {
            Text = string.Format(Strings.Diff_Header, hereLabel, thereLabel, diff.Differences.Count)
                + (canRestore ? Environment.NewLine + Strings.Diff_RestoreHint : ""),
            Dock = DockStyle.Top,
            Height = 62,
            Padding = new(14, 10, 14, 0),
        };

        var body = new Panel { Dock = DockStyle.Fill, Padding = new(14, 0, 14, 0) };
        body.Controls.Add(rows);
        // This label is added after `rows`, so it docks to the top first and the filling list
        // takes the space below it.
        if (diff.Differences.Count == 0)
            body.Controls.Add(new Label { Text = Strings.Diff_None, Dock = DockStyle.Top, Height = 30 });

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 52, Padding = new(12, 10, 12, 10) };
        var close = new RendarenButton { Text = Strings.TechnicalDetails_Close, DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new(110, 30) };
        var restore = new RendarenButton { Text = Strings.Diff_Restore, DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = new(150, 30), Visible = canRestore, Enabled = false };
        var copy = new RendarenButton { Text = Strings.Diff_Copy, AutoSize = true, MinimumSize = new(130, 30) };
        copy.Click += delegate
        {
            // The clipboard can be held by another process; if the copy fails, it is dropped
            // silently.
            try { Clipboard.SetText(diff.Report(hereLabel, thereLabel)); }
            catch (ExternalException) { }
        };
        rows.ItemChecked += delegate { restore.Enabled = rows.CheckedItems.Count > 0; };

        buttons.Controls.AddRange([close, restore, copy]);
        // WinForms docks controls in reverse order of addition, so the header and the buttons
        // claim their edges before the body fills what is left.
        Controls.AddRange([body, buttons, header]);
        CancelButton = close;
    }

    /// <summary>
    /// The list is rebuilt on every read from the current check state; rows that cannot be restored
    /// never appear, because the ItemCheck handler keeps them unchecked.
    /// </summary>
    public IReadOnlyList<BcdDifference> Chosen =>
        rows.CheckedItems.Cast<ListViewItem>().Select(i => (BcdDifference)i.Tag!).ToList();

    /// <summary>
    /// Sets every row's tick from the predicate, but a selected row that cannot be restored is
    /// still forced back to unchecked.
    /// </summary>
    internal void Tick(Func<BcdDifference, bool> which)
    {
        foreach (ListViewItem item in rows.Items)
            item.Checked = which((BcdDifference)item.Tag!);
    }
}
