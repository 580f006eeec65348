using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;

namespace RENDAREN.Firmware.Core.Sources;

public sealed record HiiIfrSummary(bool Parsed, int FormSetCount, int FormCount, int QuestionCount, int VarStoreCount, string? Error = null);

/// <summary>An HII package list (Guid from its header) or a bare package stream (Guid.Empty), written as PackageStreamRelativePath under segments/.</summary>
public sealed record HiiStreamEvidence(Guid Guid, string Sha256, string PackageStreamRelativePath, int Offset, int Length, int FormPackageCount,
    int StringPackageCount, HiiIfrSummary? Ifr);

/// <summary>Length includes the section header; Path is the segment path (leaf sections are written as Path + ".bin").</summary>
public sealed record FfsSectionEvidence(string Path, byte Type, string TypeName, int Length, string? Encapsulation = null, string? ExpansionStatus = null,
    Guid? DefinitionGuid = null);

public sealed record FfsFileEvidence(Guid Name, byte Type, int Offset, int Length, IReadOnlyList<FfsSectionEvidence> Sections);

/// <summary>Name is the FvName of the extended header, where the volume has one.</summary>
public sealed record FirmwareVolumeEvidence(string Path, long Offset, long Length, Guid FileSystemGuid, IReadOnlyList<FfsFileEvidence> Files, Guid? Name = null);

public sealed record PeImageEvidence(string Path, ushort Machine, int SectionCount, long Length);

public sealed record DellPfsEntryEvidence(Guid Guid, string Version, int DataLength, IReadOnlyList<FirmwareVolumeEvidence> FirmwareVolumes,
    IReadOnlyList<HiiStreamEvidence> HiiPackageLists, IReadOnlyList<HiiStreamEvidence> HiiPackageStreams);

public sealed record DellPfsSectionEvidence(string Path, long Offset, int HeaderVersion, bool Compressed, IReadOnlyList<DellPfsEntryEvidence> Entries);

public sealed record AmiPfatImageEvidence(string Parameter, string Name, int BlockCount, long Length, IReadOnlyList<FirmwareVolumeEvidence> FirmwareVolumes,
    IReadOnlyList<DellPfsSectionEvidence> DellPfsSections, IReadOnlyList<HiiStreamEvidence> HiiPackageLists, IReadOnlyList<HiiStreamEvidence> HiiPackageStreams);

public sealed record PeOverlayEvidence(long Offset, long Length, long? CertificateOffset, long? CertificateLength, IReadOnlyList<DellPfsSectionEvidence> DellPfsSections);

/// <summary>The top-level lists hold everything found, nested containers included; each container lists what it holds.</summary>
public sealed record FirmwareImageEvidenceReport(string SourceFile, long SourceLength, string SourceSha256, IReadOnlyList<AmiPfatImageEvidence> AmiPfatImages,
    PeOverlayEvidence? PeOverlay, IReadOnlyList<FirmwareVolumeEvidence> FirmwareVolumes, IReadOnlyList<DellPfsSectionEvidence> DellPfsSections,
    IReadOnlyList<HiiStreamEvidence> HiiPackageLists, IReadOnlyList<HiiStreamEvidence> HiiPackageStreams, IReadOnlyList<PeImageEvidence> PeImages);

/// <summary>
/// Walks a firmware file: AMI PFAT (BIOS Guard) images, Dell PFS (plain or zlib), a PE's overlay, UEFI firmware volumes, FFS files and
/// sections (LZMA, EFI/Tiano and uncompressed encapsulations), and HII package lists or streams in them; writes every leaf section and
/// every HII package stream under outputDir/segments.
/// </summary>
public static class FirmwareImageEvidence
{
    public static readonly Guid LzmaGuid = new("EE4E5898-3914-4259-9D6E-DC7BD79403CF");
    public static readonly Guid TianoGuid = new("A31280AD-481E-41B6-95E8-127F4C984779");
    public static readonly Guid Crc32Guid = new("FC1BCDB0-7D31-49AA-936A-A4600D9DD083");

