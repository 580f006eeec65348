/*
 * Parses one NTFS master file table record from a sector-aligned byte span into an NtfsRecord,
 * first applying the update-sequence fixups in place. Parse walks the attribute chain and collects
 * flags, names and the unnamed stream's length, and on request it also collects run lists and an
 * allocation ledger. ParseRuns decodes mapping pairs into Run values, and ParseList decodes
 * attribute-list entries into AttributeReference values. Structural checks throw IOException
 * rather than skip bad data. The U16, U32, U64 and I64 helpers read little-endian integers at byte
 * offsets.
 */
using System.Buffers.Binary;

namespace RENDAREN.Storage;

internal sealed class NtfsRecord
{
    /// <summary>
    /// Holds the record index in the low 48 bits and the 16-bit value from record offset 16 in the
    /// top 16 bits, so index 5 with value 5 gives 0x0005000000000005.
    /// </summary>
    internal ulong Reference;
    internal ulong BaseReference;
    internal bool Directory;
    internal System.IO.FileAttributes Attributes;
    /// <summary>
    /// Stays null until an unnamed data attribute is seen, and SetBytes then keeps it to a single
    /// value.
    /// </summary>
    internal long? Bytes;
    internal bool HasAttributeList;
    /// <summary>
    /// ResidentList, NonresidentList and Data are filled only when Parse is called with mappings
    /// set.
    /// </summary>
    internal byte[]? ResidentList;
    internal DataExtent? NonresidentList;
    internal List<NameLink> Names = new();
    internal List<DataExtent> Data = new();
    /// <summary>
    /// Stays null unless allocations is set and the record has at least one non-resident attribute.
    /// </summary>
    internal List<Allocation>? Allocations;
    /// <summary>
    /// Keeps the low 48 bits, and Parse rejects any index above it.
    /// </summary>
    internal const ulong IndexMask = 0xFFFFFFFFFFFFUL;

    internal sealed record NameLink(ulong Parent, string Name, byte Namespace);

    internal sealed record Run(long Vcn, long Lcn, long Clusters);

    internal sealed record AttributeReference(uint Type, ulong Reference, ushort Instance, long LowestVcn,
        bool Unnamed);

    internal sealed record DataExtent(ushort Instance, long LowestVcn, long Size, IReadOnlyList<Run> Runs);

    internal sealed record Allocation(uint Type, bool Unnamed, ushort Flags, IReadOnlyList<Run> Runs);

