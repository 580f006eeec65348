/*
 * Holds one AMD display path's FreeSync and DisplayPort link facts as an immutable record. Stored
 * properties serialize to JSON, while ConfiguredEnabled, RateMbps and Encoding are computed on
 * read and left out of JSON. Validate checks the whole record and throws InvalidDataException on
 * any failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
namespace RENDAREN.MSInfo
{
    /// <summary>
    /// AMD FreeSync capabilities, selected configuration and DisplayPort link facts for one
    /// native AMD display path.
    /// </summary>
    public sealed record DisplayAmdFacts(string PnpDeviceId, string GdiSourceName, int AdapterIndex, int DisplayIndex)
    {
        public string Source { get; init; } = "AMD ADL2";
        public int? FreeSyncCapabilities { get; init; }
        public int? FreeSyncConfiguration { get; init; }
        /// <summary>
        /// Either bound may be unset; for example, 48000000 and 144000000 pass, but swapping them
        /// fails Validate.
        /// </summary>
        public int? FreeSyncMinimumMicroHz { get; init; }
        public int? FreeSyncMaximumMicroHz { get; init; }
        public int? DpLinkRateCode { get; init; }
        public uint? ActiveLaneCount { get; init; }
        public uint? TotalLaneCount { get; init; }
        public int? ConnectorType { get; init; }
        /// <summary>
        /// Validate rejects a null list or any null entry.
        /// </summary>
        public IReadOnlyList<string> Errors { get; init; } = [];

        /// <summary>
        /// Only 0 to 7 are read: 0 gives false and 5 gives true, while 8 or -1 set bits outside the
        /// low three and give null.
        /// </summary>
        [JsonIgnore]
        public bool? ConfiguredEnabled => this.FreeSyncConfiguration is int c ? (c >= 0 && (c & ~7) == 0 ? c != 0 : null) : (bool?)null;
        [JsonIgnore]
        public double? RateMbps => this.DpLinkRateCode is int r ? DisplayAmdInfo.RateMbps(r) : (double?)null;

        /// <summary>
        /// Codes 8 to 10 give 128b/132b even without a rate; other codes give 8b/10b only when
        /// DisplayAmdInfo.RateMbps returns a value.
        /// </summary>
        [JsonIgnore]
        public string? Encoding => this.DpLinkRateCode switch
        {
            >= 8 and <= 10 => "128b/132b",
            _ when this.RateMbps is not null => "8b/10b",
            _ => null
        };

        /// <summary>
        /// Validates globally coherent AMD facts.
        /// </summary>
        public void Validate()
        {
            // Unset optional values pass.
            if (!DisplayAmdInfo.FullAmdPnpId(this.PnpDeviceId) ||
                string.IsNullOrWhiteSpace(this.GdiSourceName) || this.Source is null ||
                this.AdapterIndex < 0 || this.DisplayIndex < 0 || this.Errors is null ||
                this.Errors.Any(static error => error is null) ||
                (this.FreeSyncMinimumMicroHz is int minimum && minimum < 0) ||
                (this.FreeSyncMaximumMicroHz is int maximum && maximum < 0) ||
                (this.FreeSyncMinimumMicroHz is int min && this.FreeSyncMaximumMicroHz is int max && max < min) ||
                (this.ActiveLaneCount is uint active && active > 64) ||
                (this.TotalLaneCount is uint total && total > 64) ||
                this.ConnectorType is < 0)
            {
                throw new InvalidDataException("Invalid recorded AMD display facts.");
            }
        }
    }
}
