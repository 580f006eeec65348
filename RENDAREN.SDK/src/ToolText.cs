/*
 * Serves the external-tool dialogs' localised strings from the embedded resource set
 * RENDAREN.SDK.ToolText. Each property looks its key up for Culture, and a null Culture means the
 * current UI culture. The null-forgiving operator only silences the compiler, so a missing key
 * still yields null.
 */
using System.Globalization;
using System.Resources;

namespace RENDAREN.SDK;

/// <summary>The external-tool dialogs' strings (ToolText.resx).</summary>
internal static class ToolText
{
    private static ResourceManager? manager;

    /// <summary>
    /// ??= builds the manager on first use; it is not atomic, so concurrent first calls may each
    /// build one.
    /// </summary>
    internal static ResourceManager ResourceManager => manager ??= new("RENDAREN.SDK.ToolText", typeof(ToolText).Assembly);

    internal static CultureInfo? Culture { get; set; }

    internal static string Accept => ResourceManager.GetString("Accept", Culture)!;
    internal static string Cancel => ResourceManager.GetString("Cancel", Culture)!;
    internal static string ConsentInstall => ResourceManager.GetString("ConsentInstall", Culture)!;
    internal static string ConsentLicense => ResourceManager.GetString("ConsentLicense", Culture)!;
    internal static string DebugCaptureDescription => ResourceManager.GetString("DebugCaptureDescription", Culture)!;
    internal static string Downloading => ResourceManager.GetString("Downloading", Culture)!;
    internal static string LicenseTerms => ResourceManager.GetString("LicenseTerms", Culture)!;
    internal static string SuiteProgressDescription => ResourceManager.GetString("SuiteProgressDescription", Culture)!;
    internal static string SuiteTitle => ResourceManager.GetString("SuiteTitle", Culture)!;
    internal static string Verifying => ResourceManager.GetString("Verifying", Culture)!;
}
