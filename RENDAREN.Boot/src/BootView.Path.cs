namespace RENDAREN.Boot;

using RENDAREN.UI.WinForms;
using System.Linq;
using System.Windows.Forms;

/// <summary>The menu preview and the boot path.</summary>
public sealed partial class BootView
{
    /// <summary>Fills the menu preview and the boot path for the current mode.</summary>
    private void FillPreview()
    {
        if (session is null) return;
        var working = session.Working;
        preview.AllowReorder = CanEdit; // Reordering is an edit, not a way to look at the menu.
        if (mode == Mode.Firmware)
        {
            // The firmware's own menu, with the entry its boot sequence starts next.
            var once = (working.FirmwareBootManager?[BootSequenceElement] as BcdObjectList)?.Ids.FirstOrDefault();
            preview.SetMenu(MenuStyle.Firmware,
                working.FirmwareOrder.Select(id => PreviewItem(working, id, BcdIds.Equal(id, once))).ToList(), [], default);
        }
        else
        {
            var once = (working.BootManager?[BootSequenceElement] as BcdObjectList)?.Ids.FirstOrDefault();
            var style = working.Find(working.DefaultId) is { } def && working.Effective(def, BootMenuPolicyElement) is BcdInteger { Value: 0 }
                ? MenuStyle.Legacy : MenuStyle.Standard;
            preview.SetMenu(style,
                working.DisplayOrder.Select(id => PreviewItem(working, id, BcdIds.Equal(id, once))).ToList(),
                working.ToolsOrder.Select(id => PreviewItem(working, id, BcdIds.Equal(id, once))).ToList(),
                working.Timeout);
        }
        preview.Selected = selectedId;
        if (mode == Mode.Path)
        {
            var path = BootPath.Resolve(working, nextStartChoice.Checked);
            pathView.SetPath(path, tree.ImageList);
            // The choice between the next and the usual start only matters when a one-time start is set.
            pathOptions.Visible = path.HasOneTime;
        }
        pathView.Selected = selectedId;
    }

    private BootMenuPreview.Item PreviewItem(BcdSnapshot working, string id, bool once)
    {
        if (working.Find(id) is not { } entry)
            return new(id, BcdIds.Alias(id, null) + " – " + Strings.Value_Missing, null, false, false, false, FindingLevel.Problem, false);

        var target = entry.Kind switch
        {
            BcdObjectKind.OsLoader when BcdFormat.PartitionOf(entry[OsDeviceElement] as BcdDevice) is { } volume => string.Format(Strings.Preview_OnVolume, BcdFormat.VolumeInWords(working, volume)),
            BcdObjectKind.EfiApplication when entry[ApplicationPathElement] is BcdString { Value: var file } => file,
            _ => null,
        };
        return new(id, BcdTypes.Title(entry), target, BcdIds.Equal(id, working.DefaultId), once, BcdIds.Equal(id, working.CurrentId), BcdFindings.Worst(working, entry),
            session!.IsNew(id) || IsChanged(entry));
    }

    /// <summary>Whether an entry differs from the store it was read from.</summary>
    private bool IsChanged(BcdEntry entry)
    {
        var before = session?.Original.Find(entry.Id);
        return before is null || entry.Elements.Count != before.Elements.Count ||
            entry.Elements.Any(e => !BcdValue.Same(e.Value, before[e.Key]));
    }
}
