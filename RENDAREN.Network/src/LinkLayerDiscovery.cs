/*
 * Turns one raw Ethernet frame into a LinkNeighbor, or null. Parse reads the EtherType (skipping
 * one 802.1Q tag), sends LLDP frames by EtherType and the other protocols by their LLC/SNAP
 * organization and protocol fields. Each protocol parser walks its TLV list, stops at the first
 * malformed or truncated entry while keeping what it already read, and returns null unless its
 * required identity fields were found. A later TLV of a scalar type overwrites an earlier one,
 * while address and VLAN lists accumulate. Text, Mac, Address and IdValue turn raw bytes into
 * strings for all parsers, and Merge keeps the newest neighbor per Id and InterfaceHint whose
 * TimeToLive is above zero.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace RENDAREN.Network;

/// <summary>
/// Parser for L2 discovery protocols (LLDP 802.1AB, Cisco CDP, Foundry FDP, Extreme EDP, Nortel SONMP)
/// This class is responsible for parsing the various L2 frames and extracting the relevant information
/// </summary>
public static partial class LinkLayerDiscovery
{
    #region MulticastAddresses
    /// <summary>
    /// Cisco CDP multicast destination address.
    /// </summary>
    public static readonly byte[] CdpMulticast = [0x01, 0x00, 0x0C, 0xCC, 0xCC, 0xCC];

    /// <summary>
    /// Multicast destinations of the supported discovery protocols.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Destination)> Destinations =
    [
        ("RENDAREN-LLDP-1", "01-80-C2-00-00-0E"),
        ("RENDAREN-LLDP-2", "01-80-C2-00-00-03"),
        ("RENDAREN-LLDP-3", "01-80-C2-00-00-00"),
        ("RENDAREN-CDP", "01-00-0C-CC-CC-CC"),
        ("RENDAREN-FDP", "01-E0-52-CC-CC-CC"),
        ("RENDAREN-EDP", "00-E0-2B-00-00-00"),
        ("RENDAREN-SONMP", "01-00-81-00-01-00"),
        ("RENDAREN-SONMP-2", "01-00-81-00-01-01"),
    ];
    #endregion

    /// <summary>
    /// LLDP (IEEE 802.1AB) EtherType
    /// </summary>
    public const ushort LldpEtherType = 0x88CC;

    /// <summary>
    /// Parses a raw ethernet frame carrying a link-layer discovery advertisement
    /// </summary>
    /// <param name="frame">One Ethernet frame.</param>
    /// <param name="interfaceHint">Interface IP used by an active probe, if any.</param>
    /// <param name="receivedAt"><see cref="LinkNeighbor.ReceivedAt"/></param>
    public static LinkNeighbor? Parse(ReadOnlySpan<byte> frame, string? interfaceHint = null, DateTimeOffset receivedAt = default)
    {
        // 14 bytes is the smallest header that can be read: a 6-byte destination, a 6-byte source
        // and a 2-byte EtherType or length field.
        if (frame.Length < 14)
        {
            return null;
        }

        // Bytes 6 to 11 are the sender. The destination in bytes 0 to 5 is only checked for CDP.
        var source = Mac(frame.Slice(6, 6));
        var offset = 12;
        var type = BinaryPrimitives.ReadUInt16BigEndian(frame[offset..]);
        // 0x8100 marks an 802.1Q tag, so the real type sits 4 bytes further on. The 18-byte check
        // keeps that second read inside the frame, and offset becomes 16 for a tagged frame.
        if (type == 0x8100 && frame.Length >= 18)
        {
            offset += 4;
            type = BinaryPrimitives.ReadUInt16BigEndian(frame[offset..]);
        }

        if (type == LldpEtherType)
        {
            // The LLDP TLVs start right after the 2-byte EtherType. No SNAP header is expected
            // here.
            return ParseLldp(frame[(offset + 2)..], source, interfaceHint, receivedAt);
        }

        // 802.3 length <= 1500 with an LLC/SNAP payload (CDP, FDP, EDP, SONMP).
        if (type > 1500 || frame.Length < offset + 2 + 8)
        {
            // Values above 1500 are EtherTypes rather than 802.3 lengths, and only LLDP is handled
            // by EtherType. The frame must also hold the 8 LLC/SNAP bytes after the length field.
            return null;
        }

        // These are DSAP, SSAP, control, a 3-byte organization code and a 2-byte protocol ID.
        var headers = frame.Slice(offset + 2, 8);
        // AA AA 03 is the SNAP encapsulation with an unnumbered-information control byte. Any
        // other LLC header is not handled.
        if (headers[0] != 0xAA || headers[1] != 0xAA || headers[2] != 0x03)
        {
            return null;
        }

        // The organization code is built big-endian into 24 bits, so the bytes 00 00 0C give
        // 0x000C.
        var organization = (headers[3] << 16) | (headers[4] << 8) | headers[5];
        var protocol = (headers[6] << 8) | headers[7];
        // The payload runs from after the SNAP header to the end of the frame. The 802.3 length
        // field does not trim it, so any Ethernet padding reaches the parsers and only their own
        // TLV bounds checks end the walk.
        var payload = frame[(offset + 10)..];
        // FDP uses the same protocol ID 0x2000 under a different organization code. CDP
        // additionally requires the CDP multicast destination.
        if (organization == 0x000C && protocol == 0x2000 && frame.Slice(0, 6).SequenceEqual(CdpMulticast))
        {
            return ParseCdp(payload, source, interfaceHint, receivedAt);
        }

        if (organization == 0xE052 && protocol == 0x2000)
        {
            return ParseFdp(payload, source, interfaceHint, receivedAt);
        }

        if (organization == 0xE02B && protocol == 0x00BB)
        {
            return ParseEdp(payload, source, interfaceHint, receivedAt);
        }

        // Both of these protocol IDs are routed to the same parser.
        if (organization == 0x0081 && protocol is 0x01A1 or 0x01A2)
        {
            return ParseSonmp(payload, source, interfaceHint, receivedAt);
        }

        // Unknown organization and protocol pairs give null, the same result as a malformed frame.
        return null;
    }

    #region ParseProtocols
    /// <summary>
    /// The 4-byte header is followed by TLVs made of a 2-byte type and a 2-byte length that counts
    /// the 4-byte TLV header itself. A result is only built when both type 1 (id) and type 3
    /// (device) were seen.
    /// </summary>
    private static LinkNeighbor? ParseFdp(ReadOnlySpan<byte> data, string source, string? hint, DateTimeOffset at)
    {
        if (data.Length < 4)
        {
            return null;
        }

        // Only byte 1 of the header is read. It is used as the hold time, and bytes 0, 2 and 3 are
        // ignored.
        var holdTime = data[1];
        string? id = null;
        string? device = null;
        string? capabilitiesText = null;
        string? platform = null;
        string? software = null;
        int? nativeVlan = null;
        var addresses = new List<string>();
        var offset = 4;
        // Each iteration needs at least the 4-byte TLV header.
        while (offset + 4 <= data.Length)
        {
            var kind = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            // A length below 4 would not move past the header (0 would loop forever). A length
            // past the end is truncation, and fields read so far are kept.
            if (length < 4 || offset + length > data.Length)
            {
                break;
            }

            var value = data.Slice(offset + 4, length - 4);
            offset += length;
            switch (kind)
            {
                case 0x0001: id = Text(value); break;
                // Addresses start at byte 9 of the value in 4-byte IPv4 steps, so 13 bytes are
                // needed for one. For a 17-byte value, p = 9 and p = 13 each add an address, and p
                // = 17 stops.
                case 0x0002: if (value.Length >= 13) for (var p = 9; p + 4 <= value.Length; p += 4) addresses.Add(new IPAddress(value.Slice(p, 4).ToArray()).ToString()); break;
                case 0x0003: device = Text(value); break;
                case 0x0004: capabilitiesText = Text(value); break;
                case 0x0005: software = Text(value); break;
                case 0x0006: platform = Text(value); break;
                // Only the first two bytes are read as the native VLAN.
                case 0x0102: if (value.Length >= 2) nativeVlan = BinaryPrimitives.ReadUInt16BigEndian(value); break;
            }
        }

        // Without both an id and a device (used as the port) the advertisement is discarded even
        // if other TLVs parsed.
        if (id is null || device is null)
        {
            return null;
        }

        // Capabilities come from a case-insensitive substring match on the text TLV. "Switch" and
        // "Bridge" both map to Bridge, and the same value is passed for supported and enabled.
        var capabilities = LinkCapabilities.None;
        if (capabilitiesText?.Contains("Router", StringComparison.OrdinalIgnoreCase) == true)
        {
            capabilities |= LinkCapabilities.Router;
        }

        if (capabilitiesText?.Contains("Switch", StringComparison.OrdinalIgnoreCase) == true ||
            capabilitiesText?.Contains("Bridge", StringComparison.OrdinalIgnoreCase) == true)
        {
            capabilities |= LinkCapabilities.Bridge;
        }

        // id fills both the chassis and system-name positions that LLDP fills separately. Distinct
        // drops repeated addresses.
        return new LinkNeighbor(LinkProtocol.Fdp, source, id, device, null, id, software, capabilities, capabilities,
            [.. addresses.Distinct()], holdTime, nativeVlan, [], null, null, null, null, null, platform, platform, hint, at);
    }

    /// <summary>
    /// The frame is rejected unless the header is at least 16 bytes and its version byte is 1. The
    /// MAC in header bytes 10 to 15 becomes the neighbor ID, and the TLVs that follow begin with a
    /// 0x99 marker, a type byte and a 2-byte length that counts the 4-byte TLV header.
    /// </summary>
    private static LinkNeighbor? ParseEdp(ReadOnlySpan<byte> data, string source, string? hint, DateTimeOffset at)
    {
        if (data.Length < 16 || data[0] != 1)
        {
            return null;
        }

        var macId = Mac(data.Slice(10, 6));
        string? name = null;
        string? port = null;
        string? software = null;
        var vlans = new List<LinkVlan>();
        var agents = new List<string>();
        var offset = 16;
        while (offset + 4 <= data.Length)
        {
            // A missing 0x99 marker ends the walk, keeping fields already read.
            if (data[offset] != 0x99)
            {
                break;
            }

            var kind = data[offset + 1];
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            // Type 0 ends the list. A length below 4 or past the end is treated as truncation.
            if (kind == 0 || length < 4 || offset + length > data.Length)
            {
                break;
            }

            var value = data.Slice(offset + 4, length - 4);
            offset += length;
            switch (kind)
            {
                case 1:
                    name = Text(value);
                    break;
                // A type-2 TLV shorter than 16 bytes matches no case and is skipped. Slot and port
                // are stored zero-based, so raw slot 1 and port 4 give "2:5", while raw slot 0 and
                // port 4 give just "5". Bytes 12 to 15 form a dotted software version.
                case 2 when value.Length >= 16:
                    var major = BinaryPrimitives.ReadUInt16BigEndian(value) + 1;
                    var minor = BinaryPrimitives.ReadUInt16BigEndian(value[2..]) + 1;
                    port = major > 1 ? $"{major}:{minor}" : minor.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    software = $"{value[12]}.{value[13]}.{value[14]}.{value[15]}";
                    break;
                case 5 when value.Length >= 12:
                    // The VLAN ID is in bytes 2 and 3 and the name runs from byte 12. The IPv4
                    // address in bytes 8 to 11 is added only when bit 0x80 of byte 0 is set and
                    // the address is not all zero.
                    vlans.Add(new LinkVlan(BinaryPrimitives.ReadUInt16BigEndian(value[2..]), Text(value[12..])));
                    if ((value[0] & 0x80) != 0 && value.Slice(8, 4).ContainsAnyExcept((byte)0))
                    {
                        agents.Add(new IPAddress(value.Slice(8, 4).ToArray()).ToString());
                    }

                    break;
            }
        }

        // port comes only from a type-2 TLV of at least 16 bytes, so an advertisement without one
        // gives null.
        if (port is null)
        {
            return null;
        }

        // Capabilities are fixed to Bridge and the hold time to 180. A version read from the TLV
        // is prefixed with "ExtremeXOS".
        return new LinkNeighbor(LinkProtocol.Edp, source, macId, port, null, name, software is null ? null : "ExtremeXOS " + software, LinkCapabilities.Bridge, LinkCapabilities.Bridge, [.. agents.Distinct()], 180, null, vlans, null, null, null, null, null, "Extreme Networks", null, hint, at);
    }

    /// <summary>
    /// Each LLDP TLV header is 16 bits: a 7-bit type and a 9-bit length that does not include the
    /// header. A result is only built when both a chassis ID and a port ID were seen.
    /// </summary>
    private static LinkNeighbor? ParseLldp(ReadOnlySpan<byte> data, string source, string? hint, DateTimeOffset at)
    {
        string? chassis = null;
        string? port = null;
        string? system = null;
        string? info = null;
        string? software = null;
        string? platform = null;
        string? disabled = null;
        var ttl = 0;
        int? speed = null;
        int? nativeVlan = null;
        int? phyMau = null;
        var supports = LinkCapabilities.None;
        var enabled = LinkCapabilities.None;
        var addresses = new List<string>();
        var voiceVlans = new List<LinkVlan>();
        bool? autoNegotiation = null;
        LinkPower? power = null;
        int? agentPort = null;
        var offset = 0;
        while (offset + 2 <= data.Length)
        {
            var tlvHeader = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
            // For example, header 0x0206 gives type 1 and length 6.
            var tlvType = tlvHeader >> 9;
            var tlvLength = tlvHeader & 0x1FF;
            offset += 2;
            // Type 0 is the end-of-LLDPDU marker. A length past the end is truncation, and both
            // cases keep the fields already gathered.
            if (tlvType == 0 || offset + tlvLength > data.Length)
            {
                break;
            }

            var value = data.Slice(offset, tlvLength);
            offset += tlvLength;
            switch (tlvType)
            {
                // The first byte is the ID subtype and the rest is the ID, which IdValue formats
                // by kind.
                case 1 when tlvLength >= 2: chassis = IdValue(value[0], value[1..], true); break;
                case 2 when tlvLength >= 2: port = IdValue(value[0], value[1..], false); break;
                // ttl stays 0 when no TTL TLV is present, and Merge then drops the neighbor.
                case 3 when tlvLength >= 2: ttl = BinaryPrimitives.ReadUInt16BigEndian(value); break;
                case 4: disabled = Text(value); break;
                case 5: system = Text(value); break;
                case 6: info = Text(value); break;
                case 7:
                    if (tlvLength >= 4)
                    {
                        // Two bytes of supported capabilities are followed by two bytes of enabled
                        // ones. Only the low 8 bits are kept, and they are cast into
                        // LinkCapabilities directly, with no per-bit mapping like CDP and FDP use.
                        supports = (LinkCapabilities)(BinaryPrimitives.ReadUInt16BigEndian(value) & 0xFF);
                        enabled = (LinkCapabilities)(BinaryPrimitives.ReadUInt16BigEndian(value[2..]) & 0xFF);
                    }

                    break;
                case 8:
                    if (tlvLength >= 2)
                    {
                        // Byte 0 is the length of the address string, which covers the family byte
                        // and the address. For IPv4 it is 5: family 1 and four bytes. The
                        // interface-numbering and OID fields after it are not read.
                        var length = value[0];
                        if (length >= 2 && 1 + length <= tlvLength)
                        {
                            var address = Address(value[1], value.Slice(2, length - 1));
                            if (address is not null)
                            {
                                addresses.Add(address);
                            }
                        }
                    }

                    break;
                case 127 when tlvLength >= 4:
                    // An organizationally specific TLV holds a 3-byte organization code, a subtype
                    // byte and a payload.
                    var organizationally = (value[0] << 16) | (value[1] << 8) | value[2];
                    var subtype = value[3];
                    var payload = value[4..];
                    switch (organizationally)
                    {
                        case 0x00120F when subtype == 1 && payload.Length >= 5:
                            // Bit 0x02 of byte 0 sets autoNegotiation, and the 16-bit value at
                            // bytes 3 and 4 is stored as speed as read.
                            autoNegotiation = (payload[0] & 0x02) != 0;
                            speed = BinaryPrimitives.ReadUInt16BigEndian(payload[3..]);
                            break;
                        case 0x00120F when subtype == 2 && payload.Length >= 3:
                            // A class byte of 1 to 5 becomes 0 to 4, so 3 gives 2, and any other
                            // value gives null. Requested and allocated power are in tenths, so
                            // 255 gives 25.5. The three booleans are bits 0, 1 and 2 of byte 0.
                            var class5 = payload[2] is >= 1 and <= 5 ? payload[2] - 1 : (int?)null;
                            double? requested = null;
                            double? allocated = null;
                            if (payload.Length >= 8)
                            {
                                requested = BinaryPrimitives.ReadUInt16BigEndian(payload[4..]) / 10d;
                                allocated = BinaryPrimitives.ReadUInt16BigEndian(payload[6..]) / 10d;
                            }

                            power = new((payload[0] & 1) != 0, (payload[0] & 2) != 0, (payload[0] & 4) != 0, class5, requested, allocated);
                            break;
                        case 0x00120F when subtype == 4 && payload.Length >= 2:
                            phyMau = BinaryPrimitives.ReadUInt16BigEndian(payload);
                            break;
                        case 0x0080C2 when subtype == 1 && payload.Length >= 2:
                            nativeVlan = BinaryPrimitives.ReadUInt16BigEndian(payload);
                            break;
                        case 0x0080C2 when subtype == 3 && payload.Length >= 3:
                            // Byte 2 is the name length. It is clamped to the bytes actually
                            // present, so an 8-byte payload with a declared length of 10 reads a
                            // 5-byte name.
                            var length = Math.Min(payload[2], payload.Length - 3);
                            voiceVlans.Add(new LinkVlan(BinaryPrimitives.ReadUInt16BigEndian(payload), Text(payload.Slice(3, length))));
                            break;
                        case 0x0012BB when subtype == 2 && payload.Length >= 4 && payload[0] == 0x01 && (payload[1] & 0x80) == 0:
                            // The value is only read when byte 0 is 1 and the top bit of byte 1 is
                            // clear. Its 12 bits are the low 5 bits of byte 1 followed by the top
                            // 7 bits of byte 2, so 0xC8 as byte 1 and 0x64 as byte 2 give (8 << 7)
                            // | 50 = 1074.
                            agentPort = ((payload[1] & 0x1F) << 7) | (payload[2] >> 1);
                            break;
                        // Subtypes 9 and 10 give the software and platform text that is joined
                        // into one release string below.
                        case 0x0012BB when subtype == 9: software = Text(payload); break;
                        case 0x0012BB when subtype == 10: platform = Text(payload); break;
                    }

                    break;
            }
        }

        if (chassis is null || port is null)
        {
            return null;
        }

        // Non-blank software and platform values are joined with a space, so only software "1.2"
        // gives "1.2". When both are missing the value passed is null rather than empty.
        var releaseText = string.Join(" ", new[] { software, platform }.Where(s => !string.IsNullOrWhiteSpace(s))); return new LinkNeighbor(LinkProtocol.Lldp, source, chassis, port, disabled, system, info, supports, enabled, [.. addresses], ttl, nativeVlan, voiceVlans, autoNegotiation, speed, phyMau, power, agentPort, null, releaseText is { Length: > 0 } ? releaseText : null, hint, at);
    }

    /// <summary>
    /// Only versions 1 and 2 are accepted. Byte 1 is the hold time and the checksum in bytes 2 and
    /// 3 is not verified. TLVs have a 2-byte type and a 2-byte length that counts the 4-byte
    /// header.
    /// </summary>
    private static LinkNeighbor? ParseCdp(ReadOnlySpan<byte> data, string source, string? hint, DateTimeOffset at)
    {
        if (data.Length < 4 || data[0] is not 1 and not 2)
        {
            return null;
        }

        var holdTime = data[1];
        string? id = null, system = null, info = null, platform = null;
        int? agentPort = null, nativeVlan = null;
        bool? fullDuplex = null;
        var capabilities = LinkCapabilities.None;
        var addresses = new List<string>();
        var offset = 4;
        while (offset + 4 <= data.Length)
        {
            var type = BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 2)..]);
            if (length < 4 || offset + length > data.Length)
            {
                break;
            }
            var value = data.Slice(offset + 4, length - 4);
            offset += length;
            switch (type)
            {
                case 0x0001:
                    id = Text(value); break;
                case 0x0002:
                case 0x0016:
                    // Types 0x0002 and 0x0016 are both decoded as address lists. They accumulate,
                    // and duplicates are removed when the result is built.
                    addresses.AddRange(CdpAddresses(value)); break;
                case 0x0003:
                    info = Text(value); break;
                case 0x0004:
                    if (value.Length >= 4)
                    {
                        // Bit 0x01 maps to Router, any of 0x02, 0x04 and 0x08 to Bridge, 0x10 to
                        // Station, 0x40 to Repeater and 0x80 to Telephone. Bit 0x20 is not mapped,
                        // so 0x28 gives only Bridge.
                        var c = BinaryPrimitives.ReadUInt32BigEndian(value);
                        if ((c & 0x0001) != 0)
                        {
                            capabilities |= LinkCapabilities.Router;
                        }

                        if ((c & 0x000E) != 0)
                        {
                            capabilities |= LinkCapabilities.Bridge;
                        }

                        if ((c & 0x0010) != 0)
                        {
                            capabilities |= LinkCapabilities.Station;
                        }

                        if ((c & 0x0040) != 0)
                        {
                            capabilities |= LinkCapabilities.Repeater;
                        }

                        if ((c & 0x0080) != 0)
                        {
                            capabilities |= LinkCapabilities.Telephone;
                        }
                    }

                    break;
                case 0x0005:
                    system = Text(value);
                    break;
                case 0x0006:
                    platform = Text(value);
                    break;
                case 0x000A:
                    if (value.Length >= 2)
                    {
                        nativeVlan = BinaryPrimitives.ReadUInt16BigEndian(value);
                    }

                    break;
                case 0x000B:
                    if (value.Length >= 1)
                    {
                        // Any byte other than 1 is taken as half duplex.
                        fullDuplex = value[0] == 1;
                    }

                    break;
                case 0x000E:
                    if (value.Length >= 3)
                    {
                        // Byte 0 is skipped and bytes 1 and 2 are stored in agentPort.
                        agentPort = BinaryPrimitives.ReadUInt16BigEndian(value[1..]);
                    }

                    break;
            }
        }
        // Both the device ID (0x0001) and the port ID text (0x0003) are required.
        if (id is null || info is null)
        {
            return null;
        }
        // FullDuplex is set through the initializer, so it stays null when no duplex TLV was seen.
        return new LinkNeighbor(LinkProtocol.Cdp, source, id, info, null, id, system, capabilities, capabilities, [.. addresses.Distinct()], holdTime, nativeVlan, [], null, null, null, null, agentPort, platform, platform, hint, at) { FullDuplex = fullDuplex };
    }
    #endregion

    #region Address
    /// <summary>
    /// A 4-byte entry count is followed by entries, each holding a type byte, a protocol length
    /// byte, the protocol bytes, a 2-byte address length and the address. At most 16 entries are
    /// read however large the count is, and a value shorter than 4 bytes gives an empty list.
    /// </summary>
    private static IEnumerable<string> CdpAddresses(ReadOnlySpan<byte> value)
    {
        var result = new List<string>();
        if (value.Length < 4)
        {
            return result;
        }

        var count = BinaryPrimitives.ReadUInt32BigEndian(value);
        var offset = 4;
        for (var i = 0; i < count && i < 16 && offset + 2 <= value.Length; i++)
        {
            var protocolLength = value[offset + 1];
            var protocolEnd = offset + 2 + protocolLength;
            if (protocolEnd + 2 > value.Length)
            {
                break;
            }

            var protocol = value.Slice(offset + 2, protocolLength);
            var addressLength = BinaryPrimitives.ReadUInt16BigEndian(value[protocolEnd..]);
            if (protocolEnd + 2 + addressLength > value.Length)
            {
                break;
            }

            var address = value.Slice(protocolEnd + 2, addressLength);
            // IPv4 needs protocol length 1, protocol byte 0xCC and a 4-byte address. Any 16-byte
            // address is taken as IPv6 without checking the protocol bytes, and other entries are
            // skipped but still stepped over.
            if (protocolLength == 1 && protocol[0] == 0xCC && addressLength == 4)
            {
                result.Add(new IPAddress(address.ToArray()).ToString());
            }
            else if (addressLength == 16)
            {
                result.Add(new IPAddress(address.ToArray()).ToString());
            }

            // The next entry starts right after this address. Truncation breaks the loop earlier,
            // keeping the addresses already collected.
            offset = protocolEnd + 2 + addressLength;
        }

        return result;
    }

    /// <summary>
    /// A MAC subtype needs exactly 6 bytes. A network-address subtype goes through Address, and any
    /// other subtype, or a value those paths reject, falls back to text and then to hex.
    /// </summary>
    private static string IdValue(byte subtype, ReadOnlySpan<byte> value, bool chassisKind)
    {
        // Chassis subtypes 4 = MAC, 5 = network address; port subtypes 3 = MAC, 4 = network address.
        if ((chassisKind && subtype == 4 || !chassisKind && subtype == 3) &&
            value.Length == 6)
        {
            return Mac(value);
        }

        if ((chassisKind && subtype == 5 || !chassisKind && subtype == 4) && value.Length >= 2)
        {
            var address = Address(value[0], value[1..]);
            if (address is not null)
            {
                return address;
            }
        }

        // Text gives null for an empty or all-control value, so the raw bytes are shown as hex
        // instead. For example 00 1F gives "001F", and an empty value gives "".
        var text = Text(value) ?? "";
        return text.Length > 0 ? text : Convert.ToHexString(value);
    }

    /// <summary>
    /// family is the address-family number: 1 is IPv4, 2 is IPv6 and 6 is an 802 MAC. A length that
    /// does not match the family exactly gives null.
    /// </summary>
    private static string? Address(byte family, ReadOnlySpan<byte> value)
    {
        return family switch
        {
            1 when value.Length == 4 => new IPAddress(value.ToArray()).ToString(),
            2 when value.Length == 16 => new IPAddress(value.ToArray()).ToString(),
            6 when value.Length == 6 => Mac(value),
            _ => null,
        };
    }
    #endregion
    #region Helpers
    /// <summary>
    /// Formats a six byte span as an uppercase MAC.
    /// </summary>
    public static string Mac(ReadOnlySpan<byte> value) => string.Join(":", value.ToArray().Select(b => b.ToString("X2")));

    /// <summary>
    /// The bytes are decoded as UTF-8, control characters become spaces and the result is trimmed.
    /// An empty result gives null, and text longer than 255 characters is cut to 255.
    /// </summary>
    private static string? Text(ReadOnlySpan<byte> value)
    {
        var text = new string(Encoding.UTF8.GetString(value)
            .Select(c => char.IsControl(c) ? ' ' : c)
            .ToArray()).Trim();
        if (text.Length == 0)
        {
            return null;
        }

        return text.Length <= 255 ? text : text[..255];
    }

    /// <summary>
    /// RFC 3636 <c>ifMauType</c> to nominal speed.
    /// </summary>
    public static long? MauSpeed(int mau) => mau switch
    {
        >= 10 and <= 13 => 10,
        >= 14 and <= 20 or >= 44 and <= 46 => 100,
        >= 21 and <= 30 or >= 47 and <= 53 or 56 => 1000,
        >= 31 and <= 41 or 54 or 55 or 57 or 58 => 10000,
        _ => null,
    };

    /// <summary>
    /// Duplex of the RFC 3636 <c>ifMauType</c> <paramref name="mau"/>, or null when unknown.
    /// </summary>
    public static bool? MauFullDuplex(int mau) => mau switch
    {
        11 or 13 or 16 or 18 or 20 or 22 or 24 or 26 or 28 or 30 or >= 31 and <= 41 or >= 44 and <= 58 => true,
        10 or 12 or 14 or 15 or 17 or 19 or 21 or 23 or 25 or 27 or 29 => false,
        _ => null,
    };
    #endregion

    /// <summary>
    /// Collapses any neighbors within the same ID and interface hint
    /// </summary>
    public static IReadOnlyList<LinkNeighbor> Merge(IEnumerable<LinkNeighbor> frames) =>
        frames.GroupBy(n => n.Id + "|" + n.InterfaceHint, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(static n => n.ReceivedAt).First())
            .Where(n => n.TimeToLive > 0)
            .OrderBy(static n => n.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}
