/*
 * Turns a JSON manifest of reference setting groups into a read-only audit report. Each group's
 * form-set GUID and question IDs are matched against the BIOS entries of the presentation model.
 * The report gives each group a status and variant details, plus SHA-256 fingerprints of the live
 * export, the offline export and the manifest. Saving is refused outright for a writable snapshot
 * or when any matched entry can apply.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
namespace RENDAREN.Firmware;
internal sealed record SetupReferenceGroup(
    string Id,
    string Description,
    Guid FormSet,
    ushort[] QuestionIds);

internal sealed record SetupReferenceManifest(
    string Device,
    string BiosVersion,
    SetupReferenceGroup[] Settings);

internal static class SetupReferenceAudit
{
    internal static void Save(
        SetupSnapshot snapshot,
        SetupPresentationModel model,
        string manifestPath,
        string output)
    {
        // Both write flags are checked before any file is read, so a writable snapshot produces no
        // output at all.
        if (snapshot.Access.WritesEnabled || snapshot.Access.BootManagerWritesEnabled)
            throw new InvalidOperationException(
                "Reference acceptance requires a read-only snapshot.");

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        // The same options serve reading and writing, so enums appear by name in both the manifest
        // and the report.
        options.Converters.Add(new JsonStringEnumConverter());
        // A manifest whose JSON is the literal null deserializes to null and is rejected here.
        var manifest = JsonSerializer.Deserialize<SetupReferenceManifest>(
            File.ReadAllText(manifestPath), options) ?? throw new InvalidDataException(
                "Reference manifest is empty.");
        // BIOS entries from every form are flattened once and reused for each reference group.
        var entries = model.Forms.SelectMany(form => form.Entries)
            .Where(entry => entry.Setting.Kind == SettingKind.Bios)
            .ToArray();
        var groups = manifest.Settings.Select(reference =>
        {
            // If Provenance is null, the GUID comparison is false and the question check never
            // runs. Grouping by setting Id keeps one entry per setting. For example, three matches
            // where two share an Id give two variants and the status DiscoveredVariants.
            var variants = entries.Where(entry =>
                    entry.Setting.Provenance?.FormSetGuid == reference.FormSet
                    && entry.Setting.Provenance.QuestionId is { } question
                    && reference.QuestionIds.Contains(question))
                .GroupBy(entry => entry.Setting.Id)
                .Select(group => group.First())
                .ToArray();
            // A single applicable variant in any group aborts the whole save before anything is
            // written.
            if (variants.Any(entry => entry.Setting.Capabilities.CanApply))
                throw new InvalidOperationException(
                    "Read-only reference exposes an apply capability.");
            return new
            {
                reference.Id,
                reference.Description,
                Status = variants.Length switch
                {
                    0 => "NotObservedInProvidedDefinitions",
                    1 => "Discovered",
                    _ => "DiscoveredVariants"
                },
                NvramCompatibility = "Unknown until independently bound to the installed machine; variants are not selected by prompt or photo.",
                Variants = variants.Select(entry =>
                {
                    var setting = entry.Setting;
                    // A failed read, or a cached value used after a failure, shows as "unknown"
                    // and leaves StoredDisplay null. StoredDisplay is also null when there is no
                    // current reading.
                    var unknown = setting.Current?.Method is
                        SettingReadMethod.Failed or SettingReadMethod.CachedAfterFailure;
                    return new
                    {
                        setting.Id,
                        setting.Prompt,
                        setting.Provenance,
                        setting.Storage,
                        DefinitionSource = entry.SourceFormSet?.DefinitionSource.ToString(),
                        setting.Options,
                        setting.Defaults,
                        CurrentDisplay = unknown ? "unknown" : setting.DisplayValue,
                        StoredDisplay = unknown || setting.Current is null
                            ? (string?)null : setting.DisplayValue,
                        setting.Current,
                        setting.State,
                        setting.Visibility,
                        setting.Capabilities.CanRead,
                        CanApplyAccordingToApp = false,
                        Installed = false,
                        setting.Capabilities.CanWrite,
                        setting.Capabilities.Reason
                    };
                }).ToArray()
            };
        }).ToArray();
        var saved = new
        {
            Schema = "rendaren.firmware.readonly-references/1",
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            manifest.Device,
            manifest.BiosVersion,
            ReadOnly = true,
            LiveExportSha256 = Hash(snapshot.ExportPath),
            OfflineExportSha256 = Hash(snapshot.OfflineExportPath),
            ManifestSha256 = Hash(manifestPath),
            Scope = "Photos and defaults are historical/definition evidence. Registration, installed-byte identity and hardware applicability are separate. No writes or BootNext preparation.",
            Settings = groups
        };
        // Any existing file at the output path is overwritten with the indented report.
        File.WriteAllText(output, JsonSerializer.Serialize(saved, options));
    }

    /// <summary>
    /// Yields null for a null or missing path, so the report records an absent file instead of
    /// throwing. Otherwise it holds the file name and the uppercase hex SHA-256 of the whole file,
    /// which is read fully into memory.
    /// </summary>
    internal static object? Hash(string? path) =>
        path is null || !File.Exists(path) ? null : new
        {
            FileName = Path.GetFileName(path),
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))
        };
}
