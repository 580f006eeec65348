/*
 * Checks how DisplayCapture maps native display-configuration paths and modes to DisplayTarget
 * values, using hand-built structs and byte arrays instead of live hardware. It also covers the
 * colour, bandwidth, PCIe and display-name helpers and the NVIDIA, AMD and Intel enrichers. Path
 * builds one path on a fixed adapter and target 4352, and each test varies only its flags and mode
 * indexes. Modes supplies a timing mode at index 0 and a desktop mode at index 1. Results are
 * checked field by field and, where the result type has Validate, by calling it.
 */
using System.Runtime.InteropServices;
using RENDAREN.MSInfo;
using Xunit;

namespace RENDAREN.MSInfo.Tests;

// The pure rules the Windows display capture and the vendor enrichers rest on, fed with native structs and bytes.
public sealed class DisplayCaptureTests
{
    /// <summary>
    /// Adapter LUID shared by every path, so source and target sit on the same adapter; Low 0x1234
    /// shows up as the adapter ID 00000000:00001234.
    /// </summary>
    static readonly DisplayCapture.Luid Gpu = new() { Low = 0x1234, High = 0 };
    static readonly DisplaySessionInfo Local = new(false, "test");

    /// <summary>
    /// RefreshNumerator over RefreshDenominator gives 143981/1000 = 143.981 Hz.
    /// </summary>
    static DisplayCapture.Path Path(uint flags, uint sourceMode, uint targetMode) => new()
    {
        SourceAdapter = Gpu, SourceId = 0, SourceModeIndex = sourceMode, TargetAdapter = Gpu, TargetId = 4352, TargetModeIndex = targetMode,
        OutputTechnology = 10, Rotation = 2, Scaling = 1, RefreshNumerator = 143_981, RefreshDenominator = 1000, TargetAvailable = 1, TargetFlags = 0x21, Flags = flags
    };

    /// <summary>
    /// Index 0 has InfoType 2 and carries the timing fields; index 1 has InfoType 1 and carries
    /// desktop size and position. A path index that points at the wrong kind finds no usable mode.
    /// </summary>
    static readonly DisplayCapture.Mode[] Modes =
    [
        new() { InfoType = 2, PixelRate = 593_410_000, HSyncNumerator = 217_000, HSyncDenominator = 1, VSyncNumerator = 143_981, VSyncDenominator = 1000,
            ActiveWidth = 2560, ActiveHeight = 1440, TotalWidth = 2720, TotalHeight = 1481 },
        new() { InfoType = 1, Width = 2560, Height = 1440, X = 0, Y = 0, PixelFormat = 4 }
    ];

    [Fact]
    public void NativeLayoutsHaveTheWindowsSdkSizes()
    {
        // The marshalled sizes have to match the native buffers, or every field after a mismatch
        // is read at the wrong offset.
        Assert.Equal(72, Marshal.SizeOf<DisplayCapture.Path>());
        Assert.Equal(64, Marshal.SizeOf<DisplayCapture.Mode>());
        Assert.Equal(84, Marshal.SizeOf<DisplayCapture.SourceName>());
        Assert.Equal(420, Marshal.SizeOf<DisplayCapture.TargetName>());
        Assert.Equal(276, Marshal.SizeOf<DisplayCapture.AdapterName>());
        Assert.Equal(36, Marshal.SizeOf<DisplayCapture.ColorInfo>());
    }

