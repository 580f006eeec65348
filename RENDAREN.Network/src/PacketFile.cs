/*
 * Turns a whole capture file held in memory into a list of Ethernet frames, each tagged with its
 * interface index and, for pcapng, the interface name. Read checks the leading magic and either
 * hands classic pcap to ReadPcap or walks the pcapng blocks itself. While walking, it keeps a
 * per-section list of interfaces that later packet blocks index into. The U32 and U16 helpers read
 * in the byte order chosen for each section or file. Frames on non-Ethernet links are skipped, and
 * malformed or truncated data ends parsing without raising.
 */
namespace RENDAREN.Network;

/// <summary>
/// Pure-managed reader for the capture formats Npcap and friends write: pcapng (magic
/// 0x0A0D0D0A, per-interface Interface Description Block options carry names and the IDB
/// index links blocks back to them) and classic pcap (0xA1B2C3D4 family, a single implicit
/// interface). Byte order follows the block magic; no DLL call, runs anywhere.
/// </summary>
public static class PacketFile
{
    /// <summary>Every packet block in <paramref name="file"/>, in file order.</summary>
    public static IReadOnlyList<CapturedFrame> Read(byte[] file)
    {
        var frames = new List<CapturedFrame>();
        if (file.Length < 24)
            return frames;                                  // too small for any block header
        // The magic is read little-endian, so a byte-swapped pcap magic means a big-endian file.
        // The pcapng section header type reads the same in either order.
        uint magic = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(file);
        if (magic is 0xA1B23C4D or 0xA1B2C3D4)
            return ReadPcap(file, false);
        if (magic is 0x4D3CB2A1 or 0xD4C3B2A1)
            return ReadPcap(file, true);
        if (magic != 0x0A0D0D0A)
            return frames;
        bool big = false;
        var ifaces = new List<(ushort LinkType, uint SnapLen, string? Name)>();
        uint len = 0;
        // Each block is a type, a total length, the body, then the total length again, so the body
        // spans the total minus 12 bytes, starting at pos + 8.
        for (int pos = 0; pos + 12 <= file.Length; pos += (int)len)
        {
            uint type = U32(file, pos, big);
            if (type == 0x0A0D0D0A)                          // Section Header: byte order switch
            {
                // The byte-order magic follows the type and length and reads as 0x4D3C2B1A only
                // when the section was written big-endian. Interface indices restart in each
                // section, hence the clear.
                big = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(pos + 8)) == 0x4D3C2B1A;
                ifaces.Clear();
            }
            len = U32(file, pos + 4, big);
            if (len < 12 || len % 4 != 0 || pos + len > file.Length)
                break;                                       // truncated tail (live capture)
            var body = file.AsSpan(pos + 8, (int)len - 12);
            switch (type)
            {
                case 0x00000001:                              // Interface Description
                    if (body.Length < 8) break;
                    // Interface Description body: link type at offset 0, snap length at 4, options
                    // from 8.
                    ifaces.Add((U16(body, 0, big), U32(body, 4, big),
                        InterfaceName(body[8..], big)));
                    break;
                case 0x00000006:                              // Enhanced Packet
                    if (body.Length < 20) break;
                    // Enhanced Packet body: interface index at 0, timestamp at 4 and 8, captured
                    // length at 12, data from 20. The int cast makes lengths above int.MaxValue
                    // negative, which the check below rejects.
                    int idx = (int)U32(body, 0, big);
                    int captured = (int)U32(body, 12, big);
                    if (captured < 0 || 20 + captured > body.Length || idx < 0
                        || idx >= ifaces.Count || ifaces[idx].LinkType != 1)
                        break;                                // only Ethernet interfaces carry our frames
                    frames.Add(new CapturedFrame(idx, ifaces[idx].Name,
                        body.Slice(20, captured).ToArray()));
                    break;
                case 0x00000003:                              // Simple Packet (no timestamp/index)
                    if (body.Length < 4 || ifaces.Count == 0 || ifaces[0].LinkType != 1) break;
                    // This field is the original packet length, so it is clamped first to the
                    // bytes present and then to the snap length. Example: with a 64-byte data
                    // area, an original length of 100 and a snap length of 60, 60 bytes are kept.
                    int n = (int)U32(body, 0, big);
                    if (n > body.Length - 4)
                        n = body.Length - 4;
                    if (ifaces[0].SnapLen > 0) n = (int)Math.Min((long)n, ifaces[0].SnapLen);
                    if (n > 0)
                        frames.Add(new CapturedFrame(0, ifaces[0].Name, body.Slice(4, n).ToArray()));
                    break;
            }
        }
        return frames;
    }

    // Interface Description options: if_name (2), if_description (3).
    private static string? InterfaceName(ReadOnlySpan<byte> options, bool big)
    {
        string? name = null, desc = null;
        int o = 0;
        while (o + 4 <= options.Length)
        {
            int code = U16(options, o, big), size = U16(options, o + 2, big);
            // Code 0 ends the option list; an option whose value would run past the buffer also
            // stops the scan.
            if (code == 0 || o + 4 + size > options.Length) break;
            string text = System.Text.Encoding.UTF8.GetString(options.Slice(o + 4, size)).TrimEnd('\0');
            if (code == 2) name = text; else if (code == 3) desc = text;
            // Values are padded to 4 bytes, so a 5-byte value advances o by 4 + 8 = 12.
            o += 4 + (size + 3) / 4 * 4;
        }
        return (name, desc) switch
        {
            (null, null) => null,
            (null, _) => desc,
            (_, null) => name,
            _ => name + " / " + desc,
        };
    }

    private static IReadOnlyList<CapturedFrame> ReadPcap(byte[] file, bool big)
    {
        var frames = new List<CapturedFrame>();
        // The global header is 24 bytes with the link type at offset 20. Each record has a 16-byte
        // header whose captured length sits at offset 8.
        if (U32(file, 20, big) != 1)                   // LINKTYPE_ETHERNET only
            return frames;
        int pos = 24;
        while (pos + 16 <= file.Length)
        {
            int captured = (int)U32(file, pos + 8, big);
            if (captured < 0 || pos + 16 + captured > file.Length)
                break;
            frames.Add(new CapturedFrame(0, null, file.AsSpan(pos + 16, captured).ToArray()));
            pos += 16 + captured;
        }
        return frames;
    }

    private static uint U32(ReadOnlySpan<byte> data, int offset, bool big) => big
        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[offset..])
        : System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    private static ushort U16(ReadOnlySpan<byte> data, int offset, bool big) => big
        ? System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(data[offset..])
        : System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
}
