/*
 * Registers a terminal presenter for the back-panel control that exposes its ports as selectable
 * items. It matches and applies selection by port id.
 */
using System.Collections.Generic;
using System.Linq;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using RENDAREN.UI.WinForms.Themes;
using TextForms.Presenters;

namespace RENDAREN.MSInfo;

public static class MsInfoTerminalPresenters
{
    public static void Register(PresenterCollection presenters)
    {
        presenters.Register<BackPanelControl>(() => new PortsPresenter());
    }

    private sealed class PortsPresenter : RendarenItemsPresenter<BackPanelControl>
    {
        /// <summary>
        /// Without a snapshot the item list is empty. Each item's key is the port id, which Select
        /// casts back to string to choose the port and which Selection compares against.
        /// </summary>
        protected override IReadOnlyList<RendarenTerminalItem> Items(BackPanelControl control)
            => control.Snapshot?.Ports
            .Select(port => new RendarenTerminalItem(
                port.Id, port.Label, BackPanelControl.TerminalDescription(port)))
            .ToArray() ?? [];

        protected override object Selection(BackPanelControl control) => control.SelectedPort?.Id;

        protected override void Select(BackPanelControl control, RendarenTerminalItem item)
            => control.SelectPort((string)item.Key!);
    }
}
