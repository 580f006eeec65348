using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace RENDAREN.Firmware.Core.Hii.Setup;

/// <summary>Captured bytes of a varstore starting at <see cref="Offset"/> (one ConfigResp OFFSET/WIDTH/VALUE block or a whole variable).</summary>
public sealed record HiiConfigSnapshotBlock(Guid Guid, string? Name, string? Path, int Offset, byte[] Value)
{
    public uint? Attributes { get; init; }
}

/// <summary>Parses UEFI ConfigResp strings (GUID=…&amp;NAME=…&amp;PATH=…&amp;OFFSET=…&amp;WIDTH=…&amp;VALUE=…), one or more per line.
/// ALTCFG (default) sections are skipped: only current values are taken.</summary>
public static class HiiConfigSnapshotParser
{
    public static IEnumerable<HiiConfigSnapshotBlock> Parse(string text)
    {
        Guid? guid = null;
        string? name = null, path = null;
        var alternate = false;
        int? offset = null, width = null;
        foreach (var pair in text.Split(['&', '\r', '\n', '\0'], StringSplitOptions.RemoveEmptyEntries))
        {
            var split = pair.IndexOf('=');
            if (split < 0) continue;
            var key = pair[..split].Trim().ToUpperInvariant();
            var value = pair[(split + 1)..].Trim();
            switch (key)
            {
                case "GUID":
                    guid = value.Length == 32 ? new Guid(Convert.FromHexString(value)) : null;
                    (name, path, alternate, offset, width) = (null, null, false, null, null);
                    break;
                case "NAME":
                    name = Encoding.Unicode.GetString(Enumerable.Range(0, value.Length / 4)
                        .SelectMany(i => BitConverter.GetBytes(ushort.Parse(value.Substring(i * 4, 4), NumberStyles.HexNumber))).ToArray());
                    break;
                case "PATH": path = value; break;
                case "ALTCFG": alternate = true; break;
                case "OFFSET": offset = int.Parse(value, NumberStyles.HexNumber); break;
                case "WIDTH": width = int.Parse(value, NumberStyles.HexNumber); break;
                case "VALUE" when guid is { } g && !alternate && offset is { } o && width is { } w:
                {
                    // ConfigResp writes the block's bytes last to first.
                    var bytes = Convert.FromHexString(value.Length % 2 == 0 ? value : "0" + value);
                    Array.Reverse(bytes);
                    Array.Resize(ref bytes, w);
                    yield return new HiiConfigSnapshotBlock(g, name, path, o, bytes);
                    (offset, width) = (null, null);
                    break;
                }
            }
        }
    }
}

/// <summary>
/// hii-efivars.bin, the varstore variables the collector read before boot: "RDNEFIV1" (8 bytes), uint32 record count, then per record
/// GUID (16), uint32 attributes, uint32 name length in bytes (UCS-2, no terminator), uint32 data length, the name, the data. Little-endian.
/// </summary>
public static class HiiEfiVarSnapshotReader
{
    public static IReadOnlyList<HiiConfigSnapshotBlock> Read(byte[] data)
    {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 8) != "RDNEFIV1")
            throw new InvalidDataException("Not an EFI variable snapshot: signature missing.");
        var count = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        var blocks = new List<HiiConfigSnapshotBlock>();
        var position = 12;
        for (var i = 0; i < count; i++)
        {
            if (data.Length - position < 28) throw new InvalidDataException($"EFI variable record {i} is truncated.");
            var guid = new Guid(data.AsSpan(position, 16).ToArray());
            var attributes = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 16));
            var nameLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 20));
            var dataLength = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 24));
            position += 28;
            if (nameLength > data.Length - position || dataLength > data.Length - position - nameLength)
                throw new InvalidDataException($"EFI variable record {i} is truncated.");
            var name = Encoding.Unicode.GetString(data, position, (int)nameLength);
            position += (int)nameLength;
            blocks.Add(new HiiConfigSnapshotBlock(guid, name, null, 0, data.AsSpan(position, (int)dataLength).ToArray()) { Attributes = attributes });
            position += (int)dataLength;
        }
        return blocks;
    }
}
