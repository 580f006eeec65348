/*
 * Holds one capture of Windows display adapters and targets, and checks saved copies for internal
 * consistency. CaptureAsync hands live capture to DisplayCapture. FromReport takes the snapshot
 * from a saved InformationReport and validates it before returning. Validate checks shapes, nulls
 * and ID uniqueness first, then each target's vendor facts and color flags, then adapter PCIe and
 * telemetry parts. It reuses AdvancedColorInfo, so saved color booleans must agree with their
 * saved flags.
 */
namespace RENDAREN.MSInfo;

public sealed record DisplaySnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyList<DisplayAdapter> Adapters,
    IReadOnlyList<DisplayTarget> Targets,
    string? Error = null)
{
    public string Source { get; init; } =
        "Windows QueryDisplayConfig / DisplayConfigGetDeviceInfo / SetupAPI";
    public uint QueryFlags { get; init; }
    public DisplaySessionInfo? Session { get; init; }
    public DateTimeOffset? LinkStateCapturedAt { get; init; }
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public static Task<DisplaySnapshot> CaptureAsync(
        CancellationToken token = default) =>
        DisplayCapture.CaptureAsync(token);

    /// <summary>
    /// Throws on a null report. Returns null with no checks when the report has no display part.
    /// Otherwise it validates and returns the report's own snapshot, so a malformed saved snapshot
    /// surfaces here as InvalidDataException.
    /// </summary>
    public static DisplaySnapshot? FromReport(InformationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        report.Display?.Validate();
        return report.Display;
    }

    /// <summary>
    /// Maps Windows output-technology codes to connector kinds: int.MinValue, 6, 11 and 13 all
    /// yield Internal, and any code not listed, such as 7 or 19, yields Unknown.
    /// </summary>
    public static DisplayConnectorKind ConnectorKind(int outputTechnology) =>
        outputTechnology switch
        {
            int.MinValue => DisplayConnectorKind.Internal,
            0 => DisplayConnectorKind.Vga,
            1 => DisplayConnectorKind.SVideo,
            2 => DisplayConnectorKind.Composite,
            3 => DisplayConnectorKind.Component,
            4 => DisplayConnectorKind.Dvi,
            5 => DisplayConnectorKind.Hdmi,
            6 => DisplayConnectorKind.Internal,
            8 => DisplayConnectorKind.JapaneseD,
            9 => DisplayConnectorKind.Sdi,
            10 => DisplayConnectorKind.DisplayPort,
            11 => DisplayConnectorKind.Internal,
            12 => DisplayConnectorKind.Udi,
            13 => DisplayConnectorKind.Internal,
            14 => DisplayConnectorKind.Dongle,
            15 => DisplayConnectorKind.Miracast,
            16 => DisplayConnectorKind.IndirectWired,
            17 => DisplayConnectorKind.IndirectVirtual,
            18 => DisplayConnectorKind.DisplayPortUsbTunnel,
            _ => DisplayConnectorKind.Unknown
        };

    /// <summary>
    /// Bit 0 means supported and bit 1 means enabled in both forms. Without an active color mode,
    /// bit 2 fills WideColorEnforced and bit 3 fills AdvancedColorForceDisabled. With a mode, those
    /// two stay null and bit 3 fills AdvancedColorLimitedByPolicy instead. For example, flags 0x9
    /// with no mode give supported true, enabled false, force-disabled true and wide-color false;
    /// with mode 1, they give limited-by-policy true and nulls for the other two.
    /// </summary>
    public static DisplayColorInfo AdvancedColorInfo(
        uint flags,
        uint encoding,
        uint bitsPerChannel,
        uint? activeColorMode = null) =>
        new(
            bitsPerChannel,
            encoding,
            (flags & 0x0000_0001u) != 0,
            (flags & 0x0000_0002u) != 0,
            AdvancedColorForceDisabled: activeColorMode is null
                ? (flags & 0x0000_0008u) != 0 : null,
            WideColorEnforced: activeColorMode is null
                ? (flags & 0x0000_0004u) != 0 : null)
        {
            Flags = flags,
            ActiveColorMode = activeColorMode,
            AdvancedColorLimitedByPolicy = activeColorMode is null
                ? null : (flags & 0x0000_0008u) != 0,
            Source = activeColorMode is null
                ? "Windows DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO"
                : "Windows DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO_2"
        };

    public void Validate()
    {
        // Adapter IDs must be non-blank and unique ignoring case, with at most 4096 adapters and
        // 16384 targets, and no error list may hold a null entry.
        if (Adapters is null || Targets is null ||
            Source is null || Errors is null ||
            Session is { Source: null } ||
            Adapters.Count > 4096 ||
            Targets.Count > 16384 ||
            Errors.Any(static error => error is null) ||
            Adapters.Any(static adapter => adapter is null ||
                string.IsNullOrWhiteSpace(adapter.Id) ||
                adapter.Name is null || adapter.DevicePath is null ||
                adapter.Errors is null || adapter.Errors.Any(
                    static error => error is null)) ||
            Adapters.Select(static adapter => adapter.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != Adapters.Count)
        {
            throw new InvalidDataException(
                "Invalid saved display-adapter inventory.");
        }

        // Uses the same case-insensitive comparer as the uniqueness check, so a target's AdapterId
        // matches its adapter regardless of letter case.
        var adapters = Adapters.Select(static adapter => adapter.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each target must name a known adapter, use defined enum values and have non-null text
        // fields. Its numbers must stay in range: nonzero refresh and sync denominators, nonzero
        // desktop and signal sizes, signal totals at least the active size (a 1920-wide signal
        // with TotalWidth 1900 fails), color depth at most 64, finite positive link figures and a
        // lane count other than zero. An RDP target also needs a non-blank RemoteDisplaySource,
        // and both target IDs and AdapterId:TargetId pairs must be unique ignoring case.
        if (Targets.Any(target => target is null ||
                string.IsNullOrWhiteSpace(target.Id) ||
                !adapters.Contains(target.AdapterId) ||
                !Enum.IsDefined(target.Kind) ||
                target.PhysicalConnectorKind is
                    { } physicalKind &&
                    !Enum.IsDefined(physicalKind) ||
                !Enum.IsDefined(target.SignalState) ||
                target.PrimarySource is null ||
                target.SignalStateSource is null ||
                target.RemoteDisplaySource is null ||
                target.IsRdpDisplay &&
                    string.IsNullOrWhiteSpace(target.RemoteDisplaySource) ||
                target.PhysicalConnectorSource is null ||
                target.VrrConfiguredSource is null ||
                target.SourceAdapterId is null ||
                target.SourceDeviceName is null ||
                target.MonitorName is null ||
                target.MonitorDevicePath is null ||
                target.HdrSource is null ||
                target.VrrSource is null ||
                target.LinkBandwidthSource is null ||
                target.Errors is null ||
                target.Errors.Any(static error => error is null) ||
                target.RefreshRate is { Denominator: 0 } ||
                target.Desktop is { Width: 0 } or { Height: 0 } ||
                target.Signal is { } signal &&
                    (signal.Width == 0 ||
                        signal.Height == 0 ||
                        signal.TotalWidth < signal.Width ||
                        signal.TotalHeight < signal.Height ||
                        signal.HorizontalSync is null ||
                        signal.VerticalSync is null ||
                        signal.HorizontalSync.Denominator == 0 ||
                        signal.VerticalSync.Denominator == 0) ||
                target.Color is not null &&
                    (target.Color.BitsPerChannel > 64 ||
                        target.Color.Source is null) ||
                target.LinkBandwidthBitsPerSecond is
                    { } linkBandwidth &&
                    (!double.IsFinite(linkBandwidth) ||
                        linkBandwidth <= 0) ||
                target.LinkRateMbps is
                    { } linkRateMbps &&
                    (!double.IsFinite(linkRateMbps) || linkRateMbps <= 0) ||
                target.LaneCount == 0) ||
            Targets.Select(static target => target.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != Targets.Count ||
            Targets.Select(static target =>
                    $"{target.AdapterId}:{target.TargetId}")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count() != Targets.Count)
        {
            throw new InvalidDataException(
                "Invalid saved display-target inventory.");
        }

        // Runs only after the shape checks pass, so every target here is non-null and tied to an
        // adapter in this snapshot.
        foreach (var target in Targets)
        {
            target.Edid?.Validate();
            target.Amd?.Validate();
            // AMD facts must associate with this snapshot through CanAssociate using their PnP
            // device ID and GDI source name; a false result rejects the whole snapshot.
            if (target.Amd is { } amd &&
                !DisplayAmdInfo.CanAssociate(
                    this, target, amd.PnpDeviceId,
                    amd.GdiSourceName, 1))
            {
                throw new InvalidDataException(
                    "Saved AMD display facts do not match a unique " +
                    "Windows adapter and source path.");
            }
            target.Intel?.Validate();
            // Intel facts must name the same adapter ignoring case, and both their target ID and
            // OS display encoder ID must equal the target's TargetId.
            if (target.Intel is { } intel &&
                (!intel.AdapterId.Equals(
                     target.AdapterId,
                     StringComparison.OrdinalIgnoreCase) ||
                 intel.TargetId != target.TargetId ||
                 intel.OsDisplayEncoderId != target.TargetId))
            {
                throw new InvalidDataException(
                    "Saved Intel display facts do not match the " +
                    "Windows display identity.");
            }
            // Only color info that carries raw Flags is cross-checked; color without flags passes
            // this step.
            if (target.Color is { Flags: { } flags } color)
            {
                // Rebuilding from the saved flags, encoding, depth and mode yields the booleans
                // those flags imply. Any saved boolean that differs is rejected, including a null
                // versus non-null mismatch from using the wrong mode form.
                var expected = AdvancedColorInfo(
                    flags,
                    color.ColorEncoding,
                    color.BitsPerChannel,
                    color.ActiveColorMode);
                if (color.AdvancedColorSupported !=
                        expected.AdvancedColorSupported ||
                    color.AdvancedColorEnabled !=
                        expected.AdvancedColorEnabled ||
                    color.AdvancedColorForceDisabled !=
                    expected.AdvancedColorForceDisabled ||
                    color.WideColorEnforced !=
                    expected.WideColorEnforced ||
                    color.AdvancedColorLimitedByPolicy !=
                    expected.AdvancedColorLimitedByPolicy)
                {
                    throw new InvalidDataException(
                        "Saved advanced-color state does not match its " +
                        "Windows flags.");
                }
            }
        }
        // Adapter parts are checked last, each only when present.
        foreach (var adapter in Adapters)
        {
            adapter.Pcie?.Validate();
            adapter.Telemetry?.Validate();
        }
    }
}
