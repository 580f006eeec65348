/*
 * Stores per-user preferences as indented JSON, at the path in RENDAREN_SETTINGS_PATH if set,
 * otherwise under local application data. Load falls back to defaults when the file is missing,
 * null or unreadable, and those defaults take their theme from an optional distribution.json
 * beside the executable. Load also replaces two retired theme identifiers with "System". Save
 * writes a temporary file and then moves it over the real one.
 */
namespace RENDAREN.Core;

using System.Text.Json;

public sealed class UserSettings
{
    public string Theme { get; set; } = "System";
    public string Language { get; set; } = "";
    public bool SimpleMode { get; set; }

    public HashSet<string> Favorites { get; set; } = new();
    public HashSet<string> PinnedRecent { get; set; } = new();
    public Dictionary<string, DateTime> Recent { get; set; } = new();
    public List<ToolEntry> CustomTools { get; set; } = new();

    /// <summary>
    /// This is evaluated on each access, so changing the environment variable between Load and Save
    /// changes which file is written.
    /// </summary>
    static string FilePath =>
        Environment.GetEnvironmentVariable("RENDAREN_SETTINGS_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "settings.json");

    public static UserSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return CreateDistributionDefault();
            // A file containing only the JSON literal null deserializes to null and gets defaults.
            UserSettings s = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? CreateDistributionDefault();
            // An explicit "Theme": null in the file would leave Theme null, so the distribution
            // default is restored; this reads distribution.json a second time.
            s.Theme ??= CreateDistributionDefault().Theme;
            // These two identifiers are reset in any casing; every other theme string is kept.
            if (s.Theme.Equals("com.oem.rendaren.hardware.rog", StringComparison.OrdinalIgnoreCase)
                || s.Theme.Equals("com.example.rendaren.json-dark", StringComparison.OrdinalIgnoreCase))
                s.Theme = "System";
            return s;
        }
        // A corrupt settings file must not brick the app — fall back to defaults.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return CreateDistributionDefault(); }
    }

    /// <summary>
    /// Starts from the property initializers, with Theme "System", and replaces only Theme; any
    /// read or parse failure keeps "System".
    /// </summary>
    static UserSettings CreateDistributionDefault()
    {
        UserSettings settings = new UserSettings();
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "distribution.json");
            if (!File.Exists(path)) return settings;
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(path));
            // A defaultTheme that is a number, or a blank string such as "  ", is ignored.
            if (document.RootElement.TryGetProperty("defaultTheme", out JsonElement element)
                && element.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(element.GetString()))
                settings.Theme = element.GetString()!;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return settings;
    }

    /// <summary>
    /// Unlike Load, this lets IO and access exceptions reach the caller.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Moving the finished temp file with overwrite means an interrupted write leaves the
        // previous settings.json intact instead of half-written.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
