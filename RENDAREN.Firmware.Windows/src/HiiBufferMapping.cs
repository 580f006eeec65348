using System.Text.Json;

namespace RENDAREN.Firmware.Windows;

/// <summary>Explicit value-type to firmware-owned provider/interface mapping.</summary>
public sealed record HiiBufferProviderOption(ulong Value, string ProviderValue);

/// <summary>
/// Describes one verified IFR storage location and the provider symbol required to
/// perform an interface-authorized write. Offset and width are always explicit:
/// no IFR or WMI value text is interpreted as a firmware write command.
/// </summary>
public sealed record HiiBufferProviderMapping
{
    public required Guid FormSetGuid { get; init; }

    public required Guid StoreGuid { get; init; }

    public required ushort VarStoreId { get; init; }

    public required int Offset { get; init; }

    public required int Width { get; init; }

    public int? BitOffset { get; init; }

    public int? BitWidth { get; init; }

    public ushort? QuestionId { get; init; }

    public required string ProviderKey { get; init; }

    public IReadOnlyList<HiiBufferProviderOption> Options { get; init; } =
        Array.Empty<HiiBufferProviderOption>();
}

/// <summary>Loads explicit mappings without inferring a missing location or provider.</summary>
public static class HiiBufferMappingFile
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    public static IReadOnlyList<HiiBufferProviderMapping> Load(string path)
    {
        string full = Path.GetFullPath(path);
        if (!File.Exists(full))
            throw new FileNotFoundException("HII buffer mapping file not found.", full);
        return JsonSerializer.Deserialize<HiiBufferProviderMapping[]>(
            File.ReadAllText(full), Json) ?? Array.Empty<HiiBufferProviderMapping>();
    }
}
