/*
 * Downloads a package's icon from the URLs in its catalogue details. It tries them in order and
 * returns the first one that passes the size and hash checks and decodes as an image.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace RENDAREN.WinGet;

/// <summary>A package's icon from the URLs its catalogue manifest declares, checked against size and SHA-256.</summary>
internal static class RemotePackageIcons
{
    /// <summary>
    /// 1 MiB, which is 1048576 bytes.
    /// </summary>
    private const int MaxBytes = 1 << 20;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    internal static async Task<Image?> LoadAsync(PackageInfo package, CancellationToken token)
    {
        if (package.Source.Length == 0) return null;
        var details = await PackageAgent.GetDetailsAsync(package, token);
        foreach (var icon in details.Icons)
        {
            // URLs that are not absolute or not HTTPS, and failed responses, are skipped.
            if (!Uri.TryCreate(icon.Url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) continue;
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode) continue;
            // An oversized icon throws instead of moving to the next URL. The size is checked in
            // the header first and again after reading, because the header can be missing.
            if (response.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException(Strings.Icon_TooLarge);
            var data = await response.Content.ReadAsByteArrayAsync();
            if (data.Length > MaxBytes) throw new InvalidDataException(Strings.Icon_TooLarge);
            using (var sha = SHA256.Create())
                if (icon.Sha256.Length > 0 && !sha.ComputeHash(data).SequenceEqual(icon.Sha256)) continue;
            if (PackageIcons.ReadImage(data) is { } image) return image;
        }
        return null;
    }
}
