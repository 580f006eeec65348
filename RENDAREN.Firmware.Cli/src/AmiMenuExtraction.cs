/*
 * Sorts the extracted firmware segments into roles by file-name suffix, after removing duplicates
 * by content hash, and passes the setup data, form packages and menu table to AmiMenuCorrelator.
 * Exactly one parsed setup-data candidate must be found before the other steps run. Its form set
 * GUIDs drive the search for menu records in PE32 images. Setup-data and package parse failures
 * are collected as text in Rejected.
 */
namespace RENDAREN.Firmware.Cli;

using System.Security.Cryptography;
using RENDAREN.Firmware.Core.Sources;

/// <summary>
/// SetupData and Report are null when setup-data selection fails, and Coincidental holds anonymous
/// objects that the caller serializes as they are.
/// </summary>
internal sealed record AmiMenuExtractionResult(
    string Status,
    AmiMenuReport? Report,
    (string Path, string Sha256)? SetupData,
    IReadOnlyList<(string Path, string Sha256)> MenuSources,
    IReadOnlyList<object> Coincidental,
    IReadOnlyList<string> Rejected);

internal static class AmiMenuExtraction
{
    public static AmiMenuExtractionResult Analyze(string root)
    {
        // Identical files are kept once per SHA-256. The sort puts any .packages.bin path first,
        // because false orders before true, so a blob that is also stored under another name is
        // still parsed as a package stream.
        var segments = Directory.EnumerateFiles(root, "*.bin", SearchOption.AllDirectories)
            .Select(path => (Path: path, Bytes: File.ReadAllBytes(path)))
            .GroupBy(x => Convert.ToHexString(SHA256.HashData(x.Bytes)))
            .Select(x => (
                Sha256: x.Key,
                Path: x.OrderBy(y => !y.Path.EndsWith(".packages.bin", StringComparison.Ordinal)).First().Path,
                Bytes: x.First().Bytes))
            .ToArray();

        var candidates = new List<(string Path, string Sha256, AmiSetupData Data)>();
        var rejected = new List<string>();
        foreach (var segment in segments.Where(x =>
                     x.Path.EndsWith("-18-FreeformSubtypeGuid.bin", StringComparison.Ordinal) &&
                     AmiSetupDataParser.LooksLikeSetupData(x.Bytes)))
        {
            var data = AmiSetupDataParser.TryParse(segment.Bytes, out var error);
            if (data is null)
                rejected.Add($"{Display(segment.Path)}: {error}");
            else
                candidates.Add((Display(segment.Path), segment.Sha256, data));
        }

        // Without exactly one candidate there are no form set GUIDs to search for, so the result
        // carries only the rejections: zero candidates give NotObserved, and two or more give
        // Ambiguous.
        if (candidates.Count != 1)
            return new(
                candidates.Count is 0 ? "NotObserved" : "Ambiguous",
                null,
                null,
                [],
                [],
                rejected);

        var packages = new List<IfrFormPackage>();
        foreach (var segment in segments.Where(x =>
                     x.Path.EndsWith(".packages.bin", StringComparison.Ordinal)))
        {
            // Only InvalidDataException is caught and recorded, so the remaining streams are still
            // parsed. The label carries the first 16 hex digits of the stream's hash.
            try
            {
                packages.AddRange(IfrFormPackage.FromPackageStream(
                    segment.Bytes,
                    $"{Display(segment.Path)} sha256:{segment.Sha256[..16]}"));
            }
            catch (InvalidDataException e)
            {
                rejected.Add($"{Display(segment.Path)}: {e.Message}");
            }
        }

        var (setupPath, setupSha, setupData) = candidates[0];
        var formSetGuids = setupData.Handles.Select(x => x.FormSetGuid).ToArray();
        var menus = new List<(string Path, string Sha256, IReadOnlyList<AmiTseMenuEntry> Entries)>();
        var coincidental = new List<object>();
        foreach (var segment in segments.Where(x =>
                 x.Path.EndsWith("-10-PE32.bin", StringComparison.Ordinal)))
        {
            var found = AmiTseMenuTable.Find(segment.Bytes, formSetGuids);
            if (found.Count is 0)
                continue;
            // PE32 images that have GUID hits but no menu run are listed as coincidental with
            // their hit count and are not used as the menu.
            if (AmiTseMenuTable.HasMenuRun(found, setupData))
                menus.Add((Display(segment.Path), segment.Sha256, found));
            else
                coincidental.Add(new
                {
                    path = Display(segment.Path),
                    sha256 = segment.Sha256,
                    menu_entries = found.Count
                });
        }

        if (menus.Count > 1)
            rejected.Add($"{menus.Count} PE32 images carry AMITSE-style menu records; the top-level menu is ambiguous.");

        // When several images hold menus, none is chosen: correlation runs with an empty menu and
        // the status is Ambiguous. When no image holds a menu, the status is Parsed.
        var menu = menus.Count is 1 ? menus[0].Entries : [];
        var report = AmiMenuCorrelator.Correlate(setupData, menu, packages);
        return new(
            menus.Count > 1 ? "Ambiguous" : "Parsed",
            report,
            (setupPath, setupSha),
            menus.Select(x => (x.Path, x.Sha256)).ToArray(),
            coincidental,
            rejected);

        // Paths are shown relative to the segments root, with forward slashes, so reports read the
        // same on Windows and Unix.
        string Display(string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
    }
}