    internal static NtfsRecord? Parse(Span<byte> record, ulong index,
        // Run lists of the attribute list and the unnamed $DATA stream.
        bool mappings = false,
        // Physical attribute-level allocation ledger.
        bool allocations = false)
    {
        if (record.Length < 512 || index > IndexMask) throw new IOException("Invalid MFT record size/index.");
        // A record whose first four bytes are zero counts as empty and yields null, before the
        // signature is checked.
        if (U32(record, 0) == 0) return null;
        if (!record[..4].SequenceEqual("FILE"u8.ToArray()))
            throw new IOException("Invalid MFT record signature.");
        ushort flags = U16(record, 22);
        // When flag bit 0 is clear the record is treated as not in use and yields null.
        if ((flags & 1) == 0) return null;
        int offset = U16(record, 4); int count = U16(record, 6);
        // There is one check word plus one slot per 512-byte sector, so a 1024-byte record needs
        // count 3, and the array must end before the first sector's fixup slot at byte 510.
        if (record.Length % 512 != 0 || offset < 8 || count != record.Length / 512 + 1 ||
            offset + count * 2 > 510) throw new IOException("Invalid MFT update sequence array.");
        ushort expected = U16(record, offset);
        // For 1024 bytes the loop checks bytes 510 and 1022 against the first word of the array,
        // then puts back the saved words from offset+2 and offset+4. The caller's buffer is
        // rewritten, so it must hold raw bytes on each call.
        for (int sector = 1; sector < count; sector++)
        {
            int protectedEnd = sector * 512 - 2;
            if (U16(record, protectedEnd) != expected)
                throw new IOException("Torn MFT record (update sequence mismatch).");
            record.Slice(offset + sector * 2, 2).CopyTo(record.Slice(protectedEnd, 2));
        }
        // The checked conversion throws OverflowException when the stored value exceeds
        // int.MaxValue.
        int used = checked((int)U32(record, 24));
        int first = U16(record, 20);
        // The first attribute must start 8-aligned after the update sequence array and leave room
        // for a type word within the used length.
        if (used > record.Length || first < 42 || first < offset + count * 2 ||
            first % 8 != 0 || first + 4 > used)
            throw new IOException("Invalid MFT attribute boundaries.");
        var parsed = new NtfsRecord
        {
            Reference = index | ((ulong)U16(record, 16) << 48),
            BaseReference = U64(record, 32),
            Directory = (flags & 2) != 0,
        };
        int p = first;
        bool end = false;
        while (p + 4 <= used)
        {
            uint type = U32(record, p);
            // Only this marker sets end. Running out of used bytes without it throws after the
            // loop.
            if (type == uint.MaxValue) { end = true; break; }
            if (p + 16 > used) throw new IOException("Truncated MFT attribute.");
            int length = checked((int)U32(record, p + 4));
            // The length must be 8-aligned and must stay within used, so p never passes used and
            // the loop always moves forward.
            if (length < 24 || length % 8 != 0 || length > used - p)
                throw new IOException("Invalid MFT attribute length.");
            Span<byte> attribute = record.Slice(p, length);
            byte nonResident = attribute[8]; byte nameLength = attribute[9];
            // A resident header takes 24 bytes and a non-resident header takes 64. Name offsets
            // and length checks use this minimum.
            int minimumHeader = nonResident == 0 ? 24 : 64;
            if (nonResident > 1 || length < minimumHeader) throw new IOException("Invalid MFT attribute form.");
            if (nameLength > 0 && (U16(attribute, 10) < minimumHeader ||
                U16(attribute, 10) + nameLength * 2 > length))
                throw new IOException("Invalid MFT attribute name.");
            if (type == 0x20) parsed.HasAttributeList = true;
            if (type == 0xC0) parsed.Attributes |= System.IO.FileAttributes.ReparsePoint;
            if (nonResident == 0)
            {
                int valueOffset = U16(attribute, 20);
                int valueLength = checked((int)U32(attribute, 16));
                if (valueOffset < 24 || valueOffset > length || valueLength > length - valueOffset)
                    throw new IOException("Invalid resident attribute bounds.");
                Span<byte> value = attribute.Slice(valueOffset, valueLength);
                if (type == 0x10) { if (value.Length < 36) throw new IOException("Truncated standard information.");
                    // The 32-bit value at offset 32 of the standard information is ORed into
                    // Attributes alongside any ReparsePoint bit.
                    parsed.Attributes |= (System.IO.FileAttributes)U32(value, 32); }
                if (type == 0x30)
                {
                    // Byte 64 is the name length in UTF-16 characters and byte 65 is the
                    // namespace, which must be 0 to 3.
                    if (value.Length < 66 || value[64] == 0 ||
                        66 + value[64] * 2 > value.Length || value[65] > 3)
                        throw new IOException("Invalid MFT file name.");
                    string name = System.Text.Encoding.Unicode.GetString(value.Slice(66, value[64] * 2));
                    // Separators, colons and NULs are rejected, and only record index 5 may carry
                    // the name ".".
                    if (name.IndexOfAny(new[] { '\\', '/', ':', '\0' }) >= 0 ||
                        name == ".." || (name == "." && index != 5))
                        throw new IOException("Invalid MFT path component.");
                    // Links in namespace 2 are not added to Names.
                    if (value[65] != 2) parsed.Names.Add(new NameLink(U64(value, 0), name, value[65]));
                }
                // For a resident unnamed stream the value length is the size, and for a
                // non-resident one the 64-bit field at offset 48 is the size, taken only from the
                // extent that starts at VCN 0.
                if (type == 0x80 && nameLength == 0) parsed.SetBytes(valueLength);
                if (type == 0x20 && mappings) parsed.ResidentList = value.ToArray();
            }
            else
            {
                long lowest = I64(attribute, 16); long allocated = I64(attribute, 48);
                if (lowest < 0 || (lowest == 0 && allocated < 0)) throw new IOException("Negative MFT stream range.");
                if (type == 0x80 && nameLength == 0 && lowest == 0) parsed.SetBytes(allocated);
                if (mappings && (type == 0x20 || (type == 0x80 && nameLength == 0)))
                {
                    // Any non-zero value in the attribute flags word stops parsing of mapped
                    // metadata streams.
                    if (U16(attribute, 12) != 0) throw new NotSupportedException(
                        "Compressed/sparse MFT metadata streams are unsupported.");
                    int pairsOffset = U16(attribute, 32);
                    if (pairsOffset < 64 || pairsOffset >= length)
                        throw new IOException("Invalid mapping-pairs offset.");
                    var runs = ParseRuns(attribute[pairsOffset..], lowest);
                    long highest = I64(attribute, 24);
                    // The runs must reach the attribute's highest VCN exactly. With lowest 0 and
                    // one run of 10 clusters, 0 + 10 - 1 must equal the stored value 9.
                    if (runs.Count == 0 || runs[^1].Vcn + runs[^1].Clusters - 1 != highest)
                        throw new IOException("Mapping pairs do not cover their declared VCN range.");
                    var extent = new DataExtent(U16(attribute, 14), lowest, allocated, runs);
                    if (type == 0x80) parsed.Data.Add(extent);
                    else parsed.NonresidentList = extent;
                }
                // This works apart from mappings and records every non-resident attribute, named
                // ones included. It uses sparse parsing, so holes are accepted.
                if (allocations)
                {
                    int pairsOffset = U16(attribute, 32);
                    if (pairsOffset < 64 || pairsOffset >= length)
                        throw new IOException("Invalid mapping-pairs offset.");
                    (parsed.Allocations ??= new List<Allocation>()).Add(
                        new Allocation(type, nameLength == 0, U16(attribute, 12),
                            ParseRuns(attribute[pairsOffset..], lowest, sparse: true)));
                }
            }
            p += length;
        }
        // An attribute chain without the terminator is rejected even when every attribute parsed.
        if (!end) throw new IOException("MFT attribute end marker is missing.");
        return parsed;
    }

