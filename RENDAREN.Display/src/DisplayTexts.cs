/*
 * Looks up the display tool's texts by key in the current UI culture, falling back to the key
 * itself when there is no entry. Format then fills placeholders using the current culture.
 */
using System.Globalization;
using System.Resources;

namespace RENDAREN.Display;

/// <summary>The display tool's user-visible texts (DisplayTexts.resx).</summary>
public static class DisplayTexts
{
    static readonly ResourceManager Manager = new("RENDAREN.Display.DisplayTexts", typeof(DisplayTexts).Assembly);

    public static string ToolName => Get("ToolName");

    public static string ToolDescription => Get("ToolDescription");

    public static string Get(string key) => Manager.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
