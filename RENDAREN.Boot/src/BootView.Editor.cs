/*
 * Fills the right-hand side for the selected entry (title and kind, findings, the settings editor,
 * an element list and the action buttons) and keeps the pending bar, toolbar buttons and summary
 * line in step with the session. ShowSelection is the entry point after a selection or session
 * change and ends with UpdatePending, so the buttons follow CanEdit. The element list shows the
 * entry's own elements, marked where they differ from what was read, then one section per
 * inherited object holding only the values the entry does not set itself.
 */
namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

/// <summary>The selected entry's details, element list and findings.</summary>
public sealed partial class BootView
{
    /// <summary>Shows the wait cursor on a control while in scope.</summary>
    private sealed class CursorScope : IDisposable
    {
        private readonly Control control;
        /// <summary>
        /// The cursor is set when the scope is created and reset to Default on dispose, not to
        /// whatever it was before.
        /// </summary>
        public CursorScope(Control control) { this.control = control; control.Cursor = Cursors.WaitCursor; }
        public void Dispose() => control.Cursor = Cursors.Default;
    }
    /// <summary>Fills the details for the selected entry.</summary>
    /// <param name="rebuildEditor">Whether the selection changed — a refresh of the same entry keeps the inputs and focus.</param>
    private void ShowSelection(bool rebuildEditor)
    {
        var entry = SelectedEntry;
        var working = session?.Working;
        // No entry but a selected id means the id points at nothing in the working state; it is
        // shown by its alias, with a missing-value note as the kind.
        titleLabel.Text = entry is null ? selectedId is null ? "" : BcdIds.Alias(selectedId, null) : BcdTypes.Title(entry);
        // A new entry not yet in the store shows the session's alias and a not-applied note; any
        // other entry shows its alias relative to the current entry's id.
        kindLabel.Text = entry is null ? selectedId is null ? "" : Strings.Value_Missing
            : BcdTypes.KindName(entry.Kind) + " · " + (session!.IsNew(entry.Id) ? session.Alias(entry.Id) + " · " + Strings.Copy_NotApplied : BcdIds.Alias(entry.Id, working!.CurrentId));
        findings.Show(entry is null || working is null ? [] : BcdFindings.For(working, entry).Select(Shared));

        if (rebuildEditor)
            editor.ShowEntry(session!, entry?.Id, !CanEdit);
        else
            editor.Bind();

        FillElements(entry);
        FillActions(entry);
        UpdatePending();
    }

    private void FillElements(BcdEntry? entry)
    {
        // BeginUpdate and EndUpdate keep the list from redrawing for every added row.
        elements.BeginUpdate();
        elements.Items.Clear();
        if (entry is not null && session is not null)
        {
            var working = session.Working;
            var original = session.Original.Find(entry.Id);
            elements.Items.Add(new ListViewItem([Strings.Elements_Own, ""]) { Tag = "section" });
            // Elements are sorted by numeric type. The tag is null when the value matches the
            // entry as read and "changed" otherwise, which includes every value of an entry
            // missing from the original.
            foreach (var (element, value) in entry.Elements.OrderBy(e => e.Key))
                elements.Items.Add(new ListViewItem([BcdElementCatalog.Name(entry.Type, element), BcdFormat.Value(working, entry, element, value)])
                {
                    Tag = original is not null && BcdValue.Same(original[element], value) ? null : "changed",
                    ToolTipText = $"0x{element:x8}",
                });
            // An entry with no elements of its own still gets a placeholder row under its section.
            if (entry.Elements.Count == 0)
                elements.Items.Add(new ListViewItem([Strings.Value_Empty, ""]));

            // The inherited objects: each section names where those values come from.
            if (entry[InheritElement] as BcdObjectList is { } options)
                foreach (var source in options.Ids.Select(working.Find).OfType<BcdEntry>())
                {
                    // A value set on the entry itself wins and is already in the list above.
                    var inherited = Inherited(working, source, 0).Where(r => entry[r.Element] is null)
                        .GroupBy(r => r.Element).Select(g => g.First()).ToList();
                    // An object that adds nothing the entry lacks gets no section at all.
                    if (inherited.Count == 0)
                        continue;
                    elements.Items.Add(new ListViewItem([string.Format(Strings.Elements_From, BcdTypes.Title(source)), ""]) { Tag = "section" });
                    // Values that come from a deeper object than the listed one carry that
                    // object's title in brackets.
                    foreach (var (element, value, from) in inherited)
                        elements.Items.Add(new ListViewItem([BcdElementCatalog.Name(entry.Type, element), BcdFormat.Value(working, entry, element, value)
                            + (ReferenceEquals(from, source) ? "" : "  (" + BcdTypes.Title(from) + ")")]) { Tag = "inherited" });
                }
        }
        elements.EndUpdate();
    }

