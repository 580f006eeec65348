/*
 * Stores the chosen theme id in active-theme.json beside the settings file. TryRead applies the
 * same path-character rules that Save enforces and falls back to light; Save writes through a
 * temporary file that is then moved over the target.
 */
using System;
using System.IO;
using System.Text.Json;

namespace RENDAREN.Theming;

public static class ThemeSelection
{
    private static string Folder => Path.GetDirectoryName(Path.GetFullPath(ThemeResolver.SettingsPath))!;
    private static string SelectionPath => Path.Combine(Folder, "active-theme.json");

    public static string Read() => TryRead(out var themeId) ? themeId : "light";
    /// <summary>
    /// themeId is light on every false return. A missing file, a non-object root, a missing or
    /// non-string themeId, a blank or path-like value, or a caught error all return false.
    /// </summary>
    public static bool TryRead(out string themeId)
    {
        themeId = "light";
        try
        {
            if (!File.Exists(SelectionPath)) return false;
            using var document = JsonDocument.Parse(File.ReadAllText(SelectionPath));
            var selected = document.RootElement.GetProperty("themeId").GetString();
            if (string.IsNullOrWhiteSpace(selected) || selected.IndexOfAny(['/', '\\', ':']) >= 0 || selected.Contains("..", StringComparison.Ordinal)) return false;
            themeId = selected;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or System.Collections.Generic.KeyNotFoundException) { return false; }
    }
    /// <summary>
    /// Rejects, with ArgumentException, the same ids TryRead refuses. The selection file is
    /// replaced only after the full content is written to a uniquely named temporary file, and the
    /// finally block deletes that file if the write or the move failed.
    /// </summary>
    public static void Save(string themeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(themeId);
        if (themeId.IndexOfAny(['/', '\\', ':']) >= 0 || themeId.Contains("..", StringComparison.Ordinal))
            throw new ArgumentException("Theme identifier is not safe.", nameof(themeId));
        Directory.CreateDirectory(Folder);
        var temp = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".tmp");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(new { themeId })); File.Move(temp, SelectionPath, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
