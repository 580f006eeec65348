/*
 * Counts every byte-level occurrence of a GUID in a buffer, overlapping ones included. At each hit
 * it checks whether the bytes there parse as a bounded HII package list that closes with an END
 * package. SearchBytes walks the buffer with IndexOf and hands each hit offset to
 * TryValidateHiiPackageList. It tallies raw hits, structurally valid lists and valid lists holding
 * a forms package, keeping only the first few hits as samples. The self-test builds small buffers
 * in memory to exercise these outcomes and throws on the first failed check.
 */
using System.Buffers.Binary;

namespace RENDAREN.Firmware.Cli;

public sealed record GuidByteEvidenceResult(Guid Guid, int ByteOccurrences, int ValidatedHiiPackageLists, int ValidatedFormsLists, GuidByteOccurrence[] SampleOccurrences);

/// <summary>Ordinary-byte, bounded, read-only evidence. This mode never opens NVRAM variables for write or attempts physical flash access.</summary>
public static class ReadOnlyGuidByteEvidence
{
    /// <summary>
    /// maxSamples bounds only the sample array, from 0 to 64; the three counts still cover every
    /// hit found.
    /// </summary>
    public static GuidByteEvidenceResult SearchBytes(ReadOnlySpan<byte> bytes, Guid guid, int maxSamples = 12)
    {
        if (maxSamples is < 0 or > 64) throw new ArgumentOutOfRangeException(nameof(maxSamples));
        var guidBytes = guid.ToByteArray(); int position = 0, byteOccurrences = 0, validated = 0, validatedForms = 0;
        var samples = new List<GuidByteOccurrence>();
        while (position <= bytes.Length - guidBytes.Length)
        {
            // Searching the slice from position keeps earlier hits from being found again;
            // relative is turned back into an absolute offset on the next line.
            int relative = bytes[position..].IndexOf(guidBytes); if (relative < 0) break;
            // hasForms can be set even when validation fails, so a forms list is counted only
            // together with ok.
            int occurrence = position + relative; bool ok = TryValidateHiiPackageList(bytes, occurrence, out bool forms); byteOccurrences++; if (ok) validated++; if (ok && forms) validatedForms++;
            if (samples.Count < maxSamples) samples.Add(new GuidByteOccurrence(occurrence, ok, ok && forms));
            // Advancing by one rather than by the GUID length lets overlapping matches be counted.
            position = occurrence + 1;
        }
        return new GuidByteEvidenceResult(guid, byteOccurrences, validated, validatedForms, samples.ToArray());
    }

    /// <summary>
    /// Expects a 16-byte GUID at offset, then a little-endian 32-bit total length at +16 that
    /// covers the whole list, then package headers from +20. Each header packs the package length
    /// in its low 24 bits and the type in its top byte.
    /// </summary>
    private static bool TryValidateHiiPackageList(ReadOnlySpan<byte> bytes, int offset, out bool hasForms)
    {
        hasForms = false; if (offset < 0 || bytes.Length - offset < 24) return false;
        uint total = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset + 16, 4));
        // Rejects totals below the 24 bytes checked above, above 8 MiB, or running past the
        // buffer, so end stays inside bytes.
        if (total < 24 || total > 8 * 1024 * 1024 || total > (uint)(bytes.Length - offset)) return false;
        int end = offset + (int)total, p = offset + 20;
        // The 4096-record cap bounds the work on crafted input; hitting it, or reaching end
        // without an END package, returns false.
        for (int records = 0; records < 4096 && p < end; records++)
        {
            if (end - p < 4) return false;
            uint header = BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(p, 4)); int length = (int)(header & 0x00ffffff); byte type = (byte)(header >> 24);
            if (length < 4 || length > end - p) return false;
            if (type == 0x02) hasForms = true; p += length;
            // An END package (type 0xdf) must be exactly its 4-byte header and must close the list
            // exactly at end. With BuildList: total 28, the forms header at 20 gives p=24, and the
            // END header at 24 gives p=28=end, so the result is true with hasForms set.
            if (type == 0xdf) return length == 4 && p == end;
        }
        return false;
    }
}

public static class ReadOnlyGuidByteEvidenceSelfTest
{
    private static readonly Guid TestGuid = Guid.Parse("cee81408-4764-4314-ab17-5d61691bda1f");

    public static int Run()
    {
        var raw = new byte[80]; TestGuid.TryWriteBytes(raw.AsSpan(13, 16));
        var rawResult = ReadOnlyGuidByteEvidence.SearchBytes(raw, TestGuid);
        // 80 zero bytes with the GUID at 13 read a total of 0 at offset 29, which fails the
        // minimum-length check.
        Check(rawResult.ByteOccurrences == 1 && rawResult.ValidatedHiiPackageLists == 0, "Raw GUID reference was incorrectly interpreted as a complete HII list.");
        var valid = BuildList(); var validResult = ReadOnlyGuidByteEvidence.SearchBytes(valid, TestGuid);
        Check(validResult.ByteOccurrences == 1 && validResult.ValidatedHiiPackageLists == 1 && validResult.ValidatedFormsLists == 1 && validResult.SampleOccurrences[0].ContainsForms, "Bounded Forms/END HII list was not recognized.");
        var overflow = (byte[])valid.Clone(); BinaryPrimitives.WriteUInt32LittleEndian(overflow.AsSpan(16, 4), 4096);
        Check(ReadOnlyGuidByteEvidence.SearchBytes(overflow, TestGuid).ValidatedHiiPackageLists == 0, "Out-of-bounds HII list was accepted.");
        // Byte 27 is the top byte of the END header, so its type becomes 0 and the loop reaches
        // end without an END package.
        var incomplete = (byte[])valid.Clone(); incomplete[27] = 0;
        Check(ReadOnlyGuidByteEvidence.SearchBytes(incomplete, TestGuid).ValidatedHiiPackageLists == 0, "HII list without END marker was accepted.");
        var repeated = new byte[96]; foreach (var offset in new[] { 0, 32, 64 }) TestGuid.TryWriteBytes(repeated.AsSpan(offset, 16));
        // With maxSamples 1, three GUIDs still count as three hits while only one sample is kept;
        // each copy reads a zero total and fails validation.
        var repeatedResult = ReadOnlyGuidByteEvidence.SearchBytes(repeated, TestGuid, 1);
        Check(repeatedResult.ByteOccurrences == 3 && repeatedResult.SampleOccurrences.Length == 1, "A sample-output bound unexpectedly changed the actual match count.");
        Console.WriteLine("Read-only HII GUID byte/structure self-tests passed (5 cases).");
        return 0;
    }

    private static byte[] BuildList()
    {
        var data = new byte[28]; TestGuid.TryWriteBytes(data.AsSpan(0, 16));
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16, 4), 28);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(20, 4), 0x02000004); // EFI_HII_PACKAGE_FORMS, length 4
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(24, 4), 0xdf000004); // EFI_HII_PACKAGE_END
        return data;
    }

    private static void Check(bool assertion, string message) { if (!assertion) throw new InvalidOperationException(message); }
}
