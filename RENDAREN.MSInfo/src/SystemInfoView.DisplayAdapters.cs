/*
 * Turns a captured display snapshot into the rows of the display-paths information table and
 * formats the values those rows and the adapter summaries show. DisplayConnectionsResult walks
 * every adapter, then every target, and adds object/property/value rows under a label that ends in
 * " [Id]". SelectDisplayTarget later finds a target's rows by that same suffix. Missing values of
 * every kind become Strings.NotAvailable through the shared formatting helpers, so no row ever
 * carries a null value.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;
using RENDAREN.ExternalTools;
using RENDAREN.Theming;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    /// <summary>
    /// Builds the result in three passes: adapter rows, then target rows, then a status row when
    /// there are no targets. Adapter and target labels both end in " [" + Id + "]", which is the
    /// suffix SelectDisplayTarget searches for. Each loop declares its own local Add, which
    /// captures that iteration's label and maps a null value to NotAvailable.
    /// </summary>
    private static InformationResult DisplayConnectionsResult(DisplaySnapshot snapshot) {
        var rows = new List<InformationRow>();
        foreach (var adapter in snapshot.Adapters) {
            // The label is the grouping key for every row of this adapter; for example, a name
            // "GPU" with Id "0000-1234" gives "GPU [0000-1234]".
            var item = adapter.Name + " [" + adapter.Id + "]";
            rows.Add(new(item, Strings.DisplayConnections_Adapter, adapter.Name));
            rows.Add(new(item, "LUID", adapter.Id));
            rows.Add(new(item, Strings.DevicePath, adapter.DevicePath));
            rows.Add(new(item, Strings.PnPID, adapter.PnpDeviceId ?? Strings.NotAvailable));
            // Telemetry can be null, so each lookup below uses ?. and a missing reading falls
            // through to NotAvailable inside Measurement, MemorySize or Add.
            var telemetry = adapter.Telemetry;
            Add(Strings.DisplayConnections_Temperature, Measurement(telemetry?.CoreTemperatureCelsius, "°C"));
            Add(Strings.DisplayConnections_Hotspot, Measurement(telemetry?.HotSpotTemperatureCelsius, "°C"));
            Add(Strings.DisplayConnections_VramUsed, MemorySize(telemetry?.VideoMemoryUsedBytes));
            Add(Strings.DisplayConnections_VramTotal, MemorySize(telemetry?.VideoMemoryTotalBytes));
            Add(Strings.DisplayConnections_CoreClock, Measurement(telemetry?.CoreClockMHz, "MHz"));
            Add(Strings.DisplayConnections_MemoryClock, Measurement(telemetry?.MemoryClockMHz, "MHz"));
            Add(Strings.DisplayConnections_BoardPower, Measurement(telemetry?.BoardPowerWatts, "W"));
            Add(Strings.DisplayConnections_PackagePower, Measurement(telemetry?.PackagePowerWatts, "W"));
            Add(Strings.DisplayConnections_ChipPower, Measurement(telemetry?.ChipPowerWatts, "W"));
            Add(Strings.DisplayConnections_PowerSource, telemetry?.BoardPowerSource);
            Add(Strings.DisplayConnections_FanSpeed, Measurement(telemetry?.FanRpm, "RPM"));
            Add(Strings.DisplayConnections_FanDuty, Measurement(telemetry?.FanDutyPercent, "%"));
            Add(Strings.DisplayConnections_TelemetryTime, telemetry?.CapturedAt.ToString("G"));
            Add(Strings.DisplayConnections_TelemetrySource, telemetry?.Source);
            Add(Strings.DisplayConnections_TelemetryAssociation, telemetry?.AssociationEvidence);
            // The current and maximum PCIe rows need a non-null Pcie object, because PcieLink
            // reads two of its properties at once.
            Add(Strings.DisplayConnections_PcieCurrent, adapter.Pcie is null ? null : PcieLink(adapter.Pcie.CurrentLinkSpeedGbps, adapter.Pcie.CurrentLinkWidth));
            Add(Strings.DisplayConnections_PcieMaximum, adapter.Pcie is null ? null : PcieLink(adapter.Pcie.MaxLinkSpeedGbps, adapter.Pcie.MaxLinkWidth));
            Add(Strings.DisplayConnections_PcieSource, adapter.Pcie?.Source);
            if (telemetry is not null) {
                // Each sensor gets its own row named "Name [Id]" with its own unit, after the
                // fixed telemetry rows.
                foreach (var sensor in telemetry.Sensors) {
                    Add(sensor.Name + " [" + sensor.Id + "]", Measurement(sensor.Value, sensor.Unit));
                }
            }
            // PCIe errors come first, then telemetry errors, each as a separate error row; a null
            // list on either side counts as empty.
            foreach (var error in (adapter.Pcie?.Errors ?? Array.Empty<string>()).Concat(telemetry?.Errors ?? [])) {
                Add(Strings.Snapshot_Error, error);
            }

            // Declared after its first use; this is legal because local functions are visible
            // throughout their enclosing block.
            void Add(string name, string? value) => rows.Add(new(item, name, value ?? Strings.NotAvailable));
        }
        foreach (var target in snapshot.Targets) {
            // An empty monitor name is replaced by the unnamed-monitor text, and the target Id is
            // still added, so two unnamed monitors get different labels.
            var item = (target.MonitorName.Length == 0 ? Strings.DisplayConnections_UnnamedMonitor : target.MonitorName) + " [" + target.Id + "]";
            void Add(string name, string? value) => rows.Add(new(item, name, value ?? Strings.NotAvailable));
            Add(Strings.Name, target.MonitorName);
            Add(Strings.DisplayConnections_Connector, ConnectorName(target.Kind));
            Add(Strings.DisplayConnections_PhysicalConnector, target.PhysicalConnectorKind is { } physical ? ConnectorName(physical) : null);
            Add(Strings.DisplayConnections_PhysicalConnectorSource, target.PhysicalConnectorSource);
            // Expects snapshot.Adapters to contain an adapter whose Id equals target.AdapterId
            // (ignoring case), because First throws when nothing matches.
            Add(Strings.DisplayConnections_Adapter, snapshot.Adapters.First(a => string.Equals(a.Id, target.AdapterId, StringComparison.OrdinalIgnoreCase)).Name);
            Add(Strings.DisplayConnections_Target, target.TargetId.ToString());
            // The RDP rows appear only for remote displays, so local targets do not get a row that
            // reads "No".
            if (target.IsRdpDisplay) {
                Add(Strings.DisplayConnections_RdpDisplay, Availability(true));
                Add(Strings.DisplayConnections_RemoteSource, target.RemoteDisplaySource);
            }
            Add(Strings.DisplayConnections_WindowsId, target.WindowsDisplayId);
            Add(Strings.DisplayConnections_Primary, Availability(target.IsPrimary));
            Add(Strings.DisplayConnections_PrimarySource, target.PrimarySource);
            Add(Strings.DisplayConnections_SignalState, SignalStateDescription(target.SignalState));
            Add(Strings.DisplayConnections_SignalStateSource, target.SignalStateSource);
            Add(Strings.DisplayConnections_ConnectorInstance, target.ConnectorInstance?.ToString());
            Add(Strings.DevicePath, target.MonitorDevicePath);
            Add(Strings.DisplayConnections_Active, Availability(target.Active));
            Add(Strings.DisplayConnections_Available, Availability(target.TargetAvailable));
            Add(Strings.DisplayConnections_Headset, Availability(target.IsHeadMounted));
            Add(Strings.DisplayConnections_Source, target.SourceDeviceName);
            Add(Strings.DisplayConnections_SourceAdapter, target.SourceAdapterId);
            Add("SourceId", target.SourceId.ToString());
            // Desktop and Signal are optional; their rows are left out entirely, not filled with
            // NotAvailable, when the object is absent.
            if (target.Desktop is { } desktop) {
                Add(Strings.DisplayConnections_Desktop, $"{desktop.Width} × {desktop.Height}");
                Add(Strings.DisplayConnections_DesktopPosition, $"{desktop.X}, {desktop.Y}");
                Add("PixelFormat", desktop.PixelFormat.ToString());
            }
            Add(Strings.DisplayConnections_Signal, SignalDescription(target));
            Add(Strings.DisplayConnections_Refresh, Rational(target.RefreshRate));
            if (target.Signal is { } signal) {
                Add(Strings.DisplayConnections_ActiveSize, $"{signal.Width} × {signal.Height}");
                Add(Strings.DisplayConnections_TotalSize, $"{signal.TotalWidth} × {signal.TotalHeight}");
                // A pixel clock of zero is shown as NotAvailable instead of "0 Hz"; other values
                // are grouped, for example 148500000 gives "148,500,000 Hz" under an en-US
                // culture.
                Add(Strings.DisplayConnections_PixelClock, signal.PixelClockHz == 0 ? Strings.NotAvailable : $"{signal.PixelClockHz:N0} Hz");
                Add(Strings.DisplayConnections_PhysicalRefresh, Rational(signal.VerticalSync));
                Add(Strings.DisplayConnections_HorizontalSync, Rational(signal.HorizontalSync));
                Add("ScanLineOrdering", signal.ScanLineOrdering.ToString());
            }
            // Bit depth needs Color to be present and BitsPerChannel to be above zero; 10 gives
            // "10 bpc".
            Add(Strings.DisplayConnections_BitDepth, target.Color?.BitsPerChannel is > 0 ? target.Color.BitsPerChannel + " bpc" : null);
            Add(Strings.DisplayConnections_ColorEncoding, target.Color is null ? null : ColorEncoding(target.Color.ColorEncoding));
            Add(Strings.DisplayConnections_HdrSupport, Availability(target.HdrSupported));
            Add(Strings.DisplayConnections_HdrActive, Availability(target.HdrEnabled));
            Add(Strings.DisplayConnections_HdrUserEnabled, Availability(target.HdrUserEnabled));
            Add(Strings.DisplayConnections_HdrSource, target.HdrSource);
            Add(Strings.DisplayConnections_VrrSupport, Availability(target.VrrSupported));
            Add(Strings.DisplayConnections_VrrActive, Availability(target.VrrEnabled));
            Add(Strings.DisplayConnections_VrrSource, target.VrrSource);
            Add(Strings.DisplayConnections_VrrConfigured, Availability(target.VrrConfiguredEnabled));
            Add(Strings.DisplayConnections_VrrConfiguredSource, target.VrrConfiguredSource);
            if (target.Amd is { } amd) {
                Add("AMD FreeSync capabilities", amd.FreeSyncCapabilities is { } caps ? $"0x{caps:X8}" : null);
                Add("AMD FreeSync configuration", amd.FreeSyncConfiguration is { } fsConfig ? $"0x{fsConfig:X8}" : null);
                // The AMD limits are in microhertz and both must be positive; 48000000 and
                // 144000000 give "48.0–144.0 Hz".
                Add(Strings.DisplayConnections_DriverVrrRange, amd.FreeSyncMinimumMicroHz is > 0 && amd.FreeSyncMaximumMicroHz is > 0 ? $"{amd.FreeSyncMinimumMicroHz / 1000000.0:N1}–{amd.FreeSyncMaximumMicroHz / 1000000.0:N1} Hz" : null);
                Add("AMD DP rate code", amd.DpLinkRateCode?.ToString());
                Add("AMD DP total lanes", amd.TotalLaneCount?.ToString());
                Add("AMD connector type", amd.ConnectorType?.ToString());
                Add("AMD source", amd.Source);
            }
            if (target.Intel is { } intel) {
                Add("Intel OS display encoder ID", intel.OsDisplayEncoderId.ToString());
                Add("Intel supported display features", $"0x{intel.FeatureSupportedFlags:X8}");
                Add("Intel enabled display features", $"0x{intel.FeatureEnabledFlags:X8}");
                Add("Intel display configuration", $"0x{intel.DisplayConfigFlags:X8}");
                Add("Intel encoder configuration", intel.EncoderConfigFlags is { } encoder ? $"0x{encoder:X8}" : null);
                Add("Intel attached mux type", intel.AttachedMuxType.ToString());
                Add("Intel protocol converter output", intel.ProtocolConverterOutput.ToString());
                Add("Intel Arc Sync support", Availability(intel.ArcSyncSupported));
                // The Intel range rows reuse the driver-VRR label from the AMD block and need both
                // limits present; they are already in Hz.
                Add(Strings.DisplayConnections_DriverVrrRange, intel.MinimumRefreshHz is { } intelMin && intel.MaximumRefreshHz is { } intelMax ? $"{intelMin:N1}–{intelMax:N1} Hz" : null);
                // Raw DPCD bytes are shown as one uppercase hex string through
                // Convert.ToHexString.
                Add("Intel DPCD link configuration", intel.DpcdLinkConfiguration is null ? null : Convert.ToHexString(intel.DpcdLinkConfiguration));
                Add("Intel link query", intel.LinkQueryStatus);
                Add("Intel source", intel.Source);
            }
            Add(Strings.DisplayConnections_EdidVrr, Availability(target.Edid?.AdvertisedVrr));
            // The EDID range needs both limits and is printed without rounding, for example
            // "48–144 Hz".
            Add(Strings.DisplayConnections_VrrRange, target.Edid?.MinimumHz is { } min && target.Edid.MaximumHz is { } max ? $"{min}–{max} Hz" : null);
            Add(Strings.DisplayConnections_EdidSource, target.Edid?.Source);
            // Shows the EDID length in bytes, not its content.
            Add(Strings.DisplayConnections_EdidBytes, target.Edid?.RawBytes.Length.ToString());
            if (target.Edid is not null) {
                foreach (var vrr in target.Edid.VrrCapabilities) {
                    // Each protocol row shows Yes/No and appends " · min–max Hz" only when both
                    // limits are known.
                    Add(vrr.Protocol + " (EDID)", Availability(vrr.Supported) + (vrr.MinimumHz is { } vrrMin && vrr.MaximumHz is { } vrrMax ? $" · {vrrMin}–{vrrMax} Hz" : ""));
                }
            }
            Add(Strings.DisplayConnections_LinkRate, Measurement(target.LinkRateMbps, "Mbit/s"));
            Add(Strings.DisplayConnections_Lanes, target.LaneCount?.ToString());
            Add(Strings.DisplayConnections_LinkEncoding, target.LinkEncoding);
            Add(Strings.DisplayConnections_LinkStandard, target.LinkStandard);
            Add(Strings.DisplayConnections_LinkBandwidth, BitRate(target.LinkBandwidthBitsPerSecond));
            Add(Strings.DisplayConnections_LinkSource, target.LinkBandwidthSource);
            // The link time is converted to local time; when the snapshot has no link capture time
            // it shows NotAvailable.
            Add(Strings.DisplayConnections_LinkTime, snapshot.LinkStateCapturedAt?.ToLocalTime().ToString("G"));
            Add(Strings.DisplayConnections_EstimatedPayload, BitRate(target.EstimatedVideoBitsPerSecond));
            Add(Strings.DisplayConnections_PayloadExplanation, Strings.DisplayConnections_PayloadNote);
            // When bit 64 of the snapshot's QueryFlags is clear, the row reads NotAvailable;
            // otherwise it reads Yes/No from bit 16 of the target's PathFlags.
            Add(Strings.DisplayConnections_DynamicRefresh, (snapshot.QueryFlags & 64u) == 0 ? Strings.NotAvailable : Availability((target.PathFlags & 16u) != 0));
            Add(Strings.DisplayConnections_Rotation, target.Rotation.ToString());
            Add(Strings.DisplayConnections_Scaling, target.Scaling.ToString());
            Add("OutputTechnology", target.OutputTechnology.ToString());
            Add("PathFlags", $"0x{target.PathFlags:X8}");
            Add("TargetFlags", $"0x{target.TargetFlags:X8}");
            Add(Strings.BackPanel_Source, snapshot.Source);
            // Target errors come first, then EDID list errors, then the single EDID error, each as
            // its own row.
            foreach (var error in target.Errors) {
                Add(Strings.Snapshot_Error, error);
            }
            foreach (var error in target.Edid?.Errors ?? []) {
                Add(Strings.Snapshot_Error, error);
            }
            if (target.Edid?.Error is { } edidError) {
                Add(Strings.Snapshot_Error, edidError);
            }
        }
        // With no targets, one status row holds snapshot.Error or, when that is null, the
        // empty-state text.
        if (snapshot.Targets.Count == 0) {
            rows.Add(new(Strings.DisplayConnections_Title, Strings.Snapshot_Status, snapshot.Error ?? Strings.DisplayConnections_Empty));
        }
        // The error list joins snapshot, adapter and target errors and removes duplicates.
        // Telemetry, PCIe and EDID errors appear only as rows, not in this list.
        var errors = snapshot.Errors.Concat(snapshot.Error is null ? Array.Empty<string>() : [snapshot.Error]).Concat(snapshot.Adapters.SelectMany(a => a.Errors)).Concat(snapshot.Targets.SelectMany(t => t.Errors)).Distinct().ToArray();
        // "display-paths" is the cache key that DisplayDisplayConnections stores the result under.
        return new("display-paths", snapshot.CapturedAt, rows, errors);
    }

    /// <summary>
    /// Finds every grid row whose Object cell ends with "[" + target.Id + "]" (case-sensitive). It
    /// makes the first match current, clears any selection that caused, selects all matches and
    /// scrolls to the first. With no match it only clears the selection.
    /// </summary>
    private void SelectDisplayTarget(DisplayTarget target) {
        var rows = values.Rows.Cast<DataGridViewRow>().Where(row => Convert.ToString(row.Cells[0].Value)?.EndsWith("[" + target.Id + "]", StringComparison.Ordinal) ?? false).ToArray();
        if (rows.Length > 0) {
            values.CurrentCell = rows[0].Cells[0];
        }
        values.ClearSelection();
        foreach (var row in rows) {
            row.Selected = true;
        }
        if (rows.Length > 0) {
            values.FirstDisplayedScrollingRowIndex = rows[0].Index;
        }
    }

    private void ApplyDisplayConnectionsPalette() {
        // Returns early while the connections control has not been created.
        if (displayConnections is null) {
            return;
        }
        displayConnections.ApplyPalette(palette);
        displayConnectionsNote.ForeColor = muted;
    }

    /// <summary>
    /// Three-state text: null gives NotAvailable, true gives Yes, false gives No.
    /// </summary>
    private static string Availability(bool? value) => value is null ? Strings.NotAvailable : value.Value ? Strings.Yes : Strings.No;
    /// <summary>
    /// Null, NaN and infinite values give NotAvailable; 1234.56 with "MHz" gives "1,234.6 MHz"
    /// under an en-US culture.
    /// </summary>
    private static string Measurement(double? value, string unit) => value is not { } number || !double.IsFinite(number) ? Strings.NotAvailable : $"{number:N1} {unit}";

    /// <summary>
    /// Divides by 1024 three times; 8589934592 bytes gives "8.0 GiB".
    /// </summary>
    private static string MemorySize(ulong? value) => value is not { } bytes ? Strings.NotAvailable : $"{bytes / 1024d / 1024d / 1024d:N1} GiB";

    /// <summary>
    /// Returns an empty string when there is no telemetry or both memory values are missing. If
    /// only one is known, the other side reads NotAvailable, for example "VRAM: 2.0 GiB /
    /// NotAvailable".
    /// </summary>
    private static string VideoMemoryDescription(DisplayAdapter adapter) {
        var telemetry = adapter.Telemetry;
        return telemetry is null || (telemetry.VideoMemoryUsedBytes is null && telemetry.VideoMemoryTotalBytes is null)
            ? ""
            : "VRAM: " + MemorySize(telemetry.VideoMemoryUsedBytes) + " / " + MemorySize(telemetry.VideoMemoryTotalBytes);
    }

    /// <summary>
    /// Adds only the readings that are present and joins them with " · ". The result is empty when
    /// both are missing.
    /// </summary>
    private static string TemperatureDescription(DisplayAdapter adapter) {
        var values = new List<string>();
        if (adapter.Telemetry?.CoreTemperatureCelsius is { } core) values.Add("GPU: " + Measurement(core, "°C"));
        if (adapter.Telemetry?.HotSpotTemperatureCelsius is { } hotspot) values.Add("Hotspot: " + Measurement(hotspot, "°C"));
        return string.Join(" · ", values);
    }

    /// <summary>
    /// Builds a compact line from the clocks, CurrentPowerWatts and the fan values, skipping
    /// missing ones; for example "VRAM 1,000.0 MHz · 120.0 W".
    /// </summary>
    private static string TelemetryDescription(DisplayAdapter adapter) {
        var telemetry = adapter.Telemetry;
        if (telemetry is null) {
            return "";
        }
        var values = new List<string>();
        if (telemetry.CoreClockMHz is { } core) values.Add(Strings.DisplayConnections_CoreShort + " " + Measurement(core, "MHz"));
        if (telemetry.MemoryClockMHz is { } memory) values.Add("VRAM " + Measurement(memory, "MHz"));
        if (telemetry.CurrentPowerWatts is { } power) values.Add(Measurement(power, "W"));
        if (telemetry.FanRpm is { } fan) values.Add(Measurement(fan, "RPM"));
        if (telemetry.FanDutyPercent is { } duty) values.Add(Measurement(duty, "%"));
        return string.Join(" · ", values);
    }

    /// <summary>
    /// Maps an exact transfer rate to a generation label; 16 with width 16 gives "PCIe 4.0 · 16.0
    /// GT/s · x16". A rate not in the table, such as 10, drops the label and gives "10.0 GT/s ·
    /// x16". A null speed or width shows NotAvailable in its slot.
    /// </summary>
    private static string PcieLink(double? speed, uint? width) {
        var generation = speed switch { 2.5 => "1.0", 5 => "2.0", 8 => "3.0", 16 => "4.0", 32 => "5.0", 64 => "6.0", _ => "" };
        var generationLabel = generation.Length == 0 ? "" : "PCIe " + generation + " · ";
        return generationLabel + (speed is null ? Strings.NotAvailable : Measurement(speed, "GT/s")) + " · " + (width is null ? Strings.NotAvailable : "x" + width);
    }

    /// <summary>
    /// Puts the current link and the maximum link side by side, separated by " / " and the short
    /// maximum label.
    /// </summary>
    private static string PcieDescription(DisplayPcieInfo pcie) =>
        PcieLink(pcie.CurrentLinkSpeedGbps, pcie.CurrentLinkWidth) + " / " + Strings.DisplayConnections_MaximumShort + " " + PcieLink(pcie.MaxLinkSpeedGbps, pcie.MaxLinkWidth);
}
