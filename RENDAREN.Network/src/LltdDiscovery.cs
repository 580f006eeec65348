using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace RENDAREN.Network;

/// <summary>A completed LLTD discovery hello. AdapterId connects the result to its
/// capture adapter; the remaining fields are only what the responder supplied.</summary>
public sealed record LltdDevice(
    string AdapterId, string Mac, string HostId, string? Name,
    IReadOnlyList<string> Addresses, uint? PhysicalMedium, string? EthernetMac = null);

/// <summary>
/// Microsoft's Link Layer Topology Discovery (MS-LLTD): a multicast query that an
/// endpoint answers with a Hello carrying its machine name and IP addresses. This
/// class builds and parses the frames.
/// </summary>
public static class LltdDiscovery
{
    public const ushort EtherType = 0x88D9;

    /// <summary>Builds a Reset frame: a Discover frame with its function byte set
    /// to Reset.</summary>
    public static byte[] Reset(ReadOnlySpan<byte> source)
    {
        var frame = Discover(source, 0);
        frame[17] = 0x08; // Reset
        return frame;
    }

    public static byte[] Discover(ReadOnlySpan<byte> source, ushort transaction,
        IReadOnlyList<byte[]>? acknowledged = null)
    {
        if (!Unicast(source)) throw new ArgumentException("A unicast Ethernet address is required.", nameof(source));
        acknowledged ??= Array.Empty<byte[]>();
        if (acknowledged.Count > 64 || acknowledged.Any(a => !Unicast(a)))
            throw new ArgumentException("Invalid LLTD station list.", nameof(acknowledged));
        var frame = new byte[Math.Max(60, 36 + acknowledged.Count * 6)]; // pad short discovery frames
        frame.AsSpan(0, 6).Fill(0xFF);
        source.CopyTo(frame.AsSpan(6));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(12), EtherType);
        frame[14] = 1;
        frame[15] = 1;
        frame.AsSpan(18, 6).Fill(0xFF);
        source.CopyTo(frame.AsSpan(24));
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(30), transaction);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(34), checked((ushort)acknowledged.Count));
        for (var i = 0; i < acknowledged.Count; i++) acknowledged[i].CopyTo(frame, 36 + i * 6);
        return frame;
    }

    /// <summary>
    /// Parses a station Hello, accepting up to two VLAN tags. Returns null when the
    /// Ethernet source is not a unicast address and for malformed frames.
    /// </summary>
    public static LltdDevice? Hello(ReadOnlySpan<byte> frame, string adapterId)
    {
        if (frame.Length < 14 || !Unicast(frame.Slice(6, 6))) return null;
        var offset = 12;
        var etherType = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(offset));
        for (var tag = 0; tag < 2 && etherType is 0x8100 or 0x88A8; tag++)
        {
            offset += 4;
            if (frame.Length < offset + 2) return null;
            etherType = BinaryPrimitives.ReadUInt16BigEndian(frame.Slice(offset));
        }
        if (etherType != EtherType) return null;
        var lltd = frame.Slice(offset + 2);
        if (lltd.Length < 33 || lltd[0] != 1 || lltd[1] != 1 || lltd[3] != 1 ||
            !Unicast(lltd.Slice(10, 6)) || BinaryPrimitives.ReadUInt16BigEndian(lltd.Slice(16)) != 0)
        {
            return null;
        }
        var mac = LinkLayerDiscovery.Mac(lltd.Slice(10, 6));
        string? host = null; string? name = null; uint? medium = null;
        var addresses = new List<string>(); var seen = new HashSet<byte>();
        for (var position = 32; position < lltd.Length;)
        {
            var type = lltd[position++];
            if (type == 0)
                return host == null ? null
                    : new LltdDevice(adapterId, mac, host, name, addresses, medium, LinkLayerDiscovery.Mac(frame.Slice(6, 6)));
            if (!seen.Add(type) || position >= lltd.Length) return null;
            var length = lltd[position++];
            if (length > lltd.Length - position) return null;
            var value = lltd.Slice(position, length);
            switch (type)
            {
                case 0x01 when Unicast(value): host = LinkLayerDiscovery.Mac(value); break;
                case 0x03 when length == 4: medium = BinaryPrimitives.ReadUInt32BigEndian(value); break;
                case 0x07 when length == 4: addresses.Add(new IPAddress(value.ToArray()).ToString()); break;
                case 0x08 when length == 16: addresses.Add(new IPAddress(value.ToArray()).ToString()); break;
                case 0x0F when length is >= 2 and <= 32 && length % 2 == 0:
                    name = new string(Encoding.Unicode.GetString(value)
                        .Where(c => !char.IsControl(c) && !char.IsSurrogate(c)).ToArray()).Trim();
                    break;
                case 0x01 or 0x03 or 0x07 or 0x08 or 0x0F: return null;
            }
            position += length;
        }
        return null;
    }

    static bool Unicast(ReadOnlySpan<byte> mac) => mac.Length == 6 && (mac[0] & 1) == 0 && mac.IndexOfAnyExcept((byte)0) >= 0;
}
