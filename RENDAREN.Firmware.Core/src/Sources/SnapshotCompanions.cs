/*
 * Reads optional JSON companions kept beside an export folder: hii-origin.json names the firmware
 * image an export came from, and ami-menu.json lists the top-level menu tabs. Both readers answer
 * null or an empty list for a null folder, a missing file or malformed content.
 * IFirmwareSettingSource is the shape of setting sources other than HII.
 */
using System.Text.Json;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>hii-origin.json beside an export made from a firmware image: {"SourceFile": …, "FirmwareVersion": …}.</summary>
public sealed record OfflineImageOrigin(string SourceFile, string? FirmwareVersion)
{
    public const string FileName = "hii-origin.json";

    public static OfflineImageOrigin? TryRead(string? directory)
    {
        var path = directory is null ? null : Path.Combine(directory, FileName);
        if (path is null || !File.Exists(path)) return null;
        try
        {
            // Property names match without regard to case. A JSON null or a blank SourceFile
            // counts as no origin. Only JSON errors are caught, so a failing file read still
            // throws.
            var origin = JsonSerializer.Deserialize<OfflineImageOrigin>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return string.IsNullOrWhiteSpace(origin?.SourceFile) ? null : origin;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True when the image's version is the installed firmware's version (compared without case and surrounding blanks).</summary>
    public static bool MatchesInstalled(string? imageVersion, string? installedVersion) =>
        !string.IsNullOrWhiteSpace(imageVersion) && !string.IsNullOrWhiteSpace(installedVersion)
        && string.Equals(imageVersion!.Trim(), installedVersion!.Trim(), StringComparison.OrdinalIgnoreCase);
}

public sealed record AmiMenuTabReference(Guid FormSetGuid, ushort FormId, string? Title);

/// <summary>The top-level menu tabs of an ami-menu.json report (report.topLevelMenu: formSetGuid, formId, title) in the given folder.</summary>
public static class AmiMenuFile
{
    public const string FileName = "ami-menu.json";

    public static IReadOnlyList<AmiMenuTabReference> TryRead(string? directory)
    {
        var path = directory is null ? null : Path.Combine(directory, FileName);
        if (path is null || !File.Exists(path)) return [];
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            // report must be an object and topLevelMenu an array; otherwise there are no tabs.
            if (Property(document.RootElement, "report") is not { ValueKind: JsonValueKind.Object } report
                || Property(report, "topLevelMenu") is not { ValueKind: JsonValueKind.Array } menu) return [];
            // Entries without a parseable formSetGuid or a numeric formId are skipped, and title
            // is optional. A formId outside 0–65535, or a formSetGuid or title that is not a
            // string, throws inside the query, and the catch below then returns no tabs at all.
            return menu.EnumerateArray()
                .Where(x => Property(x, "formSetGuid")?.GetString() is { } g && Guid.TryParse(g, out _) && Property(x, "formId")?.ValueKind == JsonValueKind.Number)
                .Select(x => new AmiMenuTabReference(Guid.Parse(Property(x, "formSetGuid")!.Value.GetString()!), Property(x, "formId")!.Value.GetUInt16(),
                    Property(x, "title")?.GetString()))
                .ToArray();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// Member lookup ignores case. With duplicate names the first one wins, and a missing member or
    /// a non-object element gives null.
    /// </summary>
    private static JsonElement? Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
            ? element.EnumerateObject().Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)).Select(x => (JsonElement?)x.Value).FirstOrDefault()
            : null;
}

/// <summary>A source of firmware settings beside HII (an OEM tool, a platform interface, a management endpoint).</summary>
public interface IFirmwareSettingSource
{
    string Name { get; }
    IReadOnlyList<EffectiveSetting> ReadSettings();
}