    internal void SetBytes(long size)
    {
        // A second unnamed data length that differs from the first throws, and an equal repeat is
        // accepted.
        if (Bytes.HasValue && Bytes != size) throw new IOException("Conflicting unnamed data lengths.");
        Bytes = size;
    }

    internal static IReadOnlyList<Run> ParseRuns(ReadOnlySpan<byte> pairs, long lowest,
        // Sparse runs advance the VCN without adding a run.
        bool sparse = false)
    {
        // The local lcn starts at lowest and grows by each run's clusters, and it is stored as the
        // first Run field. The local highest adds up signed deltas and is stored as the second
        // field.
        var result = new List<Run>(); long lcn = lowest; long highest = 0; int p = 0;
        while (p < pairs.Length)
        {
            // A zero header byte ends the list, and reaching the end of the span without one
            // throws below.
            byte header = pairs[p++]; if (header == 0) return result;
            // The low nibble gives the byte count of the length field and the high nibble gives
            // the byte count of the delta field. A header of 0x21 means 1 length byte and 2 delta
            // bytes.
            int lengthBytes = header & 0x0F, offsetBytes = header >> 4;
            if (lengthBytes is < 1 or > 8 || offsetBytes > 8 ||
                (offsetBytes == 0 && !sparse) ||
                p + lengthBytes + offsetBytes > pairs.Length)
                throw new IOException("Invalid or sparse MFT mapping pair.");
            ulong clusters = 0; for (int i = 0; i < lengthBytes; i++) clusters |= (ulong)pairs[p++] << (i * 8);
            if (offsetBytes == 0)
            {
                if (clusters == 0 || clusters > long.MaxValue) throw new IOException("Invalid sparse MFT run.");
                lcn = checked(lcn + (long)clusters);
                continue;
            }
            ulong delta = 0; for (int i = 0; i < offsetBytes; i++) delta |= (ulong)pairs[p++] << (i * 8);
            // This sign-extends a short delta. A single byte 0xF0 has bit 7 set and becomes -16,
            // so highest moves back 16.
            if (offsetBytes < 8 && ((long)delta & (1L << (offsetBytes * 8 - 1))) != 0)
                delta |= ulong.MaxValue << (offsetBytes * 8);
            highest = checked(highest + unchecked((long)delta));
            // A zero-length run or a negative running total is rejected.
            if (clusters == 0 || clusters > long.MaxValue || highest < 0)
                throw new IOException("Invalid MFT cluster run.");
            result.Add(new Run(lcn, highest, (long)clusters));
            lcn = checked(lcn + (long)clusters);
        }
        throw new IOException("Unterminated MFT mapping pairs.");
    }

    internal static IReadOnlyList<AttributeReference> ParseList(ReadOnlySpan<byte> list)
    {
        var result = new List<AttributeReference>();
        while (!list.IsEmpty)
        {
            // An all-ones type word ends the list, and so does an empty span.
            if (list.Length >= 4 && U32(list, 0) == 0xFFFFFFFF) break;
            if (list.Length < 26) throw new IOException("Truncated MFT attribute list.");
            int length = U16(list, 4);
            if (length < 26 || length > list.Length || length % 8 != 0)
                throw new IOException("Invalid attribute-list length.");
            // Byte 6 is the name length in characters and byte 7 is its offset. The name must lie
            // between byte 26 and the entry's end.
            if (list[6] > 0 && (list[7] < 26 || list[7] + list[6] * 2 > length))
                throw new IOException("Invalid attribute-list name.");
            long lowest = I64(list, 8);
            if (lowest < 0) throw new IOException("Invalid attribute-list VCN.");
            // Each entry reads type at 0, reference at 16, instance at 24 and lowest VCN at 8, and
            // it counts as unnamed when byte 6 is zero.
            result.Add(new AttributeReference(U32(list, 0), U64(list, 16), U16(list, 24),
                lowest, list[6] == 0));
            list = list.Slice(length);
        }
        return result;
    }

    /// <summary>
    /// Each helper slices from the offset and reads little-endian, so BinaryPrimitives throws
    /// ArgumentOutOfRangeException when too few bytes remain.
    /// </summary>
    internal static ushort U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]);
    internal static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);
    internal static ulong U64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);
    internal static long I64(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt64LittleEndian(data[offset..]);
}
