/*
 * Switches the app's UI culture to a chosen language code, lists the languages that have satellite
 * resource folders beside the executable, and produces display names and localized strings. The
 * first Apply call captures the starting UI culture, so an empty or unknown code can later fall
 * back to it.
 */
using System.Globalization;

namespace RENDAREN.App;

internal static class Localization
{
    private static CultureInfo? windows;

    public static CultureInfo Windows => windows ?? CultureInfo.CurrentUICulture;

    public static void Apply(string language)
    {
        // Must run before the culture is overwritten, or the fallback would become a previously
        // applied language.
        windows ??= CultureInfo.CurrentUICulture;
        var culture = Culture(language) ?? windows;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
    }

    public static IReadOnlyList<(string Value, string Display)> Choices()
    {
        // A subfolder counts only if it holds the resource assembly and its name parses as a
        // culture.
        var installed = Directory.EnumerateDirectories(AppContext.BaseDirectory)
            .Select(Path.GetFileName).OfType<string>()
            .Where(name => File.Exists(Path.Combine(AppContext.BaseDirectory, name, "RENDAREN.App.resources.dll")))
            .Select(Culture).OfType<CultureInfo>();

        // The empty value means following Windows and stays first; English is offered even without
        // a folder.
        var choices = new List<(string Value, string Display)> { ("", Name("")) };
        choices.AddRange(installed.Prepend(CultureInfo.GetCultureInfo("en")).DistinctBy(culture => culture.Name)
            .Select(culture => (Value: culture.Name, Display: Name(culture.Name)))
            .OrderBy(choice => choice.Display, StringComparer.CurrentCultureIgnoreCase));

        return choices.AsReadOnly();
    }

    public static string Name(string language)
    {
        var culture = Culture(language);
        return culture is null
            ? string.Format(Strings.Language_Windows, Windows.TextInfo.ToTitleCase(Windows.NativeName))
            : culture.TextInfo.ToTitleCase(culture.NativeName);
    }

    public static string Text(string key, string language)
        => Strings.ResourceManager.GetString(key, Culture(language) ?? Windows) ?? key;

    /// <summary>
    /// Blank or unrecognized codes give null, which callers treat as the Windows culture.
    /// </summary>
    private static CultureInfo? Culture(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;

        try
        {
            return CultureInfo.GetCultureInfo(language);
        }
        catch (CultureNotFoundException)
        {
            return null;
        }
    }
}
