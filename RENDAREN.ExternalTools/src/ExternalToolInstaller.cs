/*
 * Installs a catalogued tool into its own folder in the tool cache. DownloadAsync first checks
 * licence acceptance, the platform and an approved package URL. It streams the package to a
 * temporary zip with a 256 MiB limit and extracts it to a staging folder. It deletes each
 * executable that ExternalToolLocator.IsTrustedMicrosoftBinary rejects, then moves the staging
 * folder into the tool's place. The temporary zip and any staging folder left over are removed
 * whether the steps succeed or fail, and the result is whatever ExternalToolLocator.Discover then
 * finds.
 */
using System.IO.Compression;
using System.Net.Http;

namespace RENDAREN.ExternalTools;

/// <summary>
/// Downloads a tool's package from Microsoft into the tool cache and keeps only executables that
/// carry a valid Microsoft signature. Sysinternals tools exist only for Windows.
/// </summary>
public static class ExternalToolInstaller
{
    /// <summary>
    /// The 256 MiB limit is applied both to the declared length and to the bytes actually read.
    /// </summary>
    const long MaxPackageBytes = 256L * 1024 * 1024;
    static string SuiteDirectory => Path.Combine(ExternalToolLocator.CacheDirectory, "Suite");

    public static string? InstalledSuiteDirectory => Directory.Exists(SuiteDirectory) ? SuiteDirectory : null;

    public static async Task<ExternalToolInstallation> DownloadAsync(ExternalTool tool, bool acceptedLicense,
        CancellationToken cancellationToken = default, IProgress<ExternalToolInstallProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(tool);
        if (!acceptedLicense) throw new InvalidOperationException("The Sysinternals license terms must be accepted before downloading.");
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Sysinternals tools run only on Windows.");
        if (tool.Integration is ToolIntegration.Excluded || tool.PackageDownloadUrl is null)
            throw new NotSupportedException($"{tool.Name} has no approved download. See {tool.DownloadPage}.");

        var target = Path.Combine(ExternalToolLocator.CacheDirectory, tool.Id);
        // A unique staging name in the same folder as the target keeps parallel downloads apart
        // and lets Directory.Move stay within one parent directory.
        var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var package = staging + ".zip";
        try
        {
            // With ResponseHeadersRead the body is streamed, so the declared length can be checked
            // before any of it is read.
            using (var client = new HttpClient())
            using (var response = await client.GetAsync(tool.PackageDownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                // Without a Content-Length header, total is null and this comparison is false. The
                // counting loop below still enforces the limit.
                if (total > MaxPackageBytes) throw new InvalidDataException("The download is larger than expected.");
                Directory.CreateDirectory(ExternalToolLocator.CacheDirectory);
                using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var file = File.Create(package);
                var buffer = new byte[81920];
                long completed = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    // The count is checked before each write, so the file never grows past the
                    // limit. Progress reports then carry a null total.
                    if ((completed += read) > MaxPackageBytes) throw new InvalidDataException("The download is larger than expected.");
                    await file.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    progress?.Report(new("download", completed, total));
                }
            }
            ZipFile.ExtractToDirectory(package, staging);
            var executables = Directory.GetFiles(staging, "*.exe", SearchOption.AllDirectories);
            for (var i = 0; i < executables.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Other files are kept as extracted. Every executable is counted in the progress
                // report, whether it was kept or deleted.
                if (!ExternalToolLocator.IsTrustedMicrosoftBinary(executables[i])) File.Delete(executables[i]);
                progress?.Report(new("verify", i + 1, executables.Length));
            }
            // An existing install is replaced only after verification. Between this delete and the
            // move, the tool has no folder.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
        }
        finally
        {
            if (File.Exists(package)) File.Delete(package);
            // After a successful move the staging folder no longer exists, so this cleanup only
            // matters on failure.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        // This throws when no acceptable executable for the current architecture is left, even
        // though the verified folder is already in place.
        return ExternalToolLocator.Discover(tool)
            ?? throw new InvalidDataException($"The downloaded package holds no Microsoft-signed {tool.ExecutableForCurrentArchitecture}.");
    }
}
