/*
 * Run first flattens the input into image files, unpacking nested archives under workDir. It then
 * analyses each image into its own evidence directory and collects, as candidates, the FFS files
 * whose HII package lists carry forms. The candidates are deduplicated and ranked, and the first
 * one with parsed IFR is selected. Its package lists are written as the export and read back to
 * count them. Inventory and provenance JSON files are optional side outputs. Exit 0 means success
 * and exit 5 means no usable candidate; every later path and segment lookup relies on the shared
 * workDir layout.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Sources;
using SharpCompress.Archives;

namespace RENDAREN.Firmware.Cli;

/// <summary>
/// Turns a vendor firmware update into an offline hii-export.bin: unpacks archives into workDir/container-NN/, walks every image
/// with FirmwareImageEvidence, picks the Setup FFS file (UI name "Setup" first, then the most IFR questions) and exports its HII package lists.
/// </summary>
public static class ManufacturerFirmwareHiiExporter
{
    /// <summary>
    /// Archives are unpacked at depths 0, 1 and 2. An archive found deeper than that is kept as an
    /// image candidate.
    /// </summary>
    private const int MaxArchiveDepth = 3;
    /// <summary>
    /// Matches "/fNNN-" plus a 36-character GUID followed by "/" or "-raw". From
    /// ".../f012-&lt;guid&gt;/..." it captures file index 12 and that GUID.
    /// </summary>
    private static readonly Regex FfsPath = new(@"/f(\d{3})-([0-9a-fA-F-]{36})(?=/|-raw)", RegexOptions.CultureInvariant);

    private sealed record Image(string Path, FirmwareImageEvidenceReport Report, string EvidenceDir);

    private sealed record Candidate(Image Image, FirmwareVolumeEvidence Volume, FfsFileEvidence File, string? UiName, HiiStreamEvidence[] Lists)
    {
        /// <summary>
        /// Lists without parsed IFR count as zero questions. Both totals sum over every list in the
        /// FFS file.
        /// </summary>
        public int Questions => Lists.Sum(x => x.Ifr?.QuestionCount ?? 0);
        public int Forms => Lists.Sum(x => x.FormPackageCount);
    }

    public static int Run(string firmwarePath, string outputPath, string workDir, string? provenancePath = null,
        string? inventoryPath = null, Guid? lookupFfsGuid = null, Guid[]? lookupFfsGuids = null)
    {
        firmwarePath = Path.GetFullPath(firmwarePath);
        workDir = Path.GetFullPath(workDir);
        Directory.CreateDirectory(workDir);
        var files = new List<string>();
        var containers = 0;
        // containers is passed by reference through the recursion, so each archive at any depth
        // gets a distinct container-NN directory.
        Unpack(firmwarePath, workDir, files, ref containers, 0);

        var images = files.Select((file, index) =>
        {
            // Evidence directories are numbered by position in files, and Segment later resolves
            // saved section bytes under them.
            var evidenceDir = Path.Combine(workDir, $"evidence-{index:D2}");
            return new Image(file, FirmwareImageEvidence.Analyze(file, evidenceDir), evidenceDir);
        }).ToArray();
        // Grouping by FFS GUID plus the ordered list hashes keeps one copy of an FFS that repeats
        // across images, the first in image order. Ranking then puts a UI name of "Setup" first,
        // then more questions, then more form packages.
        var candidates = images.SelectMany(Candidates)
            .GroupBy(x => x.File.Name + ":" + string.Join(",", x.Lists.Select(l => l.Sha256)))
            .Select(x => x.First())
            .OrderByDescending(x => string.Equals(x.UiName, "Setup", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(x => x.Questions).ThenByDescending(x => x.Forms)
            .ToArray();
        // Selection skips higher-ranked candidates that have no list with both forms and parsed
        // IFR, so the chosen one may not be first.
        var selectedIndex = Array.FindIndex(candidates, x => x.Lists.Any(l => l.FormPackageCount > 0 && l.Ifr?.Parsed == true));
        // Complete is true only when every section of every file in every image has no expansion
        // status or the status "Expanded".
        var complete = images.All(x => x.Report.FirmwareVolumes.SelectMany(v => v.Files).SelectMany(f => f.Sections)
            .All(s => s.ExpansionStatus is null or "Expanded"));
        // The inventory is written before the selection check, so it exists even on exit 5. Lookup
        // GUIDs merge the array and the single value, with duplicates removed.
        if (inventoryPath is not null)
            WriteJson(inventoryPath, Inventory(firmwarePath, workDir, images, candidates, complete,
                [.. (lookupFfsGuids ?? []).Concat(lookupFfsGuid is { } one ? [one] : []).Distinct()]));
        if (selectedIndex < 0)
        {
            Console.Error.WriteLine($"No Setup FFS with HII forms was found in {firmwarePath} ({images.Length} image candidates).");
            return 5;
        }

        var selected = candidates[selectedIndex];
        // Lists with the same GUID and hash within the selected FFS are written once. Their bytes
        // come from the saved segment files, not from the image.
        var lists = selected.Lists.GroupBy(x => $"{x.Guid:D}:{x.Sha256}").Select(x => x.First())
            .Select(x => new UefiHiiPackageList(x.Guid, File.ReadAllBytes(Segment(selected.Image, x.PackageStreamRelativePath)))).ToArray();
        outputPath = Path.GetFullPath(outputPath);
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        UefiHiiExportWriter.WriteFile(outputPath, lists);
        // The written file is parsed back, so the reported count is what the reader sees.
        var export = UefiHiiExportReader.Read(File.ReadAllBytes(outputPath));
        var ffs = ReadFfs(selected);
        if (provenancePath is not null)
            WriteJson(provenancePath, new OfflineSetupProvenance(
                Sha256(File.ReadAllBytes(firmwarePath)),
                selected.Image.Path == firmwarePath ? null : Path.GetRelativePath(workDir, selected.Image.Path).Replace('\\', '/'),
                selected.Image.Report.SourceSha256,
                selected.File.Name.ToString("D"),
                ffs is null ? "" : Sha256(ffs),
                selected.File.Length,
                selected.File.Type,
                candidates.Length,
                selectedIndex + 1,
                export.PackageLists.Count,
                selected.Lists.Sum(x => x.FormPackageCount),
                complete,
                false));

        Console.WriteLine($"Offline HII export: {outputPath}");
        Console.WriteLine($"Source: {firmwarePath}");
        Console.WriteLine($"Setup FFS: {selected.File.Name:D}{(selected.UiName is null ? "" : " (" + selected.UiName + ")")} in {selected.Image.Path}; " +
            $"candidates={candidates.Length}");
        Console.WriteLine($"Package lists: {export.PackageLists.Count}");
        return 0;
    }

    /// <summary>Archives (zip, 7z, rar, tar, gz …) are unpacked into workDir/container-NN/; every other file is an image candidate.</summary>
    private static void Unpack(string file, string workDir, List<string> images, ref int containers, int depth)
    {
        // A file becomes an image when it isn't an archive or the depth limit is reached.
        if (depth < MaxArchiveDepth && ArchiveFactory.IsArchive(file, out _))
        {
            var target = Path.Combine(workDir, $"container-{containers++:D2}");
            var extracted = new List<string>();
            using (var archive = ArchiveFactory.Open(file))
            {
                foreach (var entry in archive.Entries.Where(x => !x.IsDirectory && x.Key is not null))
                {
                    // Entries whose resolved path falls outside the container directory, e.g. a
                    // key with "../", are skipped and never written.
                    var path = Path.GetFullPath(Path.Combine(target, entry.Key!));
                    if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    entry.WriteToFile(path);
                    extracted.Add(path);
                }
            }

            // Recursion starts only after the archive is closed, and each extracted file is
            // examined one level deeper.
            foreach (var path in extracted) Unpack(path, workDir, images, ref containers, depth + 1);
            return;
        }

        images.Add(file);
    }

    private static IEnumerable<Candidate> Candidates(Image image)
    {
        // Only lists with form packages and an FFS match are kept. The last match is used because
        // the stream path can contain nested matches, and grouping by the path up to its end puts
        // every list from one FFS file into one candidate.
        foreach (var group in image.Report.HiiPackageLists.Where(x => x.FormPackageCount > 0)
                     .Select(x => (List: x, Ffs: FfsPath.Matches(x.PackageStreamRelativePath).Cast<Match>().LastOrDefault()))
                     .Where(x => x.Ffs is not null)
                     .GroupBy(x => x.List.PackageStreamRelativePath[..(x.Ffs!.Index + x.Ffs.Length)]))
        {
            var prefix = group.Key;
            var match = group.First().Ffs!;
            // The volume is the part of the prefix before its final '/'.
            var volume = image.Report.FirmwareVolumes.FirstOrDefault(x => x.Path == prefix[..prefix.LastIndexOf('/')]);
            var index = int.Parse(match.Groups[1].Value);
            // A group is dropped unless the volume exists, the index is in range and the file at
            // that index has the GUID from the path.
            if (volume is null || index >= volume.Files.Count || volume.Files[index].Name != Guid.Parse(match.Groups[2].Value)) continue;
            var file = volume.Files[index];
            // The first section of type 0x15 is read as UTF-16 from its saved segment, with
            // trailing nulls trimmed. A missing section or file leaves the name null.
            var ui = file.Sections.FirstOrDefault(x => x.Type == 0x15);
            var uiPath = ui is null ? null : Segment(image, $"{ui.Path}-15-{ui.TypeName}.bin");
            var uiName = uiPath is not null && File.Exists(uiPath) ? Encoding.Unicode.GetString(File.ReadAllBytes(uiPath)).TrimEnd('\0') : null;
            yield return new Candidate(image, volume, file, uiName, group.Select(x => x.List).ToArray());
        }
    }

    /// <summary>The FFS file's bytes, where the bytes of its volume are on disk (the image itself or a saved segment).</summary>
    private static byte[]? ReadFfs(Candidate candidate)
    {
        // A parent of "image" means the volume lies directly in the input image. Otherwise its
        // bytes come from the parent's .bin or -raw.bin segment, whichever exists first.
        var parent = candidate.Volume.Path[..candidate.Volume.Path.LastIndexOf('/')];
        var source = parent == "image" ? candidate.Image.Path
            : new[] { parent + ".bin", parent + "-raw.bin" }.Select(x => Segment(candidate.Image, x)).FirstOrDefault(File.Exists);
        if (source is null) return null;
        var data = File.ReadAllBytes(source);
        // The absolute offset is the volume offset plus the file offset. If the range runs past
        // the data, the result is null.
        var start = candidate.Volume.Offset + candidate.File.Offset;
        return start + candidate.File.Length <= data.Length ? data.AsSpan((int)start, candidate.File.Length).ToArray() : null;
    }

    /// <summary>
    /// An anonymous object serialized by WriteJson. For each lookup GUID it lists every FFS file
    /// with that name across all images and volumes.
    /// </summary>
    private static object Inventory(string firmwarePath, string workDir, Image[] images, Candidate[] candidates, bool complete, Guid[] lookups) => new
    {
        Source = firmwarePath,
        CompleteFirmwareHiiInventory = complete,
        Images = images.Select(image => new
        {
            Path = Path.GetRelativePath(workDir, image.Path).Replace('\\', '/'),
            image.Report.SourceLength,
            image.Report.SourceSha256,
            FirmwareVolumes = image.Report.FirmwareVolumes.Count,
            FfsFiles = image.Report.FirmwareVolumes.Sum(x => x.Files.Count),
            HiiPackageLists = image.Report.HiiPackageLists.Select(x => new { x.Guid, x.Sha256, x.PackageStreamRelativePath, x.FormPackageCount, x.StringPackageCount }),
        }),
        SetupFfsCandidates = candidates.Select(x => new
        {
            Guid = x.File.Name, x.File.Type, x.UiName, Volume = x.Volume.Path, Image = x.Image.Path,
            PackageLists = x.Lists.Length, FormPackages = x.Forms, x.Questions,
        }),
        Lookups = lookups.Select(guid => new
        {
            Guid = guid,
            Found = images.SelectMany(image => image.Report.FirmwareVolumes.SelectMany(v => v.Files.Where(f => f.Name == guid)
                .Select(f => new { Image = image.Path, Volume = v.Path, f.Type, f.Offset, f.Length, Sections = f.Sections.Select(s => s.TypeName) }))),
        }),
    };

    /// <summary>
    /// Maps a slash-separated evidence path to a file under the image's segments directory.
    /// </summary>
    private static string Segment(Image image, string relative) =>
        Path.Combine(image.EvidenceDir, "segments", relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Convert.ToHexString produces uppercase hex.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    private static void WriteJson(string path, object value)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The parent directory is created first, and any existing file is overwritten.
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
