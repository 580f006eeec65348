using System.Drawing;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;
using Microsoft.Win32;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Reads a snap-in's <c>AboutInfo</c> for the snap-in manager's preview.
/// </summary>
/// <remarks>
/// A snap-in with a registered About CLSID is queried through its <c>ISnapinAbout</c> object.
/// A COM failure is traced against the snap-in and the registry metadata stands in.
/// </remarks>
internal static class SnapInAboutReader
{
    private const string SnapInsKeyPath = @"SOFTWARE\Microsoft\MMC\SnapIns";

    /// <summary>
    /// The preview values: the snap-in's own <c>ISnapinAbout</c> over its About CLSID (non-FX
    /// snap-ins only), with the registry metadata as the fallback for anything absent.
    /// </summary>
    public static SnapInAboutPreview Read(SnapInInfo info)
    {
        string? description = null, provider = null, version = null;
        Image? icon = null, smallIcon = null;
        if (!info.IsFx && info.AboutClsid is { } aboutClsid)
        {
            object? about = null;
            try
            {
                SnapInDiagnostics.Trace($"SnapInAboutReader: CoCreateInstance({aboutClsid:B}) for '{info.Name}'");
                about = Activator.CreateInstance(Type.GetTypeFromCLSID(aboutClsid, throwOnError: true)!);
                if (about is ISnapinAbout aboutInterface)
                {
                    description = Field(info, "GetSnapinDescription",
                        () => { aboutInterface.GetSnapinDescription(out string d); return d; });
                    provider = Field(info, "GetProvider",
                        () => { aboutInterface.GetProvider(out string d); return d; });
                    version = Field(info, "GetSnapinVersion",
                        () => { aboutInterface.GetSnapinVersion(out string d); return d; });
                    icon = Field(info, "GetSnapinImage", () =>
                    {
                        // The icon handle is copied into a managed Bitmap.
                        aboutInterface.GetSnapinImage(out nint hIcon);
                        // A failed query comes back with a null handle.
                        if (hIcon == nint.Zero)
                            return null;
                        using Icon handle = Icon.FromHandle(hIcon);
                        return handle.ToBitmap();
                    });
                    smallIcon = Field(info, "GetStaticFolderImage", () =>
                    {
                        // The small folder bitmap, copied together with its mask colour.
                        aboutInterface.GetStaticFolderImage(out nint hSmallImage, out _, out _, out int maskColor);
                        return hSmallImage == nint.Zero ? null : ImageListAdapter.CopyBitmap(hSmallImage, maskColor);
                    });
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                SnapInDiagnostics.Trace(
                    $"SnapInAboutReader: About object {aboutClsid:B} of '{info.Name}' failed: {ex.Message}");
            }
            finally
            {
                // Release the COM object now rather than waiting for finalization.
                if (about != null && Marshal.IsComObject(about))
                    Marshal.ReleaseComObject(about);
            }
        }

        // Registry metadata fills in whatever the About object did not supply.
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
            $@"{SnapInsKeyPath}\{(info.IsFx ? "FX:" : string.Empty)}{info.Clsid:B}");
        description ??= RegistryString(key, "DescriptionString") ?? RegistryString(key, "Description");
        provider ??= info.Provider;
        version ??= info.Version;
        return new SnapInAboutPreview(Blank(description), Blank(provider), Blank(version),
            icon, smallIcon ?? SmallCopy(icon));
    }

    /// <summary>
    /// One ISnapinAbout query; a failure is traced against the snap-in and yields <c>null</c>.
    /// </summary>
    private static T? Field<T>(SnapInInfo info, string call, Func<T?> read) where T : class
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace(
                $"SnapInAboutReader: {call} of '{info.Name}' failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>A registry string value, with an <c>@path,-id</c> indirect string resolved.</summary>
    private static string? RegistryString(RegistryKey? key, string name) =>
        key?.GetValue(name) is string raw
            ? SnapInRegistry.ResolveIndirectString(raw) ?? raw
            : null;

    // Blank or whitespace-only About values count as absent.

    private static string? Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static Image? SmallCopy(Image? icon) =>
        icon is null ? null : new Bitmap(icon, new Size(16, 16));
}
