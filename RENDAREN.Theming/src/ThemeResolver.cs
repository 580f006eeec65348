/*
 * Turns a theme identifier into a ThemePalette. LoadActive chooses the identifier from an
 * environment variable, the settings file, the saved selection, a distribution file or the system
 * setting. Load maps the built-in light and dark names straight to palettes, rejects path-like ids
 * and otherwise searches ThemeDirectories for a matching theme file. Read parses that JSON, and
 * Parse overlays its colors, fills, glows, fonts and images onto a base palette. The helpers
 * Property, Text, ParseColor, Number and Fill do case-insensitive, type-checked lookups, so a
 * missing or mistyped value keeps its default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Drawing;
using Microsoft.Win32;

namespace RENDAREN.Theming;

public static class ThemeResolver
{
    /// <summary>
    /// The environment variable overrides the per-user location. ThemeDirectories and
    /// ThemeSelection derive their folders from this path, so changing it moves them as well.
    /// </summary>
    public static string SettingsPath => Environment.GetEnvironmentVariable("RENDAREN_SETTINGS_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "settings.json");

    public static ThemePalette LoadActive()
    {
        // The first non-null source wins. An empty environment variable is not null, so it hides
        // every later source and reaches Load, which returns the system-matched built-in palette
        // because the id is blank.
        var configured = Environment.GetEnvironmentVariable("RENDAREN_THEME_ID")
            ?? SettingsTheme()
            ?? (ThemeSelection.TryRead(out var selected) ? selected : null)
            ?? DistributionTheme() ?? "System";
        // Only the exact-case aliases Hell and Dunkel are mapped; other casings fall through to
        // Load's case-insensitive light and dark checks.
        configured = configured switch { "Hell" => "Light", "Dunkel" => "Dark", _ => configured };
        if (configured.Equals("System", StringComparison.OrdinalIgnoreCase))
            return SystemPrefersDark() ? ThemePalette.Dark : ThemePalette.Light;
        // For a named theme, the system preference still decides which built-in palette is used if
        // that theme cannot be found or read.
        return Load(configured, darkFallback: SystemPrefersDark());
    }

    /// <summary>
    /// Only a stored integer 0 for AppsUseLightTheme means dark. A non-Windows system, a missing
    /// value (the default 1 is returned), a non-integer value or one of the caught registry errors
    /// all report light.
    /// </summary>
    public static bool SystemPrefersDark()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
            "AppsUseLightTheme", 1) is int lightTheme && lightTheme == 0; }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// darkFallback selects the palette returned for a blank, path-like, unknown or unreadable
    /// theme. The light and dark ids match case-insensitively and ignore darkFallback.
    /// </summary>
    public static ThemePalette Load(string? themeId = null, string? baseDirectory = null, bool darkFallback = false)
    {
        var fallback = darkFallback ? ThemePalette.Dark : ThemePalette.Light;
        if (string.IsNullOrWhiteSpace(themeId)) return fallback;
        if (themeId.Equals("light", StringComparison.OrdinalIgnoreCase)) return ThemePalette.Light;
        if (themeId.Equals("dark", StringComparison.OrdinalIgnoreCase)) return ThemePalette.Dark;
        // Find uses the id as a folder name, so separators, colons and ".." are refused before any
        // path is built; for example "../x" returns the fallback.
        if (themeId.IndexOfAny(['/', '\\', ':']) >= 0 || themeId.Contains("..", StringComparison.Ordinal))
            return fallback;

        var path = Find(themeId, baseDirectory);
        return path is null ? fallback : Read(path, darkFallback);
    }

    /// <summary>
    /// The fallback is both Parse's base when the file has no baseTheme and the result when reading
    /// or parsing throws one of the caught exceptions.
    /// </summary>
    public static ThemePalette Read(string themeFile, bool darkFallback = false)
    {
        var fallback = darkFallback ? ThemePalette.Dark : ThemePalette.Light;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(themeFile));
            return Parse(document.RootElement, themeFile, fallback);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// With a baseDirectory, only its Themes subfolder is searched, or nothing if that folder is
    /// missing. Otherwise list order sets precedence for Find: the RENDAREN_THEMES_PATH folder, the
    /// Themes folder beside the settings file, the machine-wide folder, then Themes under the app
    /// base directory and each of its ancestors up to the root.
    /// </summary>
    public static IEnumerable<string> ThemeDirectories(string? baseDirectory = null)
    {
        if (baseDirectory is not null)
        {
            var scoped = Path.Combine(baseDirectory, "Themes");
            return Directory.Exists(scoped) ? [scoped] : [];
        }
        var directories = new List<string>();
        var configured = Environment.GetEnvironmentVariable("RENDAREN_THEMES_PATH");
        if (!string.IsNullOrWhiteSpace(configured)) directories.Add(configured);
        directories.Add(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!, "Themes"));
        directories.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Themes"));
        for (var directory = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
             directory is not null; directory = directory.Parent)
        {
            directories.Add(Path.Combine(directory.FullName, "Themes"));
            // An ancestor holding repositories.json also contributes its samples/Themes folder,
            // placed right after that ancestor's Themes.
            if (File.Exists(Path.Combine(directory.FullName, "repositories.json")))
                directories.Add(Path.Combine(directory.FullName, "samples", "Themes"));
        }
        // Duplicates are dropped case-insensitively and the first occurrence keeps its place. The
        // Exists filter runs lazily each time the sequence is enumerated.
        return directories.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists);
    }

    /// <summary>
    /// Within each directory, a subfolder named exactly as the id that contains theme.json wins.
    /// Otherwise the first theme whose declared id matches case-insensitively is used. Earlier
    /// directories take precedence over later ones.
    /// </summary>
    private static string? Find(string themeId, string? baseDirectory)
    {
        foreach (var directory in ThemeDirectories(baseDirectory))
        {
            var directPath = Path.Combine(directory, themeId, "theme.json");
            if (File.Exists(directPath)) return directPath;
            var theme = Themes(directory).FirstOrDefault(t => t.Id.Equals(themeId, StringComparison.OrdinalIgnoreCase));
            if (theme is not null) return theme.File;
        }
        return null;
    }

    /// <summary>
    /// TryAdd keeps the first theme seen for each id, compared case-insensitively, so earlier
    /// directories shadow later ones. The result is sorted by display name using current-culture,
    /// case-insensitive comparison.
    /// </summary>
    public static IReadOnlyList<ThemeFile> List(IEnumerable<string> directories)
    {
        var themes = new Dictionary<string, ThemeFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in directories.Where(Directory.Exists))
            foreach (var theme in Themes(directory)) themes.TryAdd(theme.Id, theme);
        var ordered = new List<ThemeFile>(); ordered.AddRange(themes.Values.OrderBy(t => t.Name,
            StringComparer.CurrentCultureIgnoreCase)); return ordered;
    }

    /// <summary>
    /// Candidates are theme.json inside each immediate subfolder, followed by every loose *.json
    /// file in the folder itself.
    /// </summary>
    private static List<ThemeFile> Themes(string directory)
    {
        var result = new List<ThemeFile>();
        string[] files;
        // A failure while listing the folder returns an empty list rather than propagating.
        try
        {
            files = Directory.EnumerateDirectories(directory)
                .Select(d => Path.Combine(d, "theme.json")).Where(File.Exists)
                .Concat(Directory.EnumerateFiles(directory, "*.json")).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return result; }
        foreach (var file in files)
        {
            // Files that cannot be read or parsed are skipped; other exception types still
            // propagate.
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(file));
                var root = document.RootElement;
                // JSON without a non-blank string id is ignored, so unrelated .json files in a
                // theme folder are not listed.
                if (root.ValueKind != JsonValueKind.Object
                    || !root.TryGetProperty("id", out var idElement)
                    || idElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(idElement.GetString())) continue;
                // The display name falls back to the id when it is absent, not a string, or blank.
                var name = root.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String
                    ? nameElement.GetString() : null;
                var dark = root.TryGetProperty("baseTheme", out var baseElement)
                    && baseElement.ValueKind == JsonValueKind.String
                    && string.Equals(baseElement.GetString(), "dark", StringComparison.OrdinalIgnoreCase);
                result.Add(new(idElement.GetString()!,
                    string.IsNullOrWhiteSpace(name) ? idElement.GetString()! : name!, file, dark));
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return result;
    }

    /// <summary>
    /// The base is the Dark palette when baseTheme is "dark" (any casing), Light for any other
    /// string, and the caller's fallback when baseTheme is absent or not a string. Each value is
    /// read with the base value as its default, so missing or invalid entries keep what the base
    /// had.
    /// </summary>
    private static ThemePalette Parse(JsonElement root, string path, ThemePalette fallback)
    {
        // Only the JSON literals true and false count; a string such as "true" yields the default.
        static bool Boolean(JsonElement obj, string name, bool fallbackValue) => Property(obj, name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallbackValue,
        };

        var baseTheme = Text(Property(root, "baseTheme"));
        var inheritsDark = baseTheme?.Equals("dark", StringComparison.OrdinalIgnoreCase) == true;
        var palette = baseTheme is null ? fallback : inheritsDark ? ThemePalette.Dark : ThemePalette.Light;
        var colors = Property(root, "colors");
        // "colors" takes precedence; "palette" is read only when "colors" is not an object.
        if (colors.ValueKind != JsonValueKind.Object) colors = Property(root, "palette");
        var appearance = Property(root, "appearance");
        var focus = Property(appearance, "focus");
        // appearance.cornerRadius beats root borderRadius, which beats the base radius. For
        // example, borderRadius 8 with no appearance value gives 8, and it is clamped to 0–64
        // where it is used.
        var radius = Number(appearance, "cornerRadius", Number(root, "borderRadius", palette.CornerRadius));
        Color C(string key, Color def) => ParseColor(Property(colors, key), def);
        var components = Property(root, "components");
        var button = Property(components, "button");
        var buttonHover = Property(button, "hover");
        var buttonPressed = Property(button, "pressed");
        var buttonDisabled = Property(button, "disabled");
        var hover = Property(buttonHover, "background");
        var pressed = Property(buttonPressed, "background");
        var disabled = Property(buttonDisabled, "background");
        var font = Property(root, "font");
        var fontScale = Number(font, "scale", 1);
        // ToArray copies the base chart colors before they are changed. Key chartN replaces entry
        // N-1, so chart1 sets index 0. The base array's length fixes how many keys are read, so
        // chart keys beyond it are ignored.
        var chart = palette.Chart.ToArray();
        for (var index = 0; index < chart.Length; index++)
            chart[index] = C($"chart{index + 1}", chart[index]);

        // Strength is clamped to 0–1 and blur is floored at 0. A missing color uses the caller's
        // fallback accent, not the accent of the palette chosen from baseTheme.
        GlowStyle? Glow(JsonElement json)
        {
            if (json.ValueKind != JsonValueKind.Object) return null;
            return new(Math.Clamp(Number(json, "strength", 0), 0, 1), ParseColor(Property(json, "color"), fallback.Accent),
                Math.Max(0, Number(json, "blur", 0)));
        }

        // The corner radius defaults to the theme radius and is clamped to 0–64. The fourth and
        // sixth constructor arguments are always null here. Text and border stay null when absent
        // or unparseable, because ParseColor returns Color.Empty as the failure marker.
        ControlStyle? Control(string name)
        {
            var input = Property(components, name);
            if (input.ValueKind != JsonValueKind.Object) return null;
            static Color? OptionalColor(string key, JsonElement input)
            {
                var color = ParseColor(Property(input, key), Color.Empty);
                return color == Color.Empty ? null : color;
            }
            return new((int)Math.Clamp(Number(input, "cornerRadius", radius), 0, 64), Fill(Property(input, "background")),
                Fill(Property(Property(input, "hover"), "background")), null,
                Fill(Property(Property(input, "disabled"), "background")), null) {
                Text = OptionalColor("text", input), Border = OptionalColor("border", input)
            };
        }

        // Returns null unless components.devicePanel is an object; otherwise the background is
        // read as a fill and each optional color is null when missing or invalid.
        DevicePanelStyle? DeviceStyle()
        {
            var panel = Property(components, "devicePanel");
            if (panel.ValueKind != JsonValueKind.Object) return null;
            Color? Optional(string key)
            {
                var color = ParseColor(Property(panel, key), Color.Empty);
                return color == Color.Empty ? null : color;
            }
            return new(Fill(Property(panel, "background")), Optional("border"), Optional("text"),
                Optional("muted"), Optional("highlight"));
        }

        // The button's hover glow comes from components.button.hover.glow, separate from the
        // appearance-wide glow.
        var hoverGlow = Glow(Property(buttonHover, "glow"));
        // The with expression copies the base and replaces only the listed members. Accent reads
        // the "link" key. The corner radius is truncated by the int cast, so 6.7 becomes 6. Focus
        // opacity defaults to 0.22 and is clamped to 0–1. IsDark follows baseTheme only when
        // baseTheme is given. A font scale outside 0.75–1.5 resets to 1, so 2 becomes 1. Image
        // paths resolve relative to the theme file.
        return palette with
        {
            Canvas = C("canvas", palette.Canvas), Surface = C("surface", palette.Surface), Raised = C("raised", palette.Raised),
            Text = C("text", palette.Text), Muted = C("muted", palette.Muted), Accent = C("link", palette.Accent),
            Selection = C("selection", palette.Selection), Border = C("border", palette.Border), Header = C("header", palette.Header),
            Success = C("success", palette.Success), Warning = C("warning", palette.Warning), Danger = C("danger", palette.Danger),
            Info = C("info", palette.Info), Chart = chart, CornerRadius = (int)Math.Clamp(radius, 0, 64),
            Focus = new(Fill(Property(focus, "background")), Math.Clamp(Number(focus, "opacity", .22f), 0, 1),
                Fill(Property(focus, "color")), Math.Max(0, Number(focus, "width", 0))),
            Glow = Glow(Property(appearance, "glow")),
            Button = button.ValueKind != JsonValueKind.Object ? null : new(
                (int)Math.Clamp(Number(button, "cornerRadius", radius), 0, 64),
                Fill(Property(button, "background")), Fill(hover), Fill(pressed), Fill(disabled), hoverGlow),
            DevicePanel = DeviceStyle(),
            IsDark = baseTheme is null ? palette.IsDark : inheritsDark,
            ClassicRendering = Boolean(root, "classicRendering", false),
            FontFamily = Text(Property(font, "family")) ?? palette.FontFamily,
            FontScale = fontScale is >= 0.75f and <= 1.5f ? fontScale : 1,
            Background = Image(path, Text(Property(root, "background"))),
            FormBackground = Image(path, Text(Property(root, "formBackground"))),
            Logo = Image(path, Text(Property(root, "logo"))),
            StretchBackground = Boolean(root, "stretchBackground", true),
            BackgroundInHeaders = Boolean(root, "backgroundInHeaders", true),
            FirmwareSetup = Firmware(Property(root, "firmwareSetup")),
            ToggleSwitches = string.Equals(Text(Property(Property(components, "checkBox"), "style")), "toggle", StringComparison.OrdinalIgnoreCase),
            TextBox = Control("textbox"), Dropdown = Control("dropdown"),
        };
    }

    /// <summary>
    /// A name that is rooted, escapes the theme file's folder after normalization (for example
    /// ../x.png), lacks a .png extension, is missing, or is larger than 16 MiB yields null. Read
    /// errors also yield null.
    /// </summary>
    private static byte[]? Image(string themeFile, string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || Path.IsPathRooted(name)) return null;
        var directory = Path.GetDirectoryName(Path.GetFullPath(themeFile))!;
        var path = Path.GetFullPath(Path.Combine(directory, name));
        // Appending the separator means a sibling folder whose name merely begins with the same
        // text fails the prefix check.
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
        try { return new FileInfo(path).Length > 16 * 1024 * 1024 ? null : File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? SettingsTheme() => SettingsString(SettingsPath, "Theme");
    /// <summary>
    /// The distribution default is read from distribution.json in the application base directory.
    /// </summary>
    private static string? DistributionTheme() => SettingsString(Path.Combine(AppContext.BaseDirectory, "distribution.json"), "defaultTheme");

    /// <summary>
    /// Returns the first top-level property whose name matches case-insensitively and whose value
    /// is a non-blank string; a blank or non-string match is skipped, so a later duplicate can
    /// still match. A null or missing file, a non-object root, or a caught read or parse error
    /// gives null.
    /// </summary>
    public static string? SettingsString(string? file, string name)
    {
        try
        {
            if (file is null || !File.Exists(file)) return null;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var item in document.RootElement.EnumerateObject())
                if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                    item.Value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.Value.GetString()))
                    return item.Value.GetString();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { }
        return null;
    }

    /// <summary>
    /// A valid Language setting becomes the UI culture of the current thread and the default for
    /// new threads. An unknown culture name is ignored and leaves both unchanged.
    /// </summary>
    public static void ApplyLanguage()
    {
        var language = SettingsString(SettingsPath, "Language");
        if (string.IsNullOrWhiteSpace(language)) return;
        try
        {
            var culture = CultureInfo.GetCultureInfo(language);
            CultureInfo.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
        catch (CultureNotFoundException) { }
    }

    /// <summary>
    /// Returns the first property whose name matches case-insensitively. A non-object input or a
    /// missing name returns default, whose ValueKind is Undefined, so chained lookups through
    /// missing levels simply yield Undefined again.
    /// </summary>
    internal static JsonElement Property(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object) return default;
        foreach (var property in element.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return default;
    }

    internal static string? Text(JsonElement element) => element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// Only strings of length 7 or 9 that begin with # reach ColorTranslator.FromHtml. Any other
    /// shape, and any conversion error, returns the default.
    /// </summary>
    internal static Color ParseColor(JsonElement element, Color defaultColor)
    {
        var text = Text(element);
        if (text is null || text.Length is not (7 or 9) || text[0] != '#') return defaultColor;
        try { return ColorTranslator.FromHtml(text); }
        catch (Exception ex) when (ex is ArgumentException or FormatException) { return defaultColor; }
    }

    /// <summary>
    /// Only finite JSON numbers are accepted. A value too large for float falls back, whether the
    /// conversion fails or produces infinity.
    /// </summary>
    internal static float Number(JsonElement obj, string name, float fallbackValue)
    {
        var element = Property(obj, name);
        return element.ValueKind == JsonValueKind.Number && element.TryGetSingle(out var value)
            && float.IsFinite(value) ? value : fallbackValue;
    }

    /// <summary>
    /// A string gives a solid fill, and an invalid color becomes transparent. An object gives a
    /// gradient only with at least two stops, the first at exactly 0, the last at exactly 1 and
    /// positions strictly increasing: [0, .5, 1] passes, while [0, 1, 1] and [.1, 1] fail. A stop
    /// without a numeric position reads as -1 and fails the check. The angle defaults to 0.
    /// </summary>
    internal static ColorFill? Fill(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
            return new(ParseColor(value, Color.Transparent), 0, null);
        if (value.ValueKind != JsonValueKind.Object) return null;
        var stopsElement = Property(value, "stops");
        if (stopsElement.ValueKind == JsonValueKind.Array)
        {
            var stops = stopsElement.EnumerateArray().Select(stop => new GradientStop(
                Number(stop, "position", -1), ParseColor(Property(stop, "color"), Color.Transparent))).ToArray();
            if (stops.Length >= 2 && stops[0].Position == 0 && stops[^1].Position == 1 &&
                stops.Zip(stops.Skip(1)).All(pair => pair.First.Position < pair.Second.Position))
                return new(null, Number(value, "angle", 0), stops);
        }
        return null;
    }

    /// <summary>
    /// Keeps every property whose value parses as a color. Names compare case-insensitively, so a
    /// later duplicate overwrites an earlier one. An object with no valid colors gives an empty
    /// map; a non-object gives null.
    /// </summary>
    internal static IReadOnlyDictionary<string, Color>? Firmware(JsonElement section)
    {
        if (section.ValueKind != JsonValueKind.Object) return null;
        var result = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in section.EnumerateObject())
        {
            var color = ParseColor(item.Value, Color.Empty);
            if (color != Color.Empty) result[item.Name] = color;
        }
        return result;
    }
}
