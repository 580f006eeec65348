/*
 * Decides which commands an entry offers and in which ordered list it lives, and shows those
 * commands both as buttons and in the context menu. Actions builds EntryAction records whose Run
 * closures edit the session; FillActions and FillMenu both draw from it, so buttons and menu offer
 * the same commands. ListOf gives the owner and list element that serve both the Up and Down
 * commands and drag moves through MoveTo.
 */
namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System.Linq;
using System.Windows.Forms;

/// <summary>The commands for the selected entry and where an entry is listed.</summary>
public sealed partial class BootView
{
    /// <summary>The commands that make sense for the selected entry in the current mode.</summary>
    private System.Collections.Generic.List<EntryAction> Actions(BcdEntry? entry)
    {
        var list = new System.Collections.Generic.List<EntryAction>();
        // No entry, no session or no edit rights gives an empty list, which hides the action
        // panel.
        if (entry is null || session is null || !CanEdit)
            return list;

        var working = session.Working;
        var id = entry.Id;
        // Ids are compared through BcdIds.Equal rather than plain string equality.
        var inMenu = working.DisplayOrder.Any(i => BcdIds.Equal(i, id));
        var inTools = working.ToolsOrder.Any(i => BcdIds.Equal(i, id));
        var inFirmware = working.FirmwareOrder.Any(i => BcdIds.Equal(i, id));
        // These four kinds get the default, start-once and menu commands.
        var startable = entry.Kind is BcdObjectKind.OsLoader or BcdObjectKind.LegacyLoader or BcdObjectKind.EfiApplication or BcdObjectKind.Resume;

        if (startable && !BcdIds.Equal(id, working.DefaultId))
            list.Add(new(Strings.Action_SetDefault, () =>
            {
                session.SetDefault(id);
                if (!inMenu)
                    // The default is the head of the menu; an entry reached only through `default` would not be booted.
                    session.Move(BootManagerId, DisplayOrderElement, id, int.MaxValue);
            }));

        // Firmware applications, and entries shown in the firmware order, start once through the
        // firmware manager's boot sequence; the other branch uses the boot manager's.
        if (entry.Kind == BcdObjectKind.FirmwareApplication || (mode == Mode.Firmware && inFirmware))
            list.Add(new(Strings.Action_FirmwareOnce, () => session.SetBootSequence(FirmwareManagerId, id)));
        // A diagnostics tool can also be started once; this changes only `bootsequence`.
        else if (startable || entry.Kind == BcdObjectKind.MemoryDiagnostics)
            list.Add(new(Strings.Action_Once, () => session.SetBootSequence(BootManagerId, id)));

        // Present is named hasOrder here: only an entry that is in its list gets Up and Down.
        var (owner, listType, hasOrder) = ListOf(entry);

        if (hasOrder)
        {
            // The order is read when the commands are built; at index 0 Up is disabled, and in a
            // list of three, index 2 disables Down.
            var order = session.List(owner, listType).ToList();
            var index = order.FindIndex(i => BcdIds.Equal(i, id));
            list.Add(new(Strings.Action_Up, () => session.Move(owner, listType, id, index - 1), index > 0));
            list.Add(new(Strings.Action_Down, () => session.Move(owner, listType, id, index + 1), index < order.Count - 1));
        }

        if (startable)
        {
            if (!inMenu)
                list.Add(new(Strings.Action_AddToMenu, () => session.Move(BootManagerId, DisplayOrderElement, id, int.MaxValue)));

            // Removing is disabled when the entry is the menu's only one, so this command cannot
            // empty the menu.
            if (inMenu)
                list.Add(new(Strings.Action_RemoveFromMenu, () => session.RemoveFromList(BootManagerId, DisplayOrderElement, id), working.DisplayOrder.Count > 1));
        }

        if (entry.Kind == BcdObjectKind.MemoryDiagnostics && !inTools)
            list.Add(new(Strings.Action_AddToTools, () => session.Move(BootManagerId, ToolsDisplayOrderElement, id, int.MaxValue)));

        if (entry.Kind == BcdObjectKind.MemoryDiagnostics && inTools)
            list.Add(new(Strings.Action_RemoveFromTools, () => session.RemoveFromList(BootManagerId, ToolsDisplayOrderElement, id)));

        if (entry.Kind == BcdObjectKind.FirmwareApplication && !inFirmware)
            list.Add(new(Strings.Action_AddToFirmware, () => session.Move(FirmwareManagerId, DisplayOrderElement, id, int.MaxValue)));

        // Likewise the last firmware entry cannot be removed from the firmware order.
        if (entry.Kind == BcdObjectKind.FirmwareApplication && inFirmware)
            list.Add(new(Strings.Action_RemoveFromFirmware, () => session.RemoveFromList(FirmwareManagerId, DisplayOrderElement, id), working.FirmwareOrder.Count > 1));

        if (session.CanCopy(entry))
            list.Add(new(Strings.Action_Copy, () => CopyEntry(entry)));

        // CannotDelete gives a reason, or null when deleting is allowed; only null adds the
        // command.
        if (session.CannotDelete(entry) is null)
            list.Add(new(Strings.Action_Delete, () => DeleteEntry(entry)));

        return list;
    }

