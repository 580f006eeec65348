/*
 * Decodes a UEFI HII string package into its language tag and a map from string id to text. Parse
 * reads the header fields, then walks the SIBT blocks from the string-info offset. It hands each
 * string to ReadScsu or ReadUcs2, and both consume bytes through one shared ref position. A
 * running id that starts at 1 is the only other state: each string, duplicate or skip block
 * advances it, so skipped ids get no entry.
 */
using System.Buffers.Binary;
using System.Text;

namespace RENDAREN.Firmware.Core.Hii.Strings;

public sealed record HiiStringPackage(string Language, IReadOnlyDictionary<ushort, string> Strings);

/// <summary>EFI_HII_STRING_PACKAGE_HDR plus its SIBT blocks (UEFI spec); the input is the package without its 4-byte header.</summary>
public static class HiiStringPackageParser
{
    public static HiiStringPackage Parse(byte[] data)
    {
        // 42 bytes reach the language field: HdrSize and StringInfoOffset (4 each), the 32-byte
        // language window and the 2-byte language-name id.
        if (data.Length < 42) throw new InvalidDataException("String package header is truncated.");
        // Both offsets count from the start of the package, so the 4 header bytes the caller
        // stripped are subtracted. A header value below 4 makes position negative, the loop never
        // runs, and the missing-SIBT_END exception follows.
        int headerSize = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0)) - 4;
        int position = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)) - 4;
        var languageEnd = Array.IndexOf(data, (byte)0, 42);
        // The language is the ASCII text from byte 42 up to its NUL. Without a NUL it runs to the
        // header size, or is empty when that is not past 42.
        var language = Encoding.ASCII.GetString(data, 42, (languageEnd < 0 ? Math.Max(headerSize, 42) : languageEnd) - 42);
        var strings = new Dictionary<ushort, string>();
        int id = 1;
        while (position >= 0 && position < data.Length)
        {
            byte type = data[position++];
            switch (type)
            {
                case 0x00: return new HiiStringPackage(language, strings);
                case 0x10 or 0x11: // SCSU, SCSU_FONT
                    // The _FONT variants carry a one-byte font identifier before the text, skipped
                    // here.
                    if (type == 0x11) position++;
                    strings[(ushort)id++] = ReadScsu(data, ref position);
                    break;
                case 0x12 or 0x13: // STRINGS_SCSU(_FONT)
                {
                    if (type == 0x13) position++;
                    int count = ReadUInt16(data, ref position);
                    for (var i = 0; i < count; i++) strings[(ushort)id++] = ReadScsu(data, ref position);
                    break;
                }
                case 0x14 or 0x15: // UCS2, UCS2_FONT
                    if (type == 0x15) position++;
                    strings[(ushort)id++] = ReadUcs2(data, ref position);
                    break;
                case 0x16 or 0x17: // STRINGS_UCS2(_FONT)
                {
                    if (type == 0x17) position++;
                    int count = ReadUInt16(data, ref position);
                    for (var i = 0; i < count; i++) strings[(ushort)id++] = ReadUcs2(data, ref position);
                    break;
                }
                case 0x20: // DUPLICATE
                {
                    var source = (ushort)ReadUInt16(data, ref position);
                    // A duplicate of an id that has no text yet stores an empty string rather than
                    // failing.
                    strings[(ushort)id++] = strings.TryGetValue(source, out var text) ? text : "";
                    break;
                }
                // Skip blocks only advance the id, so the skipped ids never appear in the map.
                case 0x21: id += ReadUInt16(data, ref position); break; // SKIP2
                case 0x22: id += data[position++]; break; // SKIP1
                // An extended block holds a second type byte, then a length covering the whole
                // block including the type byte already consumed, hence the -1. For an EXT1 at
                // offset 100 with length 5, position is 101 here and becomes 105, the next block.
                case 0x30: position += data[position + 1] - 1; break; // EXT1: type2, uint8 length
                case 0x31: position += BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position + 1)) - 1; break;
                case 0x32: position += (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 1)) - 1; break;
                // Adding the stripped 4-byte header back makes the reported offset match the full
                // package.
                default: throw new InvalidDataException($"Unknown string block type 0x{type:X2} at 0x{position - 1 + 4:X}.");
            }
        }
        throw new InvalidDataException("String package has no SIBT_END block.");
    }

    private static int ReadUInt16(byte[] data, ref int position)
    {
        var value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(position));
        position += 2;
        return value;
    }

    private static string ReadScsu(byte[] data, ref int position)
    {
        var end = Array.IndexOf(data, (byte)0, position);
        if (end < 0) throw new InvalidDataException("Unterminated SCSU string.");
        // Code page 28591 (ISO-8859-1) maps each byte to the code point of the same value; the
        // text ends at the first zero byte.
        var text = Encoding.GetEncoding(28591).GetString(data, position, end - position);
        position = end + 1;
        return text;
    }

    private static string ReadUcs2(byte[] data, ref int position)
    {
        var end = position;
        while (end + 1 < data.Length && (data[end] | data[end + 1]) != 0) end += 2;
        if (end + 1 >= data.Length) throw new InvalidDataException("Unterminated UCS-2 string.");
        var text = Encoding.Unicode.GetString(data, position, end - position);
        position = end + 2;
        return text;
    }
}
