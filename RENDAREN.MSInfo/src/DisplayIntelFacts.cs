/*
 * Holds display facts from the Intel driver for one adapter and display target, in a form that is
 * saved as JSON and checked when read back. The stored flags and raw DPCD bytes are turned into
 * lane count, MST state, encoding and link rate by computed properties that are left out of the
 * JSON. Each computed link property returns null unless the DPCD block is exactly 22 bytes.
 * Validate throws InvalidDataException when the saved values are inconsistent.
 */
using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.MSInfo;

public sealed record DisplayIntelFacts(string AdapterId, uint TargetId, uint OsDisplayEncoderId)
{
    public string Source { get; init; } = "Intel IGCL, exact Windows adapter LUID and display encoder ID";
    public uint FeatureEnabledFlags { get; init; }
    public uint FeatureSupportedFlags { get; init; }
    public uint AdvancedFeatureEnabledFlags { get; init; }
    public uint AdvancedFeatureSupportedFlags { get; init; }
    public uint DisplayConfigFlags { get; init; }
    public uint? EncoderConfigFlags { get; init; }
    public uint OutputType { get; init; }
    public uint AttachedMuxType { get; init; }
    public uint ProtocolConverterOutput { get; init; }
    public bool? ArcSyncSupported { get; init; }
    public double? MinimumRefreshHz { get; init; }
    public double? MaximumRefreshHz { get; init; }
    public byte[]? DpcdLinkConfiguration { get; init; }
    public byte? DpcdRevision { get; init; }
    public string LinkQueryStatus
    {
        get; init;
    } = "The installed Intel driver did not report a negotiated monitor link";
    public IReadOnlyList<string> Errors { get; init; } = [];
    /// <summary>
    /// JsonIgnore keeps computed values out of saved JSON, so they always follow the stored flags
    /// and bytes.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool ConfiguredEnabled => (FeatureEnabledFlags & (1u << 3)) != 0;
    /// <summary>
    /// Yields true only for mux type 2 and null otherwise, never false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool? IsTypeC => AttachedMuxType == 2 ? true : null;
    /// <summary>
    /// Lane count is the low five bits of byte 1; values other than 1, 2 or 4 yield null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public uint? ActiveLaneCount => DpcdLinkConfiguration is { Length: 22 } raw && (raw[1] & 0x1f) is 1 or 2 or 4 ? (uint)(raw[1] & 0x1f) : null;
    [System.Text.Json.Serialization.JsonIgnore] public bool? IsMst => DpcdLinkConfiguration is { Length: 22 } raw ? (raw[17] & 1) != 0 : null;
    /// <summary>
    /// Bits 0–1 of byte 8 choose the encoding; 0 or 3 give null, which also makes RateMbps null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string? Encoding => DpcdLinkConfiguration is { Length: 22 } raw ? (raw[8] & 3) switch { 1 => "8b/10b", 2 => "128b/132b", _ => null } : null;
    /// <summary>
    /// Byte 0 is looked up in the chosen encoding's table, e.g. 8b/10b with byte 0 equal to 10
    /// gives 2700.0; unlisted codes give null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public double? RateMbps => DpcdLinkConfiguration is { Length: 22 } raw ? Encoding switch
    {
        "8b/10b" => raw[0] switch { 6 => 1620.0, 8 => 2160.0, 9 => 2430.0, 10 => 2700.0, 12 => 3240.0, 16 => 4320.0, 20 => 5400.0, 30 => 8100.0, _ => null },
        "128b/132b" => raw[0] switch { 1 => 10000.0, 2 => 20000.0, 4 => 13500.0, _ => null },
        _ => null
    } : null;
    public void Validate()
    {
        // Rejects a blank adapter ID, null strings or error entries, an encoder ID different from
        // the target ID, a DPCD block that is present but not 22 bytes, and refresh bounds that
        // are non-finite, non-positive or have the maximum below the minimum.
        if (string.IsNullOrWhiteSpace(AdapterId) || Source is null || LinkQueryStatus is null || Errors is null || Errors.Any(error => error is null) || OsDisplayEncoderId != TargetId || DpcdLinkConfiguration is not null and not { Length: 22 } || MinimumRefreshHz is { } min && (!double.IsFinite(min) || min <= 0) || MaximumRefreshHz is { } max && (!double.IsFinite(max) || max <= 0) || MinimumRefreshHz is { } low && MaximumRefreshHz is { } high && high < low)
        {
            throw new System.IO.InvalidDataException("Invalid saved Intel display-driver facts.");
        }
    }
}
