using System;
using System.Collections.Generic;

namespace RENDAREN.MSInfo;

/// <summary>Immutable display signal timing reported by Windows.</summary>
public sealed record DisplaySignal(uint Width, uint Height, uint TotalWidth, uint TotalHeight, ulong PixelClockHz, DisplayRational HorizontalSync, DisplayRational VerticalSync, uint ScanLineOrdering);

/// <summary>Immutable display color information reported by Windows.</summary>
public sealed record DisplayColorInfo(uint BitsPerChannel, uint ColorEncoding, bool AdvancedColorSupported, bool AdvancedColorEnabled, bool? AdvancedColorForceDisabled, bool? WideColorEnforced)
{
    /// <summary>Gets whether Windows reports Advanced Color is limited by policy.</summary>
    public bool? AdvancedColorLimitedByPolicy { get; init; }

    /// <summary>Gets Windows advanced display color mode where reported.</summary>
    public uint? ActiveColorMode { get; init; }

    /// <summary>Gets Windows advanced color flags where reported.</summary>
    public uint? Flags { get; init; }

    /// <summary>Gets the probe source used for these values.</summary>
    public string Source { get; init; } = "Windows advanced-color information";
}

/// <summary>Immutable adapter identity with optional enrichment details.</summary>
public sealed record DisplayAdapter(string Id, string Name, string DevicePath)
{
    /// <summary>Gets the Plug and Play device identifier where resolvable.</summary>
    public string? PnpDeviceId { get; init; }
    /// <summary>Gets the GDI source device name used for exact lookup.</summary>
    public string? SourceDeviceName { get; init; }
    /// <summary>Gets PCIe details reported by Windows where available.</summary>
    public DisplayPcieInfo? Pcie { get; init; }
    /// <summary>Gets GPU telemetry where available.</summary>
    public DisplayGpuTelemetry? Telemetry { get; init; }
    /// <summary>Gets adapter enrichment read failures retained for diagnostics.</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
}