    [Fact]
    public void APathAndItsModesBecomeAValidTarget()
    {
        // Source index 1 picks the desktop mode and target index 0 the timing mode, so both
        // Desktop and Signal are filled.
        var target = DisplayCapture.MapPath(Path(1, 1, 0), Modes, Local);
        // The target ID is the adapter ID followed by TargetId 4352.
        Assert.Equal(("00000000:00001234", "00000000:00001234:4352"), (target.AdapterId, target.Id));
        Assert.Equal(DisplayConnectorKind.DisplayPort, target.Kind);
        Assert.Equal(143.981, target.RefreshRate!.Hertz!.Value, 3);
        Assert.Equal((2u, 1u, true, true, true), (target.Rotation, target.Scaling, target.Active, target.IsHeadMounted!.Value, target.IsPrimary!.Value));
        Assert.Equal((2560u, 1481u, 593_410_000ul), (target.Signal!.Width, target.Signal.TotalHeight, target.Signal.PixelClockHz));
        Assert.Equal(DisplaySignalState.ActivePath, target.SignalState);
        Assert.False(target.IsRdpDisplay);
        // The mapped target passes snapshot validation together with an adapter of the same ID.
        new DisplaySnapshot(DateTimeOffset.Now, [new DisplayAdapter(target.AdapterId, "GPU", "")], [target]).Validate();

        // Virtual-mode paths keep their mode indexes in the high 16 bits; 0xFFFF means none. A mode of the wrong type is ignored.
        var split = DisplayCapture.MapPath(Path(1 | 8, 1u << 16 | 5, 0xFFFFu << 16), Modes, Local);
        // High bits 1 select the desktop mode, while 0xFFFF in the target index leaves Signal
        // null.
        Assert.Equal((2560u, (DisplaySignal?)null), (split.Desktop!.Width, split.Signal));
        // Index 0 is a timing mode and index 1 a desktop mode, so both are the wrong type here and
        // are ignored; the RDP session marks the target as remote.
        var swapped = DisplayCapture.MapPath(Path(1, 0, 1), Modes, new DisplaySessionInfo(true, "rdp"));
        Assert.True(swapped is { Desktop: null, Signal: null, IsRdpDisplay: true, RemoteDisplaySource.Length: > 0 });
        // uint.MaxValue indexes find no mode, and a zero denominator gives no refresh rate instead
        // of a division by zero.
        Assert.Null(DisplayCapture.MapPath(Path(1, uint.MaxValue, uint.MaxValue) with { RefreshDenominator = 0 }, Modes, Local).RefreshRate);
    }

    [Fact]
    public void AdvancedColourAndTheEstimatedVideoRateFollowThePacket()
    {
        // Only the Signal of the valid path is copied into a bare target, so Colour works from its
        // pixel clock.
        var target = new DisplayTarget("t", "a", 1) { Signal = DisplayCapture.MapPath(Path(1, 1, 0), Modes, Local).Signal };
        // With 0x1|0x2|0x10 HDR is supported and on, but not user-enabled.
        var hdr = DisplayCapture.Colour(target, 0x1 | 0x2 | 0x10, 0, 10, 2);
        Assert.Equal((true, true, false), (hdr.HdrSupported!.Value, hdr.HdrEnabled!.Value, hdr.HdrUserEnabled!.Value));
        // Adding 0x20 turns HdrEnabled off and HdrUserEnabled on.
        var wide = DisplayCapture.Colour(target, 0x1 | 0x2 | 0x10 | 0x20, 0, 8, 1);
        Assert.Equal((false, true), (wide.HdrEnabled!.Value, wide.HdrUserEnabled!.Value));
        // Only 0x1 gives support without enablement; with a null last argument the user setting
        // stays unknown.
        var legacy = DisplayCapture.Colour(target, 0x1, 3, 12, null);
        Assert.Equal((true, false, (bool?)null), (legacy.HdrSupported!.Value, legacy.HdrEnabled!.Value, legacy.HdrUserEnabled));

        // Pixel clock 593,410,000 times 30, which is 10 bits per channel times three channels; the
        // legacy call expects 18 per clock, and zero bits per channel gives null rather than zero.
        Assert.Equal(593_410_000d * 30, DisplayCapture.EstimatedVideoBits(hdr.Signal, hdr.Color));
        Assert.Equal(593_410_000d * 18, DisplayCapture.EstimatedVideoBits(legacy.Signal, legacy.Color));
        Assert.Null(DisplayCapture.EstimatedVideoBits(hdr.Signal, hdr.Color! with { BitsPerChannel = 0 }));
    }

    [Fact]
    public void PcieLinkCodesAndGdiNamesMapToFacts()
    {
        // Speed code 4 maps to 16 Gbps and code 5 to 32 Gbps, while the widths pass through
        // unchanged.
        var pcie = DisplayCapture.Pcie(4, 16, 5, 16)!;
        Assert.Equal((16.0, 32.0, 16u), (pcie.CurrentLinkSpeedGbps!.Value, pcie.MaxLinkSpeedGbps!.Value, pcie.CurrentLinkWidth!.Value));
        Assert.Empty(pcie.Errors);
        // An unknown speed code gives a null speed and one recorded error, and the result still
        // validates; all-null input gives no PCIe facts.
        var unknown = DisplayCapture.Pcie(9, 16, null, null)!;
        Assert.Null(unknown.CurrentLinkSpeedGbps);
        Assert.Single(unknown.Errors);
        unknown.Validate();
        Assert.Null(DisplayCapture.Pcie(null, null, null, null));
        // Only names of the form \\.\DISPLAYn yield a number.
        Assert.Equal("3", DisplayCapture.DisplayNumber(@"\\.\DISPLAY3"));
        Assert.Null(DisplayCapture.DisplayNumber("RDP"));
    }

