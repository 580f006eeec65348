/*
 * Decodes boot-manager variables from their raw little-endian bytes: a single UINT16, the
 * BootOrder list and an EFI_LOAD_OPTION, whose device-path bytes UefiDevicePathDecoder renders as
 * text. The variable decoders throw InvalidDataException on a bad length. The path decoder instead
 * marks a broken node with "<malformed>" and stops.
 */
using System.Buffers.Binary;
using System.Text;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>An EFI_LOAD_OPTION (Boot####).</summary>
public sealed record UefiBootOption(ushort Number, uint Attributes, string Description, byte[] DevicePath, byte[] OptionalData)
{
    public bool Active => (Attributes & 1) != 0;
}

public static class UefiBootVariableDecoder
{
    public static ushort DecodeUInt16(byte[] data, string name) => data.Length == 2
        ? BinaryPrimitives.ReadUInt16LittleEndian(data)
        : throw new InvalidDataException($"{name} holds {data.Length} bytes; a UINT16 has 2.");

    /// <summary>
    /// Each entry takes two bytes, so 01 00 03 00 decodes to [1, 3].
    /// </summary>
    public static IReadOnlyList<ushort> DecodeBootOrder(byte[] data) => data.Length % 2 == 0
        ? Enumerable.Range(0, data.Length / 2).Select(i => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i * 2))).ToArray()
        : throw new InvalidDataException($"BootOrder holds {data.Length} bytes; not a list of UINT16.");

    public static UefiBootOption DecodeBootOption(ushort number, byte[] data)
    {
        // The header is six bytes: a UINT32 attributes field followed by a UINT16 device-path
        // length.
        if (data.Length < 6) throw new InvalidDataException($"Boot{number:X4} is shorter than an EFI_LOAD_OPTION header.");
        var attributes = BinaryPrimitives.ReadUInt32LittleEndian(data);
        int pathLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        // The description is UCS-2 starting at offset 6, and the scan steps two bytes at a time
        // until it finds a 0x0000 pair. For "A" (41 00 00 00), end stops at 8 and the description
        // spans bytes 6 to 8.
        var end = 6;
        while (end + 1 < data.Length && (data[end] | data[end + 1]) != 0) end += 2;
        if (end + 1 >= data.Length) throw new InvalidDataException($"Boot{number:X4} has no terminated description.");
        var description = Encoding.Unicode.GetString(data, 6, end - 6);
        var path = end + 2;
        // Whatever follows the device path, possibly nothing, becomes OptionalData.
        if (pathLength > data.Length - path) throw new InvalidDataException($"Boot{number:X4} device path runs past the variable.");
        return new UefiBootOption(number, attributes, description, data.AsSpan(path, pathLength).ToArray(), data.AsSpan(path + pathLength).ToArray());
    }
}

/// <summary>EFI device path to its text form (UEFI spec "Device Path Text Representation"); nodes without a named form print as Path(type,subtype,hex).</summary>
public static class UefiDevicePathDecoder
{
    public static string Decode(byte[] path)
    {
        var nodes = new List<string>();
        for (var offset = 0; offset + 4 <= path.Length;)
        {
            byte type = path[offset], subtype = path[offset + 1];
            int length = BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(offset + 2));
            // A length below 4 would never advance the walk, and one past the end would overrun,
            // so both stop it.
            if (length < 4 || length > path.Length - offset) { nodes.Add("<malformed>"); break; }
            var body = path.AsSpan(offset + 4, length - 4).ToArray();
            offset += length;
            if (type == 0x7F && subtype == 0xFF) break;
            // Other type-0x7F nodes end one instance; the "," is joined in below.
            if (type == 0x7F) { nodes.Add(","); continue; }
            uint U32(int at) => BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(at));
            ushort U16(int at) => BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at));
            // Only the forms listed here, with bodies long enough, get a named text. Pci prints
            // body[1] before body[0], so body 02 1F gives Pci(0x1F,0x2). Anything else prints as
            // Path with the raw body in hex.
            nodes.Add((type, subtype) switch
            {
                (1, 1) when body.Length >= 2 => $"Pci(0x{body[1]:X},0x{body[0]:X})",
                (2, 1) when body.Length >= 8 && U32(0) == 0x0A0341D0 => $"PciRoot(0x{U32(4):X})",
                (2, 1) when body.Length >= 8 && U32(0) == 0x0A0841D0 => $"PcieRoot(0x{U32(4):X})",
                (3, 18) when body.Length >= 6 => $"Sata(0x{U16(0):X},0x{U16(2):X},0x{U16(4):X})",
                (3, 23) when body.Length >= 4 => $"NVMe(0x{U32(0):X})",
                (3, 11) when body.Length >= 6 => $"MAC({Convert.ToHexString(body, 0, 6)})",
                (4, 1) when body.Length >= 38 => $"HD({U32(0)},{(body[37] == 2 ? "GPT" : "MBR")},{(body[37] == 2 ? new Guid(body.AsSpan(20, 16).ToArray()).ToString().ToUpperInvariant() : $"0x{U32(20):X8}")},0x{BitConverter.ToUInt64(body, 4):X},0x{BitConverter.ToUInt64(body, 12):X})",
                (4, 4) => Encoding.Unicode.GetString(body).TrimEnd('\0'),
                (4, 6) or (4, 7) when body.Length >= 16 => $"{(subtype == 6 ? "FvFile" : "Fv")}({new Guid(body.AsSpan(0, 16).ToArray()).ToString().ToUpperInvariant()})",
                _ => $"Path({type},{subtype},{Convert.ToHexString(body)})",
            });
        }
        // Joining gives "A/,/B" where an instance ends, and the replace turns that into "A,B".
        return string.Join("/", nodes).Replace("/,/", ",");
    }
}
