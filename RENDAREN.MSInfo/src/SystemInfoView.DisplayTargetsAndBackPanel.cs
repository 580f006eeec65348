/*
 * Turns display-target and back-panel data into localized text, and builds and sizes the
 * back-panel schematic shown above the information grid. The display helpers reduce a
 * DisplayTarget to short strings for connector, signal, link, HDR and VRR, and each one returns
 * early with a fixed RDP text when the target is a remote display. InitializeBackPanel puts a note
 * label and a BackPanelControl into a hidden frame docked in split.Panel2. DisplayBackPanel turns
 * backPanelSnapshot into rows cached under "backpanel", filters them by the search text, binds the
 * grid, syncs the schematic and note, and then shows the frame. Clicking a port selects its grid
 * rows through the "Label [Id]" object key that BackPanelResult writes.
 */
using System.Data;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    /// <summary>
    /// Returns an empty string for RDP targets or when the link rate or lane count is missing, and
    /// callers read empty as "not available". Standard DisplayPort rates map to their names, so 4
    /// lanes at 8100 Mbit/s give "4× HBR3".
    /// </summary>
    private static string LinkDescription(DisplayTarget target)
    {
        if (target.IsRdpDisplay)
        {
            return "";
        }

        // Both values must be present, and the patterns bind them to linkRate and lanes for the
        // code below.
        if (target.LinkRateMbps is not { } linkRate || target.LaneCount is not { } lanes)
        {
            return "";
        }

        // Only exact rate values match a name; any other rate falls through to a plain Mbit/s
        // measurement.
        var rate = linkRate switch
        {
            1_620 => "RBR",
            2_700 => "HBR",
            5_400 => "HBR2",
            8_100 => "HBR3",
            10_000 => "UHBR10",
            13_500 => "UHBR13.5",
            20_000 => "UHBR20",
            _ => Measurement(linkRate, "Mbit/s"),
        };

        return $"{lanes}× {rate}";
    }

    /// <summary>
    /// Builds three lines: HDR, then VRR, then link. RDP targets get a single fixed text instead.
    /// </summary>
    private static string MonitorDetails(DisplayTarget target)
    {
        if (target.IsRdpDisplay)
        {
            return Strings.DisplayConnections_RdpDetails;
        }

        // The bits-per-channel prefix appears only when the value is positive, so 10 gives "10 bpc
        // · HDR: …" and 0 or null gives "HDR: …".
        var hdr = $"{(target.Color?.BitsPerChannel is > 0 and var bits ? bits + " bpc · " : "")}HDR: " +
            Availability(target.HdrEnabled);
        // Uses the first VRR source that has a value, in this order: configured setting, active
        // state, reported support, EDID advertisement. A label in parentheses names the source,
        // and if none has a value the line reads "VRR: " plus NotAvailable.
        var vrr = target.VrrConfiguredEnabled is { } configured ? "VRR (" +
                Strings.DisplayConnections_ConfiguredShort + "): " + Availability(configured) :
            target.VrrEnabled is { } active ? "VRR: " + Availability(active) :
            target.VrrSupported is { } supported ? "VRR (" + Strings.DisplayConnections_SupportShort + "): " +
                Availability(supported) :
            target.Edid?.AdvertisedVrr is { } edid ? "VRR (EDID): " + Availability(edid) :
            "VRR: " + Strings.NotAvailable;
        // An empty result from LinkDescription is shown as NotAvailable, not as a blank after the
        // label.
        var link = LinkDescription(target);
        return hdr + "\n" + vrr + "\n" + Strings.DisplayConnections_LinkShort + ": " +
            (link.Length == 0 ? Strings.NotAvailable : link);
    }

    private static string SignalStateDescription(DisplaySignalState state) => state switch
    {
        DisplaySignalState.ActivePath => Strings.DisplayConnections_ActivePath,
        DisplaySignalState.InactivePath => Strings.DisplayConnections_InactivePath,
        DisplaySignalState.Standby => Strings.DisplayConnections_Standby,
        DisplaySignalState.Disconnected => Strings.DisplayConnections_Disconnected,
        _ => Strings.DisplayConnections_UnknownState,
    };

    /// <summary>
    /// Null, non-finite, zero or negative values give NotAvailable. Otherwise bits per second are
    /// divided by 10^9, so 32,400,000,000 shows as "32.40 Gbit/s".
    /// </summary>
    private static string BitRate(double? value)
        => value is { } rate && double.IsFinite(rate) && rate > 0
            ? $"{rate / 1_000_000_000:N2} Gbit/s"
            : Strings.NotAvailable;

    /// <summary>
    /// When Hertz is null, or the whole value is null, the result is NotAvailable. Otherwise Hertz
    /// is shown with three decimals, followed by the raw numerator/denominator pair.
    /// </summary>
    private static string Rational(DisplayRational? value)
        => value?.Hertz is not { } hz
            ? Strings.NotAvailable
            : $"{hz:N3} Hz ({value.Numerator}/{value.Denominator})";

    /// <summary>
    /// Chooses among three cases. RDP shows the desktop size or a fixed label. With no signal it
    /// shows the refresh rate and a no-size note, or just the no-signal text. Otherwise it shows
    /// the active signal size and vertical sync rate.
    /// </summary>
    private static string SignalDescription(DisplayTarget target)
    {
        if (target.IsRdpDisplay)
        {
            return target.Desktop is { } rdp
                ? $"{rdp.Width} × {rdp.Height} · RDP"
                : Strings.DisplayConnections_RdpDisplay;
        }

        if (target.Signal is not { } signal)
        {
            return target.RefreshRate?.Hertz is not { } noSignalHz
                ? Strings.DisplayConnections_NoSignal
                : $"{noSignalHz:N2} Hz · {Strings.DisplayConnections_NoSignalSize}";
        }

        return $"{signal.Width} × {signal.Height} · " + (signal.VerticalSync.Hertz is { } hz
                ? $"{hz:N2} Hz"
                : Strings.NotAvailable);
    }

    /// <summary>
    /// Codes 0 to 4 have names; any other code is written into the UnknownCode format string.
    /// </summary>
    private static string ColorEncoding(uint value) => value switch
    {
        0 => "RGB",
        1 => "YCbCr 4:4:4",
        2 => "YCbCr 4:2:2",
        3 => "YCbCr 4:2:0",
        4 => Strings.DisplayConnections_Intensity,
        _ => string.Format(Strings.UnknownCode, value),
    };

    /// <summary>
    /// When the physical connector kind differs from the reported kind, both appear with the
    /// physical one first, for example "USB-C / DisplayPort".
    /// </summary>
    private static string ConnectionDescription(DisplayTarget target)
    {
        if (target.IsRdpDisplay)
        {
            return Strings.DisplayConnections_RdpConnection;
        }

        var port = target.PhysicalConnectorKind is { } physical && physical != target.Kind
            ? ConnectorName(physical) + " / " + ConnectorName(target.Kind)
            : ConnectorName(target.Kind);
        return port;
    }

    /// <summary>
    /// Any kind not listed here falls back to the back panel's generic unknown text.
    /// </summary>
    private static string ConnectorName(DisplayConnectorKind kind) => kind switch
    {
        DisplayConnectorKind.Vga => "VGA",
        DisplayConnectorKind.Hdmi => "HDMI",
        DisplayConnectorKind.DisplayPort => "DisplayPort",
        DisplayConnectorKind.UsbC => "USB-C",
        DisplayConnectorKind.Dvi => "DVI",
        DisplayConnectorKind.DisplayPortUsbTunnel => Strings.DisplayConnections_DpTunnel,
        DisplayConnectorKind.Internal => Strings.DisplayConnections_Internal,
        DisplayConnectorKind.Miracast => "Miracast",
        DisplayConnectorKind.IndirectVirtual => Strings.DisplayConnections_Virtual,
        DisplayConnectorKind.IndirectWired => Strings.DisplayConnections_Indirect,
        DisplayConnectorKind.SVideo => "S-Video",
        DisplayConnectorKind.Composite => "Composite",
        DisplayConnectorKind.Component => "Component",
        DisplayConnectorKind.Udi => "UDI",
        DisplayConnectorKind.Sdi => "SDI",
        DisplayConnectorKind.JapaneseD => "D-Terminal",
        DisplayConnectorKind.Dongle => Strings.DisplayConnections_Dongle,
        _ => Strings.BackPanel_Unknown,
    };

    /// <summary>
    /// Creates the back-panel frame: an auto-sized note row above a schematic row that fills the
    /// remaining height. The frame starts hidden and is docked to the top of split.Panel2, where
    /// SetBackPanelVisible later shows it.
    /// </summary>
    private void InitializeBackPanel()
    {
        backPanel = new BackPanelControl
        {
            Name = "backPanel",
            Dock = DockStyle.Fill,
            TitleText = Strings.BackPanel_Title,
            EmptyText = Strings.BackPanel_Empty,
            ToolTipText = port =>
                PortKindName(port.Kind) + " · " + port.Label + "\n" +
                Strings.BackPanel_Source + ": " + port.Evidence + "\n" +
                Strings.BackPanel_Placement + ": " + PlacementName(port.Placement),
        };
        // A port clicked in the schematic highlights that port's rows in the grid.
        backPanel.PortSelected += (_, e) => SelectBackPanelPort(e.Port);
        backPanelNote = new Label
        {
            Name = "backPanelNote",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Margin = new Padding(8, 6, 8, 8),
            Text = Strings.BackPanel_Schematic,
        };
        backPanelFrame = new TableLayoutPanel
        {
            Name = "backPanelFrame",
            Dock = DockStyle.Top,
            Visible = false,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
        };
        backPanelFrame.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        backPanelFrame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        backPanelFrame.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        backPanelFrame.Controls.Add(backPanelNote, 0, 0);
        backPanelFrame.Controls.Add(backPanel, 0, 1);
        split.Panel2.Controls.Add(backPanelFrame);
        // Child index 1 fixes where the top-docked frame falls in Panel2's docking order relative
        // to the other children there.
        split.Panel2.Controls.SetChildIndex(backPanelFrame, 1);
        // Every resize of Panel2 recomputes the frame height, so the grid below keeps its share.
        split.Panel2.Resize += (_, _) => ResizeBackPanel();
        ResizeBackPanel();
    }

    /// <summary>
    /// Splits Panel2's height between the schematic frame and the grid. The grid's target is at
    /// most half the panel, and it can shrink to two text lines plus the header. Example at 96 DPI,
    /// with font height 15 and header 25: ideal=300 and panel=300 give
    /// insights=min(150,max(80,70))=80, minimum=55, insights=min(80,max(55,0))=80, so the frame is
    /// min(300,220)=220.
    /// </summary>
    private void ResizeBackPanel()
    {
        // Returns without doing anything when called before InitializeBackPanel has created the
        // frame.
        if (backPanelFrame is null)
        {
            return;
        }

        var noteHeight = backPanelNote.GetPreferredSize(new Size(
            Math.Max(1, backPanelFrame.Width - backPanelNote.Margin.Horizontal), 0)).Height +
            backPanelNote.Margin.Vertical;
        var ideal = Math.Max(this.LogicalToDeviceUnits(180), backPanel.FirstShieldViewportHeight + noteHeight);
        var maximum = split.Panel2.ClientSize.Height / 2;
        var insightsHeight = Math.Min(maximum, Math.Max(
            this.LogicalToDeviceUnits(80), values.Font.Height * 3 + values.ColumnHeadersHeight));
        var minimumInsightsHeight = Math.Min(
            insightsHeight,
            values.Font.Height * 2 + values.ColumnHeadersHeight);
        insightsHeight = Math.Min(insightsHeight, Math.Max(
            minimumInsightsHeight, split.Panel2.ClientSize.Height - ideal));
        backPanelFrame.Height = Math.Max(1,
            Math.Min(ideal, split.Panel2.ClientSize.Height - insightsHeight));
    }

    /// <summary>
    /// Showing the frame also hides the overview and resizes the frame. Hiding only clears the
    /// frame's Visible flag and leaves the overview as it is.
    /// </summary>
    private void SetBackPanelVisible(bool visible)
    {
        if (backPanelFrame is null)
        {
            return;
        }

        backPanelFrame.Visible = visible;
        if (visible)
        {
            overview.Visible = false;
            ResizeBackPanel();
        }
    }

    /// <summary>
    /// Rebuilds the cached result from the current snapshot on each call, so the grid, the
    /// schematic and the note all describe the same snapshot.
    /// </summary>
    private void DisplayBackPanel()
    {
        var snapshot = backPanelSnapshot;
        if (snapshot is null)
        {
            return;
        }

        cache["backpanel"] = BackPanelResult(snapshot);
        var table = new DataTable();
        foreach (var name in new[] { Strings.Object, Strings.Item, Strings.Value })
        {
            table.Columns.Add(name);
        }

        // The search filter is applied to the cached rows, so clearing the search brings every row
        // back without recapturing.
        foreach (var row in cache["backpanel"].Rows.Where(r => Matches(r, search.Text)))
        {
            table.Rows.Add(row.Object, row.Property, row.Value);
        }

        // The back-panel table has no section headers. Clearing sectionRows makes the context menu
        // and the sorting treat it as a flat list.
        sectionRows.Clear();
        values.DataSource = table;
        values.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
        values.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        // Column weights are set only when the bound table produced exactly three columns, and the
        // value column gets the most width.
        if (values.Columns.Count == 3)
        {
            values.Columns[0].FillWeight = 100f;
            values.Columns[1].FillWeight = 100f;
            values.Columns[2].FillWeight = 220f;
        }
        ApplyInformationSort();
        // The schematic gets the snapshot only when it is a different object, so redisplaying the
        // same one does not reset it.
        if (!ReferenceEquals(backPanel.Snapshot, snapshot))
        {
            backPanel.Snapshot = snapshot;
        }

        backPanel.EmptyText = snapshot.Error ?? Strings.BackPanel_Empty;
        // The note shows Unavailable only when there are no ports and there is an error; otherwise
        // it shows the port count, even if that count is 0.
        backPanelNote.Text = (snapshot.Ports.Count == 0 && snapshot.Error is not null
                ? Strings.BackPanel_Unavailable
                : string.Format(Strings.BackPanel_Count, snapshot.Ports.Count)) + "\n" +
            Strings.BackPanel_Schematic;
        ShowErrors(snapshot.Error is null ? Array.Empty<string>() : new[] { snapshot.Error });
        // The status shows the number of filtered rows and the capture time, then either Local or
        // the opened report's computer name.
        status.Text = string.Format(Strings.RowsAsOf, table.Rows.Count, snapshot.CapturedAt) +
            (openedReport is null ? " · " + Strings.Local : " · " + Strings.Report + ": " + openedReport.Computer);
        SetBackPanelVisible(true);
    }

    /// <summary>
    /// Each port adds ten rows under the object key "Label [Id]", which is the same key
    /// SelectBackPanelPort searches for. Summary rows under the title are then added for an empty
    /// snapshot, excluded internal ports and unidentified ports, and any snapshot error becomes the
    /// result's warning.
    /// </summary>
    private static InformationResult BackPanelResult(BackPanelSnapshot snapshot)
    {
        var rows = new List<InformationRow>();
        foreach (var port in snapshot.Ports)
        {
            var item = port.Label + " [" + port.Id + "]";
            Add(Strings.Type, PortKindName(port.Kind));
            Add(Strings.BackPanel_ExternalReference, port.ExternalReference);
            Add(Strings.BackPanel_InternalReference, port.InternalReference);
            Add(Strings.BackPanel_Placement, PlacementName(port.Placement));
            Add("PortType", port.PortType?.ToString() ?? Strings.NotAvailable);
            Add("ConnectorType", string.Join(", ", port.ConnectorTypes));
            Add(Strings.Name, port.Name);
            Add(Strings.Description, port.Description);
            Add(Strings.BackPanel_Source, port.Evidence);
            Add(Strings.BackPanel_Classification,
                port.TypeFromLabel ? Strings.BackPanel_ByLabel : Strings.BackPanel_ByType);
            // This continue ends the iteration before the local function declaration, which exists
            // only so that Add can use this iteration's item.
            continue;
            
            // Captures this iteration's item, so all ten rows of a port share one object name.
            void Add(string property, string value) => rows.Add(new InformationRow(item, property, value));
        }

        // A snapshot with no ports still gets one status row holding either the error or the empty
        // text.
        if (snapshot.Ports.Count == 0)
        {
            rows.Add(new InformationRow(Strings.BackPanel_Title, 
                Strings.Snapshot_Status, snapshot.Error ?? Strings.BackPanel_Empty));
        }
        if (snapshot.ExcludedInternalCount > 0)
        {
            rows.Add(new InformationRow(Strings.BackPanel_Title, 
                Strings.BackPanel_InternalExcluded, snapshot.ExcludedInternalCount.ToString()));
        }
        if (snapshot.UnidentifiedCount > 0)
        {
            rows.Add(new InformationRow(Strings.BackPanel_Title, 
                Strings.BackPanel_Unidentified, snapshot.UnidentifiedCount.ToString()));
        }

        return new InformationResult("backpanel", snapshot.CapturedAt, rows, snapshot.Error is null
            ? Array.Empty<string>() : new[] { snapshot.Error });
    }

    /// <summary>
    /// Finds rows whose first cell equals the key that BackPanelResult built, selects all of them,
    /// and makes the first one current and scrolled into view. If the search filter hid them, the
    /// method only clears the selection.
    /// </summary>
    private void SelectBackPanelPort(BackPanelPort port)
    {
        var itemName = port.Label + " [" + port.Id + "]";
        values.ClearSelection();
        var firstRow = -1;
        foreach (DataGridViewRow row in values.Rows)
        {
            if (!Equals(row.Cells[0].Value, itemName))
            {
                continue;
            }

            row.Selected = true;
            firstRow = firstRow < 0 ? row.Index : firstRow;
        }

        if (firstRow >= 0)
        {
            values.CurrentCell = values.Rows[firstRow].Cells[0];
            values.FirstDisplayedScrollingRowIndex = firstRow;
        }
    }

    private void ApplyBackPanelPalette()
    {
        // The palette can arrive before the back panel exists, so the method waits until it has
        // been created.
        if (backPanel is null)
        {
            return;
        }

        backPanel.ApplyPalette(palette);
        backPanelNote.ForeColor = muted;
    }

    private static string PlacementName(BackPanelPlacement placement) => placement switch
    {
        BackPanelPlacement.Rear => Strings.BackPanel_Rear,
        BackPanelPlacement.Front => Strings.BackPanel_Front,
        BackPanelPlacement.Side => Strings.BackPanel_Side,
        _ => Strings.BackPanel_PositionUnknown,
    };

    private static string PortKindName(BackPanelPortKind kind) => kind switch
    {
        BackPanelPortKind.Serial => Strings.BackPanel_Serial,
        BackPanelPortKind.Parallel => "LPT",
        BackPanelPortKind.Usb => "USB",
        BackPanelPortKind.UsbA => "USB-A",
        BackPanelPortKind.UsbC => "USB-C",
        BackPanelPortKind.Vga => "VGA",
        BackPanelPortKind.Hdmi => "HDMI",
        BackPanelPortKind.DisplayPort => "DisplayPort",
        BackPanelPortKind.Dvi => "DVI",
        BackPanelPortKind.Ps2 => "PS/2",
        BackPanelPortKind.Ethernet => Strings.BackPanel_Network,
        BackPanelPortKind.Audio => Strings.BackPanel_Audio,
        BackPanelPortKind.Speaker => Strings.BackPanel_Speaker,
        BackPanelPortKind.Microphone => Strings.BackPanel_Microphone,
        BackPanelPortKind.LineIn => "Line-in",
        BackPanelPortKind.LineOut => "Line-out",
        BackPanelPortKind.Headphone => Strings.BackPanel_Headphone,
        BackPanelPortKind.Spdif => "S/PDIF",
        BackPanelPortKind.FireWire => "FireWire",
        _ => Strings.BackPanel_Unknown,
    };

    /// <summary>
    /// Cancels the lifetime token and any running operation before disposing the display-connection
    /// parts, the debounce timer and the designer components.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lifetime.Cancel();
            operation?.Cancel();
            DisposeDisplayConnections();
            debounce?.Dispose();
            components?.Dispose();
        }

        base.Dispose(disposing);
    }
}
