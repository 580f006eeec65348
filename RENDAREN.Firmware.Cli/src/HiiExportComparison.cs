/*
 * Compares an HII export read from running firmware with one taken from an offline image. Each
 * package list is reduced to a summary: its GUID, a SHA-256 of its package stream, the formset
 * GUIDs it holds, question signatures and per-forms-package hashes. The two sides' summaries are
 * then merged by formset GUID to find questions and payload hashes seen on only one side. The
 * path-based Compare reads and hashes both files, parses them with UefiHiiExportReader and passes
 * the results to the model-based Compare. BuildCoverage derives counts from the summaries, and
 * Save writes the finished report as indented JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Cli;

/// <summary>Conservative comparison of a running-firmware HII export with an offline image export.</summary>
public static class HiiExportComparison
{
    /// <summary>
    /// UnmatchedLivePackages and UnmatchedImagePackages hold "guid:sha256" identities of package
    /// lists whose exact bytes were not found on the other side.
    /// </summary>
    public sealed record Report(string LiveSha256, string ImageSha256, int LivePackageLists,
        int ImagePackageLists, PackageListSummary[] Live, PackageListSummary[] Image,
        FormSetDifference[] FormSets, string[] UnmatchedLivePackages, string[] UnmatchedImagePackages,
        string[] Notes, CoverageSummary LiveCoverage, CoverageSummary ImageCoverage);
    /// <summary>
    /// Each Questions entry begins with "formsetGuid|" and each FormsPayloadHashes entry is
    /// "formsetGuid|sha256". Compare later splits on these prefixes to group the data by formset.
    /// </summary>
    public sealed record PackageListSummary(string Guid, string Sha256, int Bytes, int FormsPackages,
        int StringPackages, string[] FormSets, string[] Questions, string[] FormsPayloadHashes,
        FormsContent[] FormsContent, string[] ParseErrors);
    public sealed record FormsContent(string Sha256, int Questions, int OneOfOptions);
    /// <summary>
    /// Duplicate counts are the total minus the distinct count. The Raw* sums count every
    /// observation, while the UniquePayload* sums count each distinct forms-package hash only once.
    /// </summary>
    public sealed record CoverageSummary(int PackageLists, int DuplicatePackageLists, int FormsPackages,
        int DuplicateFormsPackages, int RawQuestionOpcodes, int UniquePayloadQuestionOpcodes,
        int UniqueQuestionSignatures, int RawOneOfOptionOpcodes, int UniquePayloadOneOfOptionOpcodes,
        int FormSets);
    /// <summary>
    /// Status is one of ImageOnly, LiveOnly, Same or Changed, as chosen in Compare.
    /// </summary>
    public sealed record FormSetDifference(string Guid, string Status, string[] LiveQuestions,
        string[] ImageQuestions, string[] OnlyLive, string[] OnlyImage,
        string[] LiveFormsPayloadHashes, string[] ImageFormsPayloadHashes);

    public static Report Compare(string livePath, string imagePath)
    {
        // The SHA-256 covers the whole file as read, before any parsing.
        byte[] liveBytes = File.ReadAllBytes(Path.GetFullPath(livePath));
        byte[] imageBytes = File.ReadAllBytes(Path.GetFullPath(imagePath));
        return Compare(
            UefiHiiExportReader.Read(liveBytes),
            UefiHiiExportReader.Read(imageBytes),
            Convert.ToHexString(SHA256.HashData(liveBytes)),
            Convert.ToHexString(SHA256.HashData(imageBytes)));
    }

    /// <summary>
    /// The hash strings default to empty when the caller already holds parsed exports and has no
    /// file bytes to hash.
    /// </summary>
    public static Report Compare(UefiHiiExport live, UefiHiiExport image, string liveSha256 = "", string imageSha256 = "")
    {
        PackageListSummary[] liveLists = live.PackageLists.Select(Summarize).ToArray();
        PackageListSummary[] imageLists = image.PackageLists.Select(Summarize).ToArray();
        // A list's identity is its GUID plus its content hash, so repeated byte-identical lists
        // collapse into one identity here.
        string[] liveListIdentities = liveLists.Select(x => x.Guid + ":" + x.Sha256).Distinct().ToArray();
        string[] imageListIdentities = imageLists.Select(x => x.Guid + ":" + x.Sha256).Distinct().ToArray();

        // Merges the question signatures of every list into one set per formset GUID, with the
        // formset prefix removed. For example, "G|form:0001|id:0002|…" is stored under G as
        // "form:0001|id:0002|…".
        Dictionary<string, HashSet<string>> FormSets(IEnumerable<PackageListSummary> lists)
        {
            Dictionary<string, HashSet<string>> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (PackageListSummary list in lists)
            {
                foreach (string form in list.FormSets)
                {
                    if (!result.TryGetValue(form, out HashSet<string>? set)) result.Add(form, set = new(StringComparer.Ordinal));
                    string prefix = form + "|";
                    foreach (string question in list.Questions.Where(q => q.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))) set.Add(question[prefix.Length..]);
                }
            }
            return result;
        }

        // Builds a map from formset GUID to forms-package hashes by splitting each entry at its
        // first '|'. Entries without a '|' are skipped. A package holding several formsets places
        // its hash under each of them.
        Dictionary<string, HashSet<string>> PayloadHashes(IEnumerable<PackageListSummary> lists)
        {
            Dictionary<string, HashSet<string>> result = new(StringComparer.OrdinalIgnoreCase);
            foreach (PackageListSummary list in lists)
                foreach (string value in list.FormsPayloadHashes)
                {
                    int split = value.IndexOf('|');
                    if (split < 0) continue;
                    string guid = value[..split];
                    if (!result.TryGetValue(guid, out HashSet<string>? hashes)) result.Add(guid, hashes = new(StringComparer.OrdinalIgnoreCase));
                    hashes.Add(value[(split + 1)..]);
                }
            return result;
        }

        HashSet<string> liveSet = liveListIdentities.ToHashSet(StringComparer.OrdinalIgnoreCase);
        HashSet<string> imageSet = imageListIdentities.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, HashSet<string>> liveFormsHashes = PayloadHashes(liveLists);
        Dictionary<string, HashSet<string>> imageFormsHashes = PayloadHashes(imageLists);
        Dictionary<string, HashSet<string>> liveForms = FormSets(liveLists);
        Dictionary<string, HashSet<string>> imageForms = FormSets(imageLists);

        // Walks the union of formset GUIDs from both sides in case-insensitive sorted order.
        FormSetDifference[] forms = liveForms.Keys.Concat(imageForms.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                bool hasLive = liveForms.TryGetValue(g, out HashSet<string>? liveQuestions);
                bool hasImage = imageForms.TryGetValue(g, out HashSet<string>? imageQuestions);
                // A side that lacks the formset is treated as an empty set so Except works. The
                // hasLive and hasImage flags still decide the status.
                liveQuestions ??= [];
                imageQuestions ??= [];
                string[] onlyLive = liveQuestions.Except(imageQuestions, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                string[] onlyImage = imageQuestions.Except(liveQuestions, StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                string[] leftHashes = liveFormsHashes.TryGetValue(g, out HashSet<string>? lh) ? lh.OrderBy(x => x).ToArray() : [];
                string[] rightHashes = imageFormsHashes.TryGetValue(g, out HashSet<string>? ih) ? ih.OrderBy(x => x).ToArray() : [];
                // Both hash lists are sorted before SequenceEqual, so the result depends only on
                // set contents and not on order.
                bool hashesChanged = !leftHashes.SequenceEqual(rightHashes, StringComparer.OrdinalIgnoreCase);
                // Suppose a formset appears on both sides with identical questions, but one
                // forms-package hash appears only live. Then hashesChanged is true and the status
                // becomes "Changed".
                string status = !hasLive ? "ImageOnly" : !hasImage ? "LiveOnly"
                    : onlyLive.Length == 0 && onlyImage.Length == 0 && !hashesChanged ? "Same" : "Changed";
                return new FormSetDifference(g, status, liveQuestions.OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                    imageQuestions.OrderBy(x => x, StringComparer.Ordinal).ToArray(), onlyLive, onlyImage, leftHashes, rightHashes);
            }).ToArray();

        // A package list whose GUID matches on both sides but whose bytes differ shows up in both
        // unmatched arrays.
        return new Report(liveSha256, imageSha256, liveLists.Length, imageLists.Length, liveLists, imageLists,
            forms, liveListIdentities.Where(x => !imageSet.Contains(x)).OrderBy(x => x).ToArray(),
            imageListIdentities.Where(x => !liveSet.Contains(x)).OrderBy(x => x).ToArray(),
            new[] { "Live HII package lists are registered at boot; offline image HII evidence is not guaranteed exhaustive.",
                "Package list hashes may differ solely because of strings, language packs, or runtime patching.",
                "Structural comparisons use formset GUID, question ID/form/varstore/type/offset/flags and raw forms-package hashes; they do not trust localized prompt text.",
                "A forms-package hash may cover several formsets, so changes in shared package payloads conservatively flag all associated formsets.",
                "Live-only questions do not prove the offline image lacks their binary IFR; its extractor may have missed nested/driver streams.",
                "Image-only questions are not proof of a supported or writable BIOS setting. No firmware writes are attempted.",
                "ONE_OF_OPTION entries are choices inside questions, not independent writable BIOS settings.",
                "Counts distinguish raw observations from exact repeated IFR forms payload hashes; different builds can still duplicate equivalent questions." },
            BuildCoverage(liveLists), BuildCoverage(imageLists));
    }

    /// <summary>
    /// Suppose two lists each contain a forms package with the same hash and 10 questions. That
    /// gives FormsPackages 2, DuplicateFormsPackages 1, RawQuestionOpcodes 20 and
    /// UniquePayloadQuestionOpcodes 10.
    /// </summary>
    private static CoverageSummary BuildCoverage(PackageListSummary[] lists)
    {
        FormsContent[] raw = lists.SelectMany(x => x.FormsContent).ToArray();
        FormsContent[] unique = raw.DistinctBy(x => x.Sha256, StringComparer.OrdinalIgnoreCase).ToArray();
        // DuplicatePackageLists counts lists whose GUID and content hash both repeat an earlier
        // list.
        return new CoverageSummary(lists.Length,
            lists.Length - lists.DistinctBy(x => x.Guid + ":" + x.Sha256, StringComparer.OrdinalIgnoreCase).Count(),
            raw.Length, raw.Length - unique.Length,
            raw.Sum(x => x.Questions), unique.Sum(x => x.Questions),
            lists.SelectMany(x => x.Questions).Distinct(StringComparer.Ordinal).Count(),
            raw.Sum(x => x.OneOfOptions), unique.Sum(x => x.OneOfOptions),
            lists.SelectMany(x => x.FormSets).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    /// <summary>
    /// Only these four IFR element types yield question fields. Every other element returns null
    /// and is not counted as a question.
    /// </summary>
    private static (ushort QuestionId, ushort VarStoreId, ushort VarStoreInfo, byte Flags)? QuestionFields(IfrElement element) => element switch
    {
        IfrQuestion x => (x.QuestionId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
        IfrNumericQuestion x => (x.QuestionId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
        IfrCheckboxQuestion x => (x.QuestionId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
        IfrReferenceQuestion x => (x.QuestionId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
        _ => null,
    };

    /// <summary>
    /// Parse failures of the three caught exception types are recorded in ParseErrors instead of
    /// being thrown. Data gathered before a failure stays in the summary.
    /// </summary>
    private static PackageListSummary Summarize(UefiHiiPackageList list)
    {
        string guid = list.Guid.ToString("D");
        string hash = Convert.ToHexString(SHA256.HashData(list.PackageStream));
        HashSet<string> formSets = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> questions = new(StringComparer.Ordinal);
        HashSet<string> formsHashes = new(StringComparer.OrdinalIgnoreCase);
        List<FormsContent> formsContent = new();
        List<string> errors = new();
        int forms = 0, strings = 0;
        try
        {
            foreach (HiiPackage package in HiiPackageListParser.ParsePackages(list.PackageStream))
            {
                // String packages are only counted. Package types other than String and Forms are
                // ignored.
                if (package.Header.Type == HiiPackageType.String) { strings++; continue; }
                if (package.Header.Type != HiiPackageType.Forms) continue;
                forms++;
                // The hash covers the package's Data, and the same value is paired with every
                // formset found inside the package.
                string sha = Convert.ToHexString(SHA256.HashData(package.Data));
                try
                {
                    // The formset and form context resets for each forms package. Questions
                    // decoded before any formset opcode are still counted in packageQuestions, but
                    // they get no signature.
                    string currentSet = ""; ushort currentForm = 0; int packageQuestions = 0; int packageOneOfOptions = 0;
                    foreach (IfrElement element in IfrSemanticDecoder.Decode(IfrParser.Parse(package.Data)))
                    {
                        if (element is IfrFormSet set)
                        {
                            // Starting a new formset resets the form ID, so a question before the
                            // formset's first form is recorded under form 0000.
                            currentSet = set.Guid.ToString("D"); currentForm = 0;
                            formSets.Add(currentSet); formsHashes.Add(currentSet + "|" + sha);
                            continue;
                        }
                        if (element is IfrForm form) { currentForm = form.FormId; continue; }
                        if (element is IfrOneOfOption) { packageOneOfOptions++; continue; }
                        var fields = QuestionFields(element); if (fields is null) continue;
                        packageQuestions++;
                        // The signature is built from formset, form, question ID, element type,
                        // varstore, varstore info and flags, and it leaves out prompt text. An
                        // example is "G|form:0001|id:0010|kind:…|store:0001|info:0004|flags:00".
                        if (currentSet.Length != 0)
                            questions.Add($"{currentSet}|form:{currentForm:X4}|id:{fields.Value.QuestionId:X4}|kind:{element.Type}|store:{fields.Value.VarStoreId:X4}|info:{fields.Value.VarStoreInfo:X4}|flags:{fields.Value.Flags:X2}");
                    }
                    // FormsContent is added only when decoding finishes. A package that fails
                    // still counts in forms but adds nothing to the coverage sums.
                    formsContent.Add(new FormsContent(sha, packageQuestions, packageOneOfOptions));
                }
                catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException)
                { errors.Add($"Forms package at offset 0x{package.Offset:X}: {ex.Message}"); }
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or NotSupportedException)
        { errors.Add("HII package list: " + ex.Message); }
        // Package counts, formsets and questions are sorted so that the output is stable across
        // runs.
        return new PackageListSummary(guid, hash, list.PackageStream.Length, forms, strings,
            formSets.OrderBy(x => x).ToArray(), questions.OrderBy(x => x).ToArray(), formsHashes.OrderBy(x => x).ToArray(), formsContent.ToArray(), errors.ToArray());
    }

    public static void Save(Report report, string path)
    {
        string full = Path.GetFullPath(path);
        // The target directory is created if needed before the file is written, and an existing
        // file is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }
}
