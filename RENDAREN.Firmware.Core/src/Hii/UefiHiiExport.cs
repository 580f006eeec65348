/*
 * Reads and writes hii-export.bin. The reader checks the signature and payload length, then splits
 * the payload into package lists using each list's own length field. The writer rebuilds the same
 * layout from a list of GUIDs and package streams.
 */
using System.Buffers.Binary;
using System.Text;

namespace RENDAREN.Firmware.Core.Hii;

// hii-export.bin: "RDNHIIX1" (8 bytes), uint32 payload length, then the payload: the package lists as
// EFI_HII_DATABASE_PROTOCOL.ExportPackageLists returns them (EFI_HII_PACKAGE_LIST_HEADER: GUID, uint32
// PackageLength including this 20-byte header, then the packages). All integers little-endian.
public sealed record UefiHiiPackageList(Guid Guid, byte[] PackageStream);

public sealed record UefiHiiExport(IReadOnlyList<UefiHiiPackageList> PackageLists, byte[] Payload);

public static class UefiHiiExportReader
{
    internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("RDNHIIX1");

    public static UefiHiiExport Read(byte[] data)
    {
        // The first 12 bytes hold the 8-byte signature and the uint32 payload length.
        if (data.Length < 12 || !data.AsSpan(0, 8).SequenceEqual(Magic))
            throw new InvalidDataException("Not an HII export: signature missing.");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8));
        if (length > data.Length - 12)
            throw new InvalidDataException("HII export payload is truncated.");
        var payload = data.AsSpan(12, (int)length).ToArray();
        var lists = new List<UefiHiiPackageList>();
        for (var offset = 0; offset < payload.Length;)
        {
            // With fewer than 20 bytes left there is no room for a list header, so size becomes 0
            // and is rejected below, as is any length that runs past the payload.
            var size = payload.Length - offset < 20 ? 0 : BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(offset + 16));
            if (size < 20 || size > payload.Length - offset)
                throw new InvalidDataException($"HII package list at payload offset 0x{offset:X} has an invalid length.");
            // Guid(byte[]) reads the first three fields little-endian, matching the in-memory
            // EFI_GUID layout. The package stream excludes the 20-byte list header.
            lists.Add(new UefiHiiPackageList(new Guid(payload.AsSpan(offset, 16).ToArray()), payload.AsSpan(offset + 20, (int)size - 20).ToArray()));
            offset += (int)size;
        }
        return new UefiHiiExport(lists, payload);
    }
}

public static class UefiHiiExportWriter
{
    public static void WriteFile(string path, IReadOnlyList<UefiHiiPackageList> packageLists)
    {
        using var stream = new MemoryStream();
        stream.Write(UefiHiiExportReader.Magic, 0, 8);
        // The payload length is the sum of each list's 20-byte header and stream: streams of 100
        // and 30 bytes give 170.
        stream.Write(BitConverter.GetBytes((uint)packageLists.Sum(x => 20 + x.PackageStream.Length)), 0, 4);
        foreach (var list in packageLists)
        {
            stream.Write(list.Guid.ToByteArray(), 0, 16);
            stream.Write(BitConverter.GetBytes((uint)(20 + list.PackageStream.Length)), 0, 4);
            stream.Write(list.PackageStream, 0, list.PackageStream.Length);
        }
        var full = Path.GetFullPath(path);
        // The file is assembled in memory first, so the directory is created and the bytes are
        // written in one step at the end.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, stream.ToArray());
    }
}