    [Fact]
    public void VendorLinkFactsApplyOnlyToTheirExactTarget()
    {
        var target = new DisplayTarget("00000000:00001234:4352", "00000000:00001234", 4352) { SourceDeviceName = @"\\.\DISPLAY1", Active = true };

        // Facts apply only when both adapter ID and target ID match; 5400 Mbps over 4 lanes gives
        // 21,600,000,000 bits per second.
        var nvidia = DisplayNvidiaInfo.ApplyNvidiaFacts(target, "00000000:00001234", 4352, 0x80061082, 0x3, 20, 4, true);
        Assert.Equal((5400d, 4u, "DisplayPort HBR2", 21_600_000_000d), (nvidia.LinkRateMbps!.Value, nvidia.LaneCount!.Value, nvidia.LinkStandard, nvidia.LinkBandwidthBitsPerSecond!.Value));
        Assert.Equal((true, true), (nvidia.VrrEnabled!.Value, nvidia.VrrSupported!.Value));
        // Target 4353 does not match, so the same instance comes back unchanged.
        Assert.Same(target, DisplayNvidiaInfo.ApplyNvidiaFacts(target, "00000000:00001234", 4353, 0x80061082, 1, 20, 4, true));
        // A null link-rate argument leaves LinkRateMbps null.
        Assert.Null(DisplayNvidiaInfo.ApplyNvidiaFacts(target, "00000000:00001234", 4352, 0x80061082, null, 20, 3, true).LinkRateMbps);

        const string pnp = @"PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\6&1A2B3C&0&00000019";
        // Matched on the PnP ID and the GDI source name; link-rate code 10 maps to 20,000 Mbps
        // with 128b/132b encoding.
        var amd = DisplayAmdInfo.ApplyAmdFacts(target, pnp, new DisplayAmdFacts(pnp, @"\\.\DISPLAY1", 0, 0) { DpLinkRateCode = 10, ActiveLaneCount = 4, ConnectorType = 18 });
        Assert.Equal((20_000d, "128b/132b", DisplayConnectorKind.UsbC), (amd.LinkRateMbps!.Value, amd.LinkEncoding, amd.PhysicalConnectorKind!.Value));
        // A different source name, DISPLAY2, leaves the target untouched.
        Assert.Same(target, DisplayAmdInfo.ApplyAmdFacts(target, pnp, new DisplayAmdFacts(pnp, @"\\.\DISPLAY2", 0, 0)));

        // Raw blocks for IntelFacts with only the listed offsets set; offset 8 holds the target ID
        // 4352.
        var display = new byte[200];
        BitConverter.GetBytes(4352u).CopyTo(display, 8);
        BitConverter.GetBytes(2u).CopyTo(display, 28);
        BitConverter.GetBytes(1u << 3).CopyTo(display, 52);
        BitConverter.GetBytes(1u << 3).CopyTo(display, 56);
        var dpcd = new byte[22];
        (dpcd[0], dpcd[1], dpcd[8]) = (20, 0x84, 1);
        var arcSync = new byte[24];
        arcSync[5] = 1;
        BitConverter.GetBytes(48f).CopyTo(arcSync, 8);
        BitConverter.GetBytes(30f).CopyTo(arcSync, 12);
        // The expected minimum refresh of 48 matches the float at offset 8 of arcSync, while the
        // maximum stays null even though a second float is set.
        var facts = DisplayIntelInfo.IntelFacts(target.AdapterId, 4352, display, null, arcSync, dpcd, 0x14);
        facts.Validate();
        Assert.Equal((48d, (double?)null), (facts.MinimumRefreshHz!.Value, facts.MaximumRefreshHz));
        var intel = DisplayIntelInfo.ApplyIntelFacts(target, facts);
        Assert.Equal((5400d, 4u, "8b/10b", DisplayConnectorKind.UsbC, true), (intel.LinkRateMbps!.Value, intel.LaneCount!.Value, intel.LinkEncoding, intel.PhysicalConnectorKind!.Value, intel.VrrConfiguredEnabled!.Value));
        // Without the arcSync and DPCD blocks and the last argument, no link rate is derived.
        Assert.Null(DisplayIntelInfo.ApplyIntelFacts(target, DisplayIntelInfo.IntelFacts(target.AdapterId, 4352, display, null, null, null, null)).LinkRateMbps);
    }
}
