/*
 * Builds firmware containers for the image tests. These are sections padded to 4-byte boundaries,
 * a GUID-defined LZMA section, files with a header checksum, and a volume with a checksummed
 * header padded with 0xFF to a multiple of 0x1000. Image nests the HII package list in them, and
 * Pe places any bytes after a minimal PE32+ image.
 */
using SharpCompress.Compressors.LZMA;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Core.Tests;

/// <summary>Builds firmware images: a UEFI FFSv2 volume (erase polarity 1, valid checksums) and a PE32+ file with an overlay.</summary>
internal static class ImageInput
{
    public static readonly Guid ListGuid = new("99999999-8888-7777-6666-555555555555");
    public static readonly Guid PlainFile = new("A0000000-0000-0000-0000-000000000001");
    public static readonly Guid LzmaFile = new("A0000000-0000-0000-0000-000000000002");

    /// <summary>
    /// The 20 in the length covers the 16-byte GUID and this 4-byte field.
    /// </summary>
    public static byte[] PackageList(byte[] stream) => [.. Bytes(ListGuid, (uint)(stream.Length + 20)), .. stream];

    public static byte[] Section(byte type, byte[] body) => [.. BitConverter.GetBytes(body.Length + 4).Take(3), type, .. body];

    /// <summary>
    /// Zero padding puts each section on a 4-byte boundary of the result; for example, a 7-byte
    /// section is followed by one byte.
    /// </summary>
    public static byte[] Sections(params byte[][] sections) =>
        sections.Aggregate(Array.Empty<byte>(), (all, s) => [.. all, .. new byte[(4 - all.Length % 4) % 4], .. s]);

    public static byte[] LzmaSection(byte[] sections)
    {
        var compressed = new MemoryStream();
        var properties = Array.Empty<byte>();
        // Properties are read inside the using block, but the compressed bytes are read only after
        // disposal has flushed the encoder.
        using (var lzma = new LzmaStream(LzmaEncoderProperties.Default, false, compressed))
        {
            lzma.Write(sections, 0, sections.Length);
            properties = lzma.Properties;
        }
        return Section(0x02, [.. Bytes(new Guid("EE4E5898-3914-4259-9D6E-DC7BD79403CF"), 24, 1), .. properties,
            .. BitConverter.GetBytes((long)sections.Length), .. compressed.ToArray()]);
    }

    public static byte[] File(Guid name, byte type, byte[] sections)
    {
        byte[] header = [.. name.ToByteArray(), 0, 0, type, 0, .. BitConverter.GetBytes(sections.Length + 24).Take(3), 0];
        // The negated byte sum makes the header sum to 0 mod 256 while bytes 17 and 23 are still
        // zero; those two are set afterwards and so stay out of the sum.
        header[16] = (byte)-header.Aggregate(0, (sum, b) => sum + b);
        (header[17], header[23]) = (0xAA, 0xF8);
        return [.. header, .. sections];
    }

    public static byte[] Volume(params byte[][] files)
    {
        var body = files.Aggregate(Array.Empty<byte>(), (all, f) => [.. all, .. Enumerable.Repeat((byte)0xFF, (8 - all.Length % 8) % 8), .. f]);
        // Rounds the header plus files up to a multiple of 0x1000: 0x48 + 0x1234 = 0x127C becomes
        // 0x2000.
        var length = (0x48 + body.Length + 0xFFF) & ~0xFFF;
        byte[] header = [.. new byte[16], .. new Guid("8C8CE578-8A3D-4F1C-9935-896185C32DD3").ToByteArray(), .. BitConverter.GetBytes((long)length),
            .. "_FVH"u8.ToArray(), .. BitConverter.GetBytes(0x0004FEFFu), .. Bytes(0x48, 0, 0), 0, 2, .. Bytes((uint)(length / 0x1000), 0x1000u, 0u, 0u)];
        // Sums the 36 16-bit words of the 0x48-byte header while the checksum word at 50 is still
        // zero, then stores the negation so all words sum to 0 mod 65536.
        var sum = Enumerable.Range(0, 0x24).Sum(i => BitConverter.ToUInt16(header, i * 2));
        BitConverter.GetBytes((ushort)-sum).CopyTo(header, 50);
        return [.. header, .. body, .. Enumerable.Repeat((byte)0xFF, length - 0x48 - body.Length)];
    }

    /// <summary>The test image: a raw-section file and an LZMA-compressed file, each carrying the HII package list.</summary>
    public static byte[] Image()
    {
        var hii = Section(0x19, PackageList(PackageStream()));
        return Volume(File(PlainFile, 0x02, hii), File(LzmaFile, 0x07, LzmaSection(Sections(Section(0x15, Bytes(new byte[] { (byte)'S', 0, 0, 0 })), hii))));
    }

    /// <summary>PE32+ with one 0x200-byte section at 0x200 and the given overlay from 0x400.</summary>
    public static byte[] Pe(byte[] overlay)
    {
        var pe = new byte[0x400];
        "MZ"u8.ToArray().CopyTo(pe, 0);
        pe[0x3C] = 0x40;
        Bytes("PE", (byte)0, 0x8664, 1, 0u, 0u, 0u, 0xF0, 0x22, 0x20B).CopyTo(pe, 0x40);
        Bytes(".text", (byte)0, (byte)0, 0x200u, 0x1000u, 0x200u, 0x200u).CopyTo(pe, 0x40 + 24 + 0xF0);
        return [.. pe, .. overlay];
    }
}