    public static string SectionTypeName(byte type) => type switch
    {
        0x01 => "Compression", 0x02 => "GuidDefined", 0x03 => "Disposable", 0x10 => "PE32", 0x11 => "PIC", 0x12 => "TE", 0x13 => "DxeDepex",
        0x14 => "Version", 0x15 => "UserInterface", 0x16 => "Compatibility16", 0x17 => "FirmwareVolumeImage", 0x18 => "FreeformSubtypeGuid",
        0x19 => "Raw", 0x1B => "PeiDepex", 0x1C => "SmmDepex", _ => $"Type{type:X2}",
    };

    public static FirmwareImageEvidenceReport Analyze(string imagePath, string outputDir)
    {
        var data = File.ReadAllBytes(imagePath);
        var walker = new Walker(Path.Combine(Path.GetFullPath(outputDir), "segments"));
        Directory.CreateDirectory(walker.Root);
        var top = new Scope(null);
        var covered = new List<(int Start, int End)>();
        var overlay = walker.PeOverlay(data, top, covered);
        walker.Walk(data, "image", top, 0, covered);
        return new FirmwareImageEvidenceReport(Path.GetFullPath(imagePath), data.Length, Convert.ToHexString(SHA256.HashData(data)), top.Pfat, overlay,
            top.Volumes, top.Pfs, top.Lists, top.Streams, top.Pe);
    }

    /// <summary>The HII package lists and streams carried inside Dell PFS entries, each once.</summary>
    public static IReadOnlyList<HiiStreamEvidence> CollectNestedHiiPackageStreams(IReadOnlyList<DellPfsSectionEvidence> sections) =>
        [.. sections.SelectMany(x => x.Entries).SelectMany(x => x.HiiPackageLists.Concat(x.HiiPackageStreams)).GroupBy(x => x.Sha256).Select(x => x.First())];

    private sealed class Scope(Scope? parent)
    {
        public readonly List<FirmwareVolumeEvidence> Volumes = [];
        public readonly List<DellPfsSectionEvidence> Pfs = [];
        public readonly List<AmiPfatImageEvidence> Pfat = [];
        public readonly List<HiiStreamEvidence> Lists = [];
        public readonly List<HiiStreamEvidence> Streams = [];
        public readonly List<PeImageEvidence> Pe = [];

        public void Add<T>(Func<Scope, List<T>> list, T item)
        {
            for (var scope = this; scope is not null; scope = scope.Parent) list(scope).Add(item);
        }

        public Scope? Parent => parent;
    }

    private sealed class Walker(string root)
    {
        public string Root => root;
        private int _volumes, _pfs, _pfat;

