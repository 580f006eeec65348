using RENDAREN.Licensing;

namespace RENDAREN.App;

/// <summary>The licence line of the About dialog, from the running licence decision.</summary>
internal static class LicensePresentation
{
    internal static string Text()
    {
        var current = LicenseRuntime.Current;
        return current.Status switch
        {
            LicenseStatus.NotRequired => Strings.License_Personal,
            LicenseStatus.Valid => string.Format(Strings.License_Valid, current.Claims?.LicensedTo,
                current.Claims?.ExpiresAtUtc?.ToLocalTime().ToString("d") ?? Strings.ManagementConsole_NoExpiry),
            _ => LicenseRuntime.BlockedMessage("RENDAREN")
        };
    }
}

/// <summary>The licence agreement or the third-party notices, as pages of the RENDAREN site.</summary>
internal sealed class LegalDocumentDialog(bool eula, bool dark)
    : SiteBrowserWindow($"https://{SiteHost}/legal/{(eula ? "eula" : "third-party")}", dark);

/// <summary>Starts the browser engine once for the App's own pages (site, legal documents).</summary>
internal static class LegalBrowserHost
{
    internal static void Initialize()
    {
        if (CefSharp.Cef.IsInitialized is null)
            CefSharp.Cef.Initialize(new CefSharp.WinForms.CefSettings { RootCachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Browser") });
    }
}
