/*
 * Splits an HII package list body into packages. Each 4-byte little-endian header holds a 24-bit
 * length, which counts the header itself, and an 8-bit type in its top byte. The parser steps from
 * header to header until it reaches the END package or the data runs out. Each package keeps its
 * offset and its own copy of the body after the header.
 */
using System.Buffers.Binary;

namespace RENDAREN.Firmware.Core.Hii;

public enum HiiPackageType : byte
{
    Guid = 0x01, Forms = 0x02, Strings = 0x04, String = Strings, Fonts = 0x05, Images = 0x06, SimpleFonts = 0x07,
    DevicePath = 0x08, KeyboardLayout = 0x09, Animations = 0x0A, End = 0xDF,
}

public sealed record HiiPackageHeader(HiiPackageType Type, int Length);

/// <summary>One package of a package list; <see cref="Data"/> is the package without its 4-byte header.</summary>
public sealed record HiiPackage(int Offset, HiiPackageHeader Header, byte[] Data);

public static class HiiPackageListParser
{
    /// <summary>Reads EFI_HII_PACKAGE_HEADERs (24-bit length, 8-bit type) up to the END package.</summary>
    public static IReadOnlyList<HiiPackage> ParsePackages(ReadOnlySpan<byte> data)
    {
        var packages = new List<HiiPackage>();
        for (var offset = 0; offset < data.Length;)
        {
            if (data.Length - offset < 4) throw new InvalidDataException($"Truncated HII package header at 0x{offset:X}.");
            var header = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            int length = (int)(header & 0xFFFFFF);
            var type = (HiiPackageType)(header >> 24);
            // A length below 4 would leave the offset where it is and loop forever, and a length
            // past the remaining bytes would slice out of range, so both are rejected before the
            // slice is taken.
            if (length < 4 || length > data.Length - offset)
                throw new InvalidDataException($"HII package at 0x{offset:X} has an invalid length {length}.");
            packages.Add(new HiiPackage(offset, new HiiPackageHeader(type, length), data.Slice(offset + 4, length - 4).ToArray()));
            // The END package is added to the list before the loop stops, so it is the last entry,
            // and any bytes after it are ignored.
            if (type == HiiPackageType.End) break;
            offset += length;
        }
        return packages;
    }
}
