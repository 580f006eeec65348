/*
 * Describes how HII name/value questions map to OS provider keys and their option values, and
 * loads those mappings from a JSON array file. Load turns the path into a full path and throws
 * FileNotFoundException when the file is missing. The JSON is read with case-insensitive property
 * names, comments skipped and trailing commas allowed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

public sealed record HiiNameValueProviderMapping
{
    public required Guid FormSetGuid { get; init; }
    public required Guid StoreGuid { get; init; }
    public required ushort VarStoreId { get; init; }
    public required ushort NameStringId { get; init; }
    public required ushort QuestionId { get; init; }
    public required string ProviderKey { get; init; }
    public IReadOnlyList<HiiNameValueProviderOption> Options { get; init; } = [];
}


public sealed record HiiNameValueProviderOption(ulong Value, string ProviderValue);

public static class HiiNameValueMappingFile
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    public static IReadOnlyList<HiiNameValueProviderMapping> Load(string path)
    {
        var full = Path.GetFullPath(path);
        if (!File.Exists(full)) throw new FileNotFoundException("HII name/value mapping file not found.", full);
        // A file holding the JSON literal null deserializes to null and becomes an empty list
        // rather than an error.
        var parsed = JsonSerializer.Deserialize<HiiNameValueProviderMapping[]>(File.ReadAllText(full), Json);
        return parsed ?? [];
    }
}