    /// <summary>What an entry inherits through the objects it lists, up to eight levels deep.</summary>
    private static IEnumerable<(uint Element, BcdValue Value, BcdEntry From)> Inherited(BcdSnapshot working, BcdEntry parent, int depth)
    {
        // The parent's own elements come first, except its inherit list, then recursively those of
        // each object it lists. Because nearer rows come first, the caller's GroupBy and First
        // keep the nearest value for each element, and the depth limit ends a cycle of objects
        // that list each other.
        foreach (var (element, value) in parent.Elements.Where(e => e.Key != InheritElement).OrderBy(e => e.Key))
            yield return (element, value, parent);
        if (depth < 8 && parent[InheritElement] as BcdObjectList is { } options)
            foreach (var source in options.Ids.Select(working.Find).OfType<BcdEntry>())
                foreach (var row in Inherited(working, source, depth + 1))
                    yield return row;
    }

    private void UpdateSummary()
    {
        if (session is null)
            return;
        var working = session.Working;
        // Problems and notices are counted over the whole working state, not just the selected
        // entry.
        var (problems, notices) = BcdFindings.Count(working);
        var parts = new List<string>();
        // A snapshot file is named first; otherwise a WMI store with a non-empty StoreFile names
        // that file.
        if (loadedFrom is not null)
            parts.Add(string.Format(Strings.Summary_FromFile, loadedFrom));
        else if (store is WmiBcdStore { StoreFile: { Length: > 0 } file })
            parts.Add(string.Format(Strings.Summary_StoreFile, file));
        // The entry count is the length of the display order, not the number of objects in the
        // store.
        parts.Add(string.Format(Strings.Summary_Entries, working.DisplayOrder.Count));
        if (working.Find(working.DefaultId) is { } def) parts.Add(string.Format(Strings.Summary_Default, BcdTypes.Title(def)));
        if (working.Timeout is { } timeout) parts.Add(string.Format(Strings.Summary_Timeout, timeout));
        if (problems > 0) parts.Add(string.Format(Strings.Summary_Problems, problems));
        if (notices > 0) parts.Add(string.Format(Strings.Summary_Notices, notices));
        summary.Text = string.Join(" · ", parts);
    }

    /// <summary>Shows or hides the pending-changes bar. An unchanged session contains nothing to offer.</summary>
    private void UpdatePending()
    {
        var count = session?.Changes().Count ?? 0;
        // The bar stays hidden for a loaded snapshot, which cannot be applied.
        pendingBar.Visible = count > 0 && loadedFrom is null;
        pendingLabel.Text = string.Format(Strings.Pending_Count, count);
        applyButton.Enabled = discardButton.Enabled = CanEdit;
        // fromDisk is true for the running system's store: a WMI store with an empty StoreFile, as
        // the parameterless constructor creates.
        var fromDisk = session is not null && loadedFrom is null && store is WmiBcdStore { StoreFile.Length: 0 };
        newButton.Enabled = CanEdit;
        // Repairs without Apply always count; repairs that change the store count only while
        // editing is possible.
        var repairsCount = session is null ? 0 : BcdFindings.Repairs(session.Working).Count(r => r.Finding.Repair!.Apply is null || CanEdit);
        repairsButton.Visible = repairsCount > 0;
        repairsButton.Text = string.Format(Strings.View_RepairsCount, repairsCount);
        backupButton.Enabled = session is not null && loadedFrom is null && store is not null && !IsApplying;
        // Restart is offered only for the running system and never during a write.
        restartButton.Enabled = fromDisk && !IsApplying;
    }
}
