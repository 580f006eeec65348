/*
 * Defines the immutable records that describe display targets and adapter facts; each enrichment
 * step produces updated copies with `with` instead of changing a record. DisplayTarget starts from
 * QueryDisplayConfig data and gains vendor facts. Nullable booleans and numbers stay null when no
 * source reported them, and each group of facts carries a Source string saying where it came from.
 */
using System.Runtime.InteropServices;

namespace RENDAREN.MSInfo;

/// <summary>One Windows display path target (QueryDisplayConfig) with its enrichment facts.</summary>
public sealed record DisplayTarget(string Id, string AdapterId, uint TargetId)
{
    public uint SourceId { get; init; }
    public string SourceAdapterId { get; init; } = "";
    public string SourceDeviceName { get; init; } = "";
    public string MonitorName { get; init; } = "";
    public string MonitorDevicePath { get; init; } = "";
    public string? WindowsDisplayId { get; init; }
    public uint? ConnectorInstance { get; init; }
    public DisplayConnectorKind Kind { get; init; }
    public DisplayConnectorKind? PhysicalConnectorKind { get; init; }
    public string PhysicalConnectorSource { get; init; } = "";
    public int OutputTechnology { get; init; }
    public DisplaySignalState SignalState { get; init; }
    public string SignalStateSource { get; init; } = "";
    public DisplaySignal? Signal { get; init; }
    public DisplayDesktop? Desktop { get; init; }
    public DisplayRational? RefreshRate { get; init; }
    public uint Rotation { get; init; }
    public uint Scaling { get; init; }
    public uint PathFlags { get; init; }
    public uint TargetFlags { get; init; }
    public bool? TargetAvailable { get; init; }
    public bool Active { get; init; }
    /// <summary>
    /// True, false or unknown; the connections control marks a target as primary only on true.
    /// </summary>
    public bool? IsPrimary { get; init; }
    public string PrimarySource { get; init; } = "";
    /// <summary>
    /// Every vendor reader leaves remote-display targets untouched.
    /// </summary>
    public bool IsRdpDisplay { get; init; }
    public string RemoteDisplaySource { get; init; } = "";
    public bool? IsHeadMounted { get; init; }
    public DisplayColorInfo? Color { get; init; }
    public bool? HdrSupported { get; init; }
    public bool? HdrEnabled { get; init; }
    public bool? HdrUserEnabled { get; init; }
    public string HdrSource { get; init; } = "";
    /// <summary>
    /// NVIDIA sets this to true or leaves it null, never false, while Intel's feature flag can set
    /// it to false.
    /// </summary>
    public bool? VrrSupported { get; init; }
    public bool? VrrEnabled { get; init; }
    public string VrrSource { get; init; } = "";
    public bool? VrrConfiguredEnabled { get; init; }
    public string VrrConfiguredSource { get; init; } = "";
    public uint? VrrFlags { get; init; }
    public double? LinkRateMbps { get; init; }
    public uint? LaneCount { get; init; }
    public string? LinkStandard { get; init; }
    public string? LinkEncoding { get; init; }
    /// <summary>
    /// Rate in Mbps times lanes times one million: raw lane bitrate, not payload.
    /// </summary>
    public double? LinkBandwidthBitsPerSecond { get; init; }
    public string LinkBandwidthSource { get; init; } = "";
    public double? EstimatedVideoBitsPerSecond { get; init; }
    /// <summary>
    /// These four are filled only by the NVIDIA reader, and its Reset clears them before each
    /// query.
    /// </summary>
    public uint? VendorDisplayId { get; init; }
    public uint? VendorLinkRateCode { get; init; }
    public uint? VendorLaneCount { get; init; }
    public uint? VendorDpcdVersion { get; init; }
    public DisplayEdidInfo? Edid { get; init; }
    public DisplayAmdFacts? Amd { get; init; }
    public DisplayIntelFacts? Intel { get; init; }
    /// <summary>
    /// The NVIDIA reader drops entries starting with "NVIDIA " before querying again, so repeated
    /// enrichment does not pile up its errors.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}

/// <summary>The desktop source mode of a path.</summary>
public sealed record DisplayDesktop(uint Width, uint Height, int X, int Y, uint PixelFormat);

/// <summary>A DISPLAYCONFIG_RATIONAL.</summary>
public sealed record DisplayRational(uint Numerator, uint Denominator)
{
    /// <summary>
    /// A zero denominator gives null instead of a division; for example, 60000/1001 gives about
    /// 59.94 Hz.
    /// </summary>
    public double? Hertz => Denominator == 0 ? null : (double)Numerator / Denominator;
}

/// <summary>PCIe link of a display adapter.</summary>
public sealed record DisplayPcieInfo(double? CurrentLinkSpeedGbps, uint? CurrentLinkWidth, double? MaxLinkSpeedGbps, uint? MaxLinkWidth, string Source)
{
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public void Validate()
    {
        // Null speeds pass, but a present speed must be above zero; the !(x > 0) form also rejects
        // NaN.
        if (Source is null || Errors is null || Errors.Any(static e => e is null) ||
            CurrentLinkSpeedGbps is { } c && !(c > 0) || MaxLinkSpeedGbps is { } m && !(m > 0))
            throw new InvalidDataException("Invalid saved PCIe link facts.");
    }
}

/// <summary>Whether the session is a remote desktop session.</summary>
public sealed record DisplaySessionInfo(bool IsRdp, string Source);
