/*
 * Exposes the browser dialogs' localized strings, each looked up by key from one lazily created
 * resource manager in the culture held by Culture, or the current UI culture when Culture is null.
 */
using System.Globalization;
using System.Resources;

namespace RENDAREN.UI.WinForms.Cef;

/// <summary>The browser dialogs' strings (BrowserStrings.resx).</summary>
internal static class BrowserStrings
{
    private static ResourceManager? manager;

    internal static ResourceManager ResourceManager => manager ??= new("RENDAREN.UI.WinForms.Cef.BrowserStrings", typeof(BrowserStrings).Assembly);

    internal static CultureInfo? Culture { get; set; }

    /// <summary>
    /// The null-forgiving operator only silences the compiler; a key missing from the resources
    /// still yields null at run time.
    /// </summary>
    internal static string Prompt_Ok => ResourceManager.GetString("Prompt_Ok", Culture)!;
    internal static string Prompt_Cancel => ResourceManager.GetString("Prompt_Cancel", Culture)!;
    internal static string Reload_Question => ResourceManager.GetString("Reload_Question", Culture)!;
    internal static string Leave_Question => ResourceManager.GetString("Leave_Question", Culture)!;
}