        private static uint U32(byte[] d, int o) => BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o));
        private static ushort U16(byte[] d, int o) => BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o));
        private static int U24(byte[] d, int o) => d[o] | d[o + 1] << 8 | d[o + 2] << 16;

        private void Save(string relative, byte[] data, int offset, int length)
        {
            var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = File.Create(path);
            file.Write(data, offset, length);
        }

        private static IEnumerable<int> Find(byte[] data, string tag, int from = 0)
        {
            var pattern = Encoding.ASCII.GetBytes(tag);
            for (var i = data.AsSpan(from).IndexOf(pattern); i >= 0;)
            {
                yield return from + i;
                from += i + 1;
                i = data.AsSpan(from).IndexOf(pattern);
            }
        }

        /// <summary>Finds containers in a blob; HII is looked for in what no container covers.</summary>
        public void Walk(byte[] data, string path, Scope scope, int depth, List<(int Start, int End)>? covered = null)
        {
            if (depth > 12) return;
            covered ??= [];
            bool Covered(int at) => covered.Any(x => at >= x.Start && at < x.End);
            foreach (var at in Find(data, "_AMIPFAT").Where(x => x >= 8).ToArray())
                if (!Covered(at) && Pfat(data, at - 8, scope, depth) is { } end) covered.Add((at - 8, end));
            foreach (var at in Find(data, "PFS.HDR.").ToArray())
                if (!Covered(at) && Pfs(data, at, $"{path}/pfs{_pfs++:D2}", scope, false, depth) is { } end) covered.Add((at, end));
            foreach (var at in Find(data, "_FVH").Where(x => x >= 40).ToArray())
                if (!Covered(at - 40) && Volume(data, at - 40, $"{path}/fv{_volumes++:D3}", scope, depth) is { } end) covered.Add((at - 40, end));
            Hii(data, path, scope, covered);
        }

        private int? Volume(byte[] d, int o, string path, Scope scope, int depth)
        {
            var length = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(o + 32));
            int headerLength = U16(d, o + 48);
            if (length < 0x48 || length > (ulong)(d.Length - o) || headerLength < 0x38 || (ulong)headerLength > length) { _volumes--; return null; }
            var erase = (U32(d, o + 44) & 0x800) != 0 ? (byte)0xFF : (byte)0;
            int start = headerLength, ext = U16(d, o + 52);
            if (ext != 0 && ext + 20 <= (int)length) start = Math.Max(start, ext + (int)U32(d, o + ext + 16));
            var files = new List<FfsFileEvidence>();
            for (var f = (start + 7) & ~7; f + 24 <= (int)length; f = (f + 7) & ~7)
            {
                var at = o + f;
                if (d.AsSpan(at, 24).IndexOfAnyExcept(erase) < 0) break;
                var large = (d[at + 19] & 0x01) != 0 && U24(d, at + 20) == 0;
                int header = large ? 32 : 24, size = large ? (int)BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(at + 24)) : U24(d, at + 20);
                if (size < header || size > (int)length - f) break;
                var name = new Guid(d.AsSpan(at, 16).ToArray());
                var type = d[at + 18];
                var filePath = $"{path}/f{files.Count:D3}-{name}";
                var sections = new List<FfsSectionEvidence>();
                if (type is 0x01 or 0xF0)
                {
                    if (type == 0x01)
                    {
                        var body = d.AsSpan(at + header, size - header).ToArray();
                        Save(filePath + "-raw.bin", body, 0, body.Length);
                        Walk(body, filePath, scope, depth + 1);
                    }
                }
                else Sections(d.AsSpan(at + header, size - header).ToArray(), filePath + "/s", sections, scope, depth);
                files.Add(new FfsFileEvidence(name, type, f, size, sections));
                f += size;
            }
            scope.Add(x => x.Volumes, new FirmwareVolumeEvidence(path, o, (long)length, new Guid(d.AsSpan(o + 16, 16).ToArray()), files,
                ext != 0 && ext + 20 <= (int)length ? new Guid(d.AsSpan(o + ext, 16).ToArray()) : null));
            return o + (int)length;
        }

        private bool Sections(byte[] d, string prefix, List<FfsSectionEvidence> list, Scope scope, int depth)
        {
            var index = 0;
            for (var o = 0; o + 4 <= d.Length; o = (o + 3) & ~3)
            {
                int size = U24(d, o), header = 4;
                if (size == 0xFFFFFF && o + 8 <= d.Length) (size, header) = ((int)U32(d, o + 4), 8);
                if (size < header || size > d.Length - o) return false;
                var type = d[o + 3];
                var path = $"{prefix}{index++:D2}";
                var name = SectionTypeName(type);
                if (type is 0x01 or 0x02)
                {
                    var (encapsulation, definition, content, status) = Expand(d, o, header, size, type);
                    list.Add(new FfsSectionEvidence(path, type, name, size, encapsulation, status, definition));
                    if (content is not null && !Sections(content, path + ".s", list, scope, depth))
                        Walk(content, path, scope, depth + 1);
                }
                else
                {
                    list.Add(new FfsSectionEvidence(path, type, name, size));
                    var body = d.AsSpan(o + header, size - header).ToArray();
                    var file = $"{path}-{type:X2}-{name}";
                    Save(file + ".bin", body, 0, body.Length);
                    if (type is 0x10 or 0x12 && Pe(body, file) is { } pe) scope.Add(x => x.Pe, pe);
                    if (type is not (0x13 or 0x14 or 0x15 or 0x1B or 0x1C)) Walk(body, file, scope, depth + 1);
                }
                o += size;
            }
            return true;
        }

        private static (string?, Guid?, byte[]?, string) Expand(byte[] d, int o, int header, int size, byte type)
        {
            try
            {
                if (type == 0x01)
                {
                    var payload = d.AsSpan(o + header + 5, size - header - 5).ToArray();
                    if (d[o + header + 4] == 0) return ("None", null, payload, "Expanded");
                    // EFI 1.1 and Tiano streams share one header: take the one that decodes to a section list.
                    byte[]? Try(bool tiano) { try { return EfiDecompressor.Decompress(payload, tiano); } catch (InvalidDataException) { return null; } }
                    if (Try(false) is { } efi && IsSectionList(efi)) return ("EFI", null, efi, "Expanded");
                    return ("Tiano", null, EfiDecompressor.Decompress(payload, tiano: true), "Expanded");
                }
                var guid = new Guid(d.AsSpan(o + header, 16).ToArray());
                int dataOffset = U16(d, o + header + 16), attributes = U16(d, o + header + 18);
                var data = d.AsSpan(o + dataOffset, size - dataOffset).ToArray();
                if (guid == LzmaGuid) return ("LZMA", guid, LzmaSection.Decompress(data), "Expanded");
                if (guid == TianoGuid) return ("Tiano", guid, EfiDecompressor.Decompress(data, tiano: true), "Expanded");
                if (guid == Crc32Guid || (attributes & 1) == 0) return ("None", guid, data, "Expanded");
                return ("Unknown", guid, null, "Unsupported");
            }
            catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or IOException)
            {
                if (type == 0x01) return ("EFI", null, null, "Failed");
                var guid = new Guid(d.AsSpan(o + header, 16).ToArray());
                return (guid == LzmaGuid ? "LZMA" : guid == TianoGuid ? "Tiano" : "Unknown", guid, null, "Failed");
            }
        }

        private static bool IsSectionList(byte[] d)
        {
            var o = 0;
            for (; o + 4 <= d.Length; o = (o + 3) & ~3)
            {
                var size = U24(d, o) == 0xFFFFFF && o + 8 <= d.Length ? (int)U32(d, o + 4) : U24(d, o);
                if (size < 4 || size > d.Length - o || d[o + 3] is 0 or > 0x1C) return false;
                o += size;
            }
            return o >= d.Length && d.Length > 0;
        }

        private PeImageEvidence? Pe(byte[] d, string path)
        {
            if (d.Length < 0x40 || d[0] != 'M' || d[1] != 'Z') return d.Length > 40 && d[0] == 'V' && d[1] == 'Z' ? new(path, U16(d, 2), d[4], d.Length) : null;
            var pe = (int)U32(d, 0x3C);
            return pe > 0 && pe + 24 <= d.Length && U32(d, pe) == 0x4550 ? new(path, U16(d, pe + 4), U16(d, pe + 6), d.Length) : null;
        }

        /// <summary>The bytes after the last section of a PE file, with its certificate table and the Dell PFS sections in it.</summary>
        public PeOverlayEvidence? PeOverlay(byte[] d, Scope scope, List<(int Start, int End)> covered)
        {
            if (Pe(d, "image") is not { } pe) return null;
            scope.Add(x => x.Pe, pe);
            int header = (int)U32(d, 0x3C) + 24, optional = U16(d, header - 4), sections = U16(d, header - 18);
            var magic = U16(d, header);
            var directory = header + (magic == 0x20B ? 112 : 96) + 4 * 8;
            long? certificate = directory + 8 <= header + optional && U32(d, directory + 4) != 0 ? U32(d, directory) : null;
            long? certificateLength = certificate is null ? null : U32(d, directory + 4);
            long end = 0;
            for (var i = 0; i < sections; i++)
            {
                var s = header + optional + i * 40;
                if (s + 40 > d.Length) break;
                end = Math.Max(end, (long)U32(d, s + 20) + U32(d, s + 16));
            }
            if (end <= 0 || end >= d.Length) return null;
            var overlay = new Scope(scope);
            var bytes = d.AsSpan((int)end, (int)((certificate ?? d.Length) > end ? (certificate ?? d.Length) - end : d.Length - end)).ToArray();
            foreach (var at in Find(bytes, "PFS.HDR.").ToArray())
                if (Pfs(bytes, at, $"overlay/pfs{_pfs++:D2}", overlay, false, 1) is { } pfsEnd) covered.Add(((int)end + at, (int)end + pfsEnd));
            for (var at = 0; at + 2 < bytes.Length; at++)
                if (bytes[at] == 0x78 && bytes[at + 1] is 0x9C or 0xDA or 0x01 && Inflate(bytes, at) is { Length: > 16 } inflated)
                    foreach (var pfs in Find(inflated, "PFS.HDR.").ToArray()) Pfs(inflated, pfs, $"overlay/zlib{at:X}/pfs{_pfs++:D2}", overlay, true, 1);
            return new PeOverlayEvidence(end, d.Length - end, certificate, certificateLength, overlay.Pfs);
        }

        private static byte[]? Inflate(byte[] d, int at)
        {
            try
            {
                using var deflate = new DeflateStream(new MemoryStream(d, at + 2, d.Length - at - 2), CompressionMode.Decompress);
                using var output = new MemoryStream();
                deflate.CopyTo(output);
                return output.ToArray();
            }
            catch (IOException) { return null; } // Mono reports corrupt deflate data as IOException
            catch (InvalidDataException) { return null; }
        }

        /// <summary>Dell PFS: "PFS.HDR." + version + payload size, entries (GUID, version, data/signature/metadata sizes, data), "PFS.FTR.".</summary>
        private int? Pfs(byte[] d, int o, string path, Scope scope, bool compressed, int depth)
        {
            if (o + 16 > d.Length) return null;
            int version = (int)U32(d, o + 8), payload = (int)U32(d, o + 12);
            if (payload < 0 || o + 16 + payload > d.Length) return null;
            var entries = new List<DellPfsEntryEvidence>();
            for (int e = o + 16, end = o + 16 + payload; e + 0x48 <= end;)
            {
                int entryVersion = (int)U32(d, e + 16), headerSize = entryVersion >= 2 ? 0x58 : 0x48;
                int data = (int)U32(d, e + 0x28), dataSig = (int)U32(d, e + 0x2C), meta = (int)U32(d, e + 0x30), metaSig = (int)U32(d, e + 0x34);
                if (data < 0 || e + headerSize + (long)data + dataSig + meta + metaSig > end) break;
                var body = d.AsSpan(e + headerSize, data).ToArray();
                var entryScope = new Scope(scope);
                var entryPath = $"{path}/e{entries.Count:D2}";
                Save(entryPath + "-data.bin", body, 0, body.Length);
                Walk(body, entryPath, entryScope, depth + 1);
                entries.Add(new DellPfsEntryEvidence(new Guid(d.AsSpan(e, 16).ToArray()),
                    string.Join(".", Enumerable.Range(0, 4).Select(i => U16(d, e + 0x18 + i * 2))), data, entryScope.Volumes, entryScope.Lists, entryScope.Streams));
                e += headerSize + data + dataSig + meta + metaSig;
            }
            scope.Add(x => x.Pfs, new DellPfsSectionEvidence(path, o, version, compressed, entries));
            return o + 16 + payload;
        }

        /// <summary>AMI PFAT: size, checksum, "_AMIPFAT", flags, then text lines "[flags] parameter blocks name"; then BIOS Guard blocks
        /// (header, script, data, and a 524-byte signature when attribute bit 0 is set); each entry's data blocks form its image.</summary>
        private int? Pfat(byte[] d, int o, Scope scope, int depth)
        {
            int size = (int)U32(d, o);
            if (size < 17 || o + size > d.Length) return null;
            var lines = Encoding.ASCII.GetString(d, o + 17, size - 17).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Skip(1);
            var at = o + size;
            foreach (var line in lines)
            {
                var tokens = line.Split([' '], StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 4 && int.TryParse(tokens[2], out _)) tokens = [.. tokens.Skip(1)];
                if (tokens.Length < 3 || !int.TryParse(tokens[1], out var blocks)) continue;
                var image = new MemoryStream();
                var read = 0;
                for (; read < blocks && at + 48 <= d.Length; read++)
                {
                    int script = (int)U32(d, at + 28), data = (int)U32(d, at + 32), signature = (U32(d, at + 20) & 1) != 0 ? 524 : 0;
                    if (script < 0 || data < 0 || at + 48L + script + data + signature > d.Length) break;
                    image.Write(d, at + 48 + script, data);
                    at += 48 + script + data + signature;
                }
                var bytes = image.ToArray();
                var name = string.Join(" ", tokens.Skip(2)).Trim('[', ']', '*', '/', '\\');
                var path = $"pfat{_pfat++:D2}-{string.Concat(name.Where(char.IsLetterOrDigit))}";
                Save(path + ".bin", bytes, 0, bytes.Length);
                var nested = new Scope(scope);
                Walk(bytes, path, nested, depth + 1);
                scope.Add(x => x.Pfat, new AmiPfatImageEvidence(tokens[0], name, read, bytes.Length, nested.Volumes, nested.Pfs, nested.Lists, nested.Streams));
            }
            return at;
        }

        /// <summary>EFI_HII_PACKAGE_LIST_HEADERs (GUID, length, packages ending in END), then bare package streams starting with Forms or Strings;
        /// neither may reach into a container or an earlier find.</summary>
        private void Hii(byte[] d, string path, Scope scope, List<(int Start, int End)> covered)
        {
            var found = new List<(int Start, int End)>(covered);
            bool Inside(int o) => found.Any(x => o >= x.Start && o < x.End);
            int Limit(int o) => found.Where(x => x.Start > o).Select(x => x.Start).DefaultIfEmpty(d.Length).Min();
            for (var o = 0; o + 28 <= d.Length; o++)
            {
                var length = U32(d, o + 16);
                if (length < 28 || length > d.Length - o || !Known(d[o + 23]) || Inside(o) || o + length > Limit(o)) continue;
                if (Packages(d, o + 20, (int)length - 20) is not { } packages) continue;
                Record(d, o + 20, (int)length - 20, new Guid(d.AsSpan(o, 16).ToArray()), packages, $"{path}.hii{o:X}", x => x.Lists, scope);
                found.Add((o, o + (int)length));
                o += (int)length - 1;
            }
            for (var o = 0; o + 8 <= d.Length; o++)
            {
                if (d[o + 3] is not (0x02 or 0x04) || Inside(o)) continue;
                int end = o, limit = Limit(o);
                while (end + 4 <= limit && U24(d, end) >= 4 && Known(d[end + 3]) && U24(d, end) <= limit - end) end += U24(d, end);
                if (end + 4 > limit || d[end + 3] != 0xDF || U24(d, end) != 4 || Packages(d, o, end + 4 - o) is not { } packages) continue;
                Record(d, o, end + 4 - o, Guid.Empty, packages, $"{path}.stream{o:X}", x => x.Streams, scope);
                found.Add((o, end + 4));
                o = end + 3;
            }
        }

        private static bool Known(byte type) => type is >= 1 and <= 0x0A and not 3;

        private static IReadOnlyList<HiiPackage>? Packages(byte[] d, int o, int length)
        {
            try
            {
                var packages = HiiPackageListParser.ParsePackages(d.AsSpan(o, length));
                return packages.Count > 1 && packages[^1].Header.Type == HiiPackageType.End && packages[^1].Offset + 4 == length
                    && packages.Take(packages.Count - 1).All(x => Known((byte)x.Header.Type)) && packages.Any(x => x.Header.Type is HiiPackageType.Forms or HiiPackageType.Strings) ? packages : null;
            }
            catch (InvalidDataException) { return null; }
        }

        private void Record(byte[] d, int o, int length, Guid guid, IReadOnlyList<HiiPackage> packages, string path,
            Func<Scope, List<HiiStreamEvidence>> list, Scope scope)
        {
            Save(path + ".packages.bin", d, o, length);
            var forms = packages.Where(x => x.Header.Type == HiiPackageType.Forms).ToArray();
            scope.Add(list, new HiiStreamEvidence(guid, Convert.ToHexString(SHA256.HashData(d.AsSpan(o, length).ToArray())), path + ".packages.bin", o, length,
                forms.Length, packages.Count(x => x.Header.Type == HiiPackageType.Strings), forms.Length == 0 ? null : Summarize(forms)));
        }

        private static HiiIfrSummary Summarize(IEnumerable<HiiPackage> forms)
        {
            try
            {
                var elements = forms.SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data))).ToArray();
                return new HiiIfrSummary(true, elements.Count(x => x.Type == IfrElementType.FormSet), elements.Count(x => x.Type == IfrElementType.Form),
                    elements.Count(x => x is IfrQuestion or IfrNumericQuestion or IfrCheckboxQuestion),
                    elements.Count(x => x.Type is IfrElementType.VarStore or IfrElementType.VarStoreEfi or IfrElementType.VarStoreNameValue));
            }
            catch (InvalidDataException ex) { return new HiiIfrSummary(false, 0, 0, 0, 0, ex.Message); }
        }
    }
}
