/*
 * Parses a recorded EDID byte array into variable-refresh-rate capabilities and checks saved
 * results against a fresh parse. Parse copies the input and runs Check for size, header, version,
 * extension count and checksums. It then walks the data-block collection of each CTA extension
 * block, handing vendor-specific blocks to Amd or Forum by OUI and one extended tag to Forum.
 * Those helpers append to shared capability and error lists instead of throwing, so one bad data
 * block does not stop the others being read. Validate reparses RawBytes and throws when the saved
 * fields disagree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RENDAREN.MSInfo;

/// <summary>
/// One capability found in a data block. BlockIndex is the extension block number, DataOffset is
/// the data-block header's offset inside that block, and a zero rate is stored as null.
/// </summary>
public sealed record DisplayEdidVrr(
    string Protocol,
    bool Supported,
    uint? MinimumHz,
    uint? MaximumHz,
    int BlockIndex,
    int DataOffset,
    int Version);

public sealed record DisplayEdidInfo(string Source, byte[] RawBytes)
{
    /// <summary>
    /// Parse sets this to true when at least one supported entry exists and leaves it null
    /// otherwise, so it is never false after Parse.
    /// </summary>
    public bool? AdvertisedVrr { get; init; }

    /// <summary>
    /// MinimumHz and MaximumHz are filled only when every supported entry shares exactly one range.
    /// For example, ranges 48–144 and 40–144 leave both null.
    /// </summary>
    public uint? MinimumHz { get; init; }

    public uint? MaximumHz { get; init; }

    public string? Error { get; init; }

    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    public IReadOnlyList<DisplayEdidVrr> VrrCapabilities { get; init; } = Array.Empty<DisplayEdidVrr>();

    /// <summary>
    /// Parse never sets this. Validate only requires the values to be distinct and in 0–255.
    /// </summary>
    public IReadOnlyList<int> OverrideBlockNumbers { get; init; } = Array.Empty<int>();

    public byte[]? CachedRawBytes { get; init; }

    public static DisplayEdidInfo Parse(byte[] rawBytes, string source = "Recorded EDID")
    {
        ArgumentNullException.ThrowIfNull(rawBytes);
        ArgumentNullException.ThrowIfNull(source);

        // Copying keeps later changes to the caller's array out of RawBytes and out of the parsed
        // result.
        byte[] bytes = rawBytes.ToArray();
        DisplayEdidInfo result = new(source, bytes);
        string? preflight = Check(bytes);
        if (preflight is not null)
        {
            // A failed preflight keeps the raw bytes but reports no capabilities, so Validate can
            // accept a saved record that holds only an error.
            return result with { Error = preflight };
        }

        List<DisplayEdidVrr> capabilities = [];
        List<string> errors = [];
        // Byte 126 holds the extension count. Check has already proved the array is exactly that
        // many blocks plus the base block, so every blockOffset is in range.
        for (int block = 1; block <= bytes[126]; block++)
        {
            int blockOffset = block * 128;
            // Only CTA extensions (tag 0x02) of revision 3 or later carry a data-block collection;
            // other extensions are skipped silently.
            if (bytes[blockOffset] is not 0x02 || bytes[blockOffset + 1] < 3)
            {
                continue;
            }

            // Byte 2 is the offset where the data blocks end. Zero means the block holds no data
            // blocks.
            int dataCollectionEnd = bytes[blockOffset + 2];
            if (dataCollectionEnd is 0)
            {
                continue;
            }
            if (dataCollectionEnd < 4 || dataCollectionEnd > 127)
            {
                errors.Add($"CTA block {block}: invalid data-block boundary");
                continue;
            }

            int index = 4;
            while (index < dataCollectionEnd)
            {
                byte header = bytes[blockOffset + index];
                // Each header packs the tag into the top three bits and the payload length into
                // the low five. For example, 0x65 gives tag 3 and length 5.
                int payloadLength = header & 0b0001_1111;
                int blockTag = header >> 5;
                if (payloadLength is 0)
                {
                    index++;
                    continue;
                }
                // The header byte plus the payload must end at or before dataCollectionEnd.
                // Otherwise the rest of this block is abandoned with an error, while later
                // extension blocks are still read.
                if (index + payloadLength + 1 > dataCollectionEnd)
                {
                    errors.Add($"CTA block {block}: truncated data block at byte {index}");
                    break;
                }

                Span<byte> payload = bytes.AsSpan(blockOffset + index + 1, payloadLength);
                if (blockTag is 3 && payloadLength >= 3)
                {
                    // The OUI is stored little-endian in the first three payload bytes.
                    uint oui = payload[0] | ((uint)payload[1] << 8) | ((uint)payload[2] << 16);
                    if (oui is 0x001A)
                    {
                        Amd(payload, block, index, capabilities, errors);
                    }
                    else if (oui is 0xC45DD8)
                    {
                        Forum(payload, block, index, capabilities, errors, extended: false);
                    }
                }
                else if (blockTag is 7 && payloadLength >= 3 && payload[0] is 0x79)
                {
                    Forum(payload, block, index, capabilities, errors, extended: true);
                }

                index += payloadLength + 1;
            }
        }

        DisplayEdidVrr[] advertised = capabilities.Where(static value => value.Supported).ToArray();
        // Distinct compares the nullable pairs, so two entries with equal ranges count as one.
        var ranges = advertised.Select(static value => (value.MinimumHz, value.MaximumHz)).Distinct().ToArray();
        DisplayEdidInfo parsed = result with
        {
            AdvertisedVrr = advertised.Length is 0 ? null : true,
            MinimumHz = ranges.Length is 1 ? ranges[0].MinimumHz : null,
            MaximumHz = ranges.Length is 1 ? ranges[0].MaximumHz : null,
            VrrCapabilities = capabilities.AsReadOnly(),
            Errors = errors.AsReadOnly()
        };
        return parsed;
    }

    private static string? Check(byte[] bytes)
    {
        // A valid EDID has at least the base block, at most 256 blocks of 128 bytes, and no
        // partial block.
        if (bytes.Length < 128 || bytes.Length > 32768 ||
            bytes.Length % 128 != 0)
        {
            return "The recorded EDID does not contain complete 128-byte blocks";
        }
        ReadOnlySpan<byte> header = [0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00];
        if (!bytes.AsSpan(0, 8).SequenceEqual(header))
        {
            return "The recorded EDID has an invalid base-block header";
        }
        // Byte 18 must be 1 and byte 19 must be at most 4 for the parse to continue.
        if (bytes[18] is not 1 || bytes[19] > 4)
        {
            return "The recorded EDID version is not supported";
        }
        if (bytes.Length != (bytes[126] + 1) * 128)
        {
            return "The recorded EDID extension count does not match the available blocks";
        }
        for (int blockOffset = 0; blockOffset < bytes.Length; blockOffset += 128)
        {
            // Each 128-byte block must sum to zero modulo 256, counting its own checksum byte.
            int sum = 0;
            for (int index = 0; index < 128; index++)
            {
                sum += bytes[blockOffset + index];
            }
            if ((sum & 0xFF) is not 0)
            {
                return $"The recorded EDID checksum is invalid in block {blockOffset / 128}";
            }
        }
        return null;
    }

    private static void Amd(
        ReadOnlySpan<byte> data,
        int block,
        int offset,
        List<DisplayEdidVrr> capabilities,
        List<string> errors)
    {
        if (data.Length < 4)
        {
            errors.Add($"CTA block {block}: incomplete AMD vendor data");
            return;
        }
        // data[3] is the version byte, and requiredLength is the minimum payload length for that
        // version.
        int version = data[3];
        // VSDB version 1 is only eight data bytes. Do not read override fields
        // from a neighboring block when a short block happens to be adjacent.
        int requiredLength = version switch
        {
            1 => 8,
            2 => 13,
            3 => 15,
            _ => 0
        };
        if (requiredLength is 0)
        {
            errors.Add($"CTA block {block}: AMD vendor data version {version} is not supported");
            return;
        }
        if (data.Length < requiredLength)
        {
            errors.Add($"CTA block {block}: AMD vendor data version {version} is truncated");
            return;
        }
        uint minimum = data[5];
        uint maximum = data[6];
        if (version is 3)
        {
            // Version 3 builds the maximum from ten bits instead of one byte. For example,
            // data[13]=0x2C and data[14]=0x01 give 256+44=300, and a payload of 21 bytes or more
            // supplies two further high bits.
            maximum = data[13] | (((uint)data[14] & 0x03) << 8);
            if (data.Length >= 21)
            {
                maximum |= ((uint)data[20] & 0x03) << 10;
            }
        }
        bool supported = (data[4] & 0x01) != 0;
        // An unsupported entry is still recorded with whatever range bytes it carries. A supported
        // one must have a nonzero minimum below its maximum.
        if (supported && (minimum is 0 || maximum <= minimum))
        {
            errors.Add($"CTA block {block}: advertised AMD FreeSync range is invalid");
            return;
        }
        capabilities.Add(new DisplayEdidVrr(
            "AMD FreeSync", supported, minimum is 0 ? null : minimum,
            maximum is 0 ? null : maximum, block, offset, version));
    }

    private static void Forum(
        ReadOnlySpan<byte> data,
        int block,
        int offset,
        List<DisplayEdidVrr> capabilities,
        List<string> errors,
        bool extended)
    {
        if (data.Length < 4)
        {
            errors.Add($"CTA block {block}: incomplete HDMI Forum data");
            return;
        }
        // In the extended-tag form, data[1] and data[2] precede the version byte and must both be
        // zero.
        if (extended && (data[1] is not 0 || data[2] is not 0))
        {
            errors.Add($"CTA block {block}: HDMI Forum sink-capability reserved fields are nonzero");
            return;
        }
        int version = data[3];
        if (version is not 1)
        {
            errors.Add($"CTA block {block}: HDMI Forum data version {version} is not supported");
            return;
        }
        // Payloads too short to hold the range bytes, and a zero minimum below, are treated as no
        // VRR rather than as errors.
        if (data.Length < 10)
        {
            return;
        }
        uint flags = data[8];
        uint minimum = flags & 0x3F;
        // The top two bits of data[8] become bits 8–9 of the maximum. For example, flags 0x58
        // gives a minimum of 24 and, with data[9]=0x20, a maximum of 256+32=288.
        uint maximum = ((flags & 0xC0) << 2) | data[9];
        if (minimum is 0)
        {
            return;
        }
        // HDMI 2.1 allows Min only through 48 Hz. Values above that belong to
        // another capability format or are malformed vendor data.
        if (minimum > 48 || maximum is not 0 && maximum <= minimum)
        {
            errors.Add($"CTA block {block}: advertised HDMI Forum VRR range is invalid");
            return;
        }
        // A zero maximum is kept as null, leaving the upper bound unstated.
        capabilities.Add(new DisplayEdidVrr(
            "HDMI Forum VRR", true, minimum, maximum is 0 ? null : maximum,
            block, offset, version));
    }

    public void Validate()
    {
        // Structural checks come before reparsing so that a null or oversized field raises
        // InvalidDataException rather than a failure inside Parse.
        if (Source is null ||
            RawBytes is null || RawBytes.Length > 32768 ||
            CachedRawBytes is { Length: > 32768 } ||
            Errors is null || Errors.Any(static value => value is null) ||
            VrrCapabilities is null || VrrCapabilities.Any(static value => value is null) ||
            OverrideBlockNumbers is null ||
            OverrideBlockNumbers.Any(static index => index is < 0 or >= 256) ||
            OverrideBlockNumbers.Distinct().Count() != OverrideBlockNumbers.Count)
        {
            throw new InvalidDataException("Invalid saved monitor EDID inventory.");
        }

        DisplayEdidInfo parsed = Parse(RawBytes, Source);
        // A saved record holding only an error message and no capability data is accepted without
        // comparing it to the fresh parse.
        if (!string.IsNullOrWhiteSpace(Error) &&
            AdvertisedVrr is null && MinimumHz is null && MaximumHz is null &&
            VrrCapabilities.Count is 0)
        {
            return;
        }
        // Otherwise the bytes must parse cleanly and reproduce the saved flag, range and
        // capability list. Capabilities are compared in order using record equality.
        if (parsed.Error is null &&
            AdvertisedVrr == parsed.AdvertisedVrr &&
            MinimumHz == parsed.MinimumHz &&
            MaximumHz == parsed.MaximumHz &&
            VrrCapabilities.SequenceEqual(parsed.VrrCapabilities))
        {
            return;
        }
        throw new InvalidDataException("Saved monitor capabilities do not match the recorded EDID.");
    }
}