    /// <summary>Where an entry is held and how to put it somewhere else. Editor and actions both ask this.</summary>
    private (string Owner, uint List, bool Present) ListOf(BcdEntry entry)
    {
        var working = session!.Working;
        // Firmware applications always belong to the firmware order; other entries only when the
        // firmware mode lists them there.
        if (entry.Kind == BcdObjectKind.FirmwareApplication || (mode == Mode.Firmware && working.FirmwareOrder.Any(i => BcdIds.Equal(i, entry.Id))))
            return (FirmwareManagerId, DisplayOrderElement, working.FirmwareOrder.Any(i => BcdIds.Equal(i, entry.Id)));

        // An entry found in the tools order is in that list, so Present is true.
        if (working.ToolsOrder.Any(i => BcdIds.Equal(i, entry.Id)))
            return (BootManagerId, ToolsDisplayOrderElement, true);

        return (BootManagerId, DisplayOrderElement, working.DisplayOrder.Any(i => BcdIds.Equal(i, entry.Id)));
    }

    /// <summary>Places the selected entry at index — the position the user chose by dragging.</summary>
    private void MoveTo(string id, int index)
    {
        if (!CanEdit || session!.Working.Find(id) is not { } entry)
            return;
        var (owner, listType, present) = ListOf(entry);
        // A drop of an entry that is not in its list does nothing.
        if (present)
            session.Move(owner, listType, id, index);
    }

    private void FillActions(BcdEntry? entry)
    {
        actions.SuspendLayout();
        // Old buttons are disposed, since Controls.Clear alone removes them without disposing.
        foreach (var child in actions.Controls.Cast<Control>().ToList())
            child.Dispose();
        actions.Controls.Clear();
        foreach (var action in Actions(entry))
        {
            var button = new RendarenButton { Text = action.Text, AutoSize = true, Enabled = action.Enabled, Margin = new Padding(3, 2, 3, 2) };
            // Each lambda captures its own action, as foreach gives a fresh variable on every
            // pass.
            button.Click += (_, _) => action.Run();
            actions.Controls.Add(button);
        }
        // The panel hides when there is nothing to offer.
        actions.Visible = actions.Controls.Count > 0;
        actions.ResumeLayout();
    }

    /// <summary>The context menu offers the same commands as the action buttons, then copying and diagnostics.</summary>
    private bool FillMenu()
    {
        menu.Items.Clear();
        var entry = SelectedEntry;
        foreach (var action in Actions(entry))
            menu.Items.Add(new ToolStripMenuItem(action.Text, null, (_, _) => action.Run()) { Enabled = action.Enabled });
        // A separator follows the actions only when there are any.
        if (menu.Items.Count > 0)
            menu.Items.Add(new ToolStripSeparator());
        if (entry is not null)
        {
            menu.Items.Add(Strings.Menu_Copy, null, (_, _) => CopyText(Report(entry)));
            menu.Items.Add(Strings.Menu_CopyId, null, (_, _) => CopyText(entry.Id));
            menu.Items.Add(new ToolStripSeparator());
        }
        // The copied path follows the choice between the next start and the usual start.
        menu.Items.Add(new ToolStripMenuItem(Strings.Menu_CopyPath, null, (_, _) => CopyText(BootPath.Resolve(session!.Working, nextStartChoice.Checked).Explain())) { Enabled = session is not null });
        menu.Items.Add(new ToolStripMenuItem(Strings.Menu_SaveDiagnostics, null, (_, _) => SaveDiagnostics()) { Enabled = session is not null });
        menu.Items.Add(Strings.Menu_OpenDiagnostics, null, (_, _) => OpenDiagnostics());
        // Always true, so the Opening handler never cancels the menu.
        return true;
    }
}
