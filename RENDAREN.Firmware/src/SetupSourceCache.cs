/*
 * Keeps one imported HII export per machine in a per-user cache directory named after a hash of
 * the firmware identity. Remember copies the export and any of the optional sibling files into a
 * fresh staging directory, optionally with an offline export and its siblings under "offline",
 * writes source.json, and then swaps the staging directory in for the identity's directory.
 * TryResolveCachedExport returns the cached export only when that metadata is schema 2, names the
 * same identity, and, if flagged, has its offline copy. OfflineCompanion reads the same metadata
 * beside a cached export to locate the offline copy. Both entry points read the Windows identity
 * unless a caller passes one.
 */
using RENDAREN.Firmware.Core.Sources;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RENDAREN.Firmware;

/// <summary>Stable identity for one firmware instance as reported by Windows.</summary>
internal sealed record SetupSourceIdentity(string? SystemManufacturer, string? SystemProductName, string? BiosVendor, string? BiosVersion, string? BiosReleaseDate)
{
    /// <summary>
    /// BiosReleaseDate is not required here, but it still takes part in record equality and in the
    /// directory hash.
    /// </summary>
    public bool IsUsable =>
        !string.IsNullOrWhiteSpace(SystemManufacturer)
        && !string.IsNullOrWhiteSpace(SystemProductName)
        && !string.IsNullOrWhiteSpace(BiosVendor)
        && !string.IsNullOrWhiteSpace(BiosVersion);
}

/// <summary>Audit metadata for one cached HII export.</summary>
internal sealed record SetupSourceCacheMetadata(
    SetupSourceIdentity Identity,
    DateTimeOffset CachedAtUtc,
    string SourceFileName,
    int Schema = 0,
    bool HasOfflineDefinitions = false);

/// <summary>Per-user cache for one explicitly imported HII export.</summary>
internal static class SetupSourceCache
{
    private const string ExportFile = "hii-export.bin";
    /// <summary>
    /// Each is copied only if it sits in the same directory as the export; absent ones are skipped
    /// without error.
    /// </summary>
    private static readonly string[] OptionalFiles = ["hii-config.txt", "hii-efivars.bin", "ami-menu.json", "hii-origin.json"];

    /// <summary>
    /// When the environment variable is set, it replaces the LocalApplicationData location.
    /// </summary>
    public static string DefaultRoot =>
        Environment.GetEnvironmentVariable("RENDAREN_FIRMWARE_SOURCE_CACHE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Firmware", "SetupCache");

    public static string? TryResolveCachedExport(string? root = null, SetupSourceIdentity? identity = null)
    {
        identity ??= ReadCurrentIdentity();
        // Without a usable identity there is no directory to look in, so the result is a cache
        // miss.
        if (identity is null || !identity.IsUsable)
        {
            return null;
        }

        var directory = DirectoryFor(root ?? DefaultRoot, identity);
        var export = Path.Combine(directory, ExportFile);
        var metadata = Path.Combine(directory, "source.json");
        if (!File.Exists(export) || !File.Exists(metadata))
        {
            return null;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<SetupSourceCacheMetadata>(File.ReadAllText(metadata));
            // Schema defaults to 0 when missing, so only metadata written by Remember passes. The
            // identity comparison checks all five strings, which guards against two identities
            // sharing the 24-character hash directory.
            return stored?.Schema == 2
                && stored.Identity == identity
                && (!stored.HasOfflineDefinitions || File.Exists(Path.Combine(directory, "offline", ExportFile)))
                ? export
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static string? Remember(string exportPath, string? root = null, SetupSourceIdentity? identity = null, string? offlineExportPath = null)
    {
        identity ??= ReadCurrentIdentity();
        if (identity is null || !identity.IsUsable)
        {
            return null;
        }

        // The path is normalised so it can be compared with the cache path below.
        var source = Path.GetFullPath(exportPath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("HII export not found.", source);
        }
        var sourceDirectory = Path.GetDirectoryName(source) ?? throw new InvalidOperationException("HII export has no parent directory.");

        var directory = DirectoryFor(root ?? DefaultRoot, identity);
        var cachedExport = Path.Combine(directory, ExportFile);
        // Remembering the entry that is already cached returns early. Otherwise the copies would
        // read from the directory that is deleted further down. The existing metadata is kept as
        // it is.
        if (string.Equals(source, cachedExport, StringComparison.OrdinalIgnoreCase)
            && (offlineExportPath is null || string.Equals(Path.GetFullPath(offlineExportPath), Path.Combine(directory, "offline", ExportFile), StringComparison.OrdinalIgnoreCase)))
        {
            return cachedExport;
        }

        var cacheRoot = root ?? DefaultRoot;
        Directory.CreateDirectory(cacheRoot);
        // Staging is placed under the cache root so the final Directory.Move stays on one volume.
        // The random name keeps concurrent calls apart.
        var staging = Path.Combine(cacheRoot, $".tmp-{Guid.NewGuid():N}");
        try
        {
            Directory.CreateDirectory(staging);
            File.Copy(source, Path.Combine(staging, ExportFile), overwrite: true);
            foreach (var optional in OptionalFiles)
            {
                var file = Path.Combine(sourceDirectory, optional);
                if (File.Exists(file))
                {
                    File.Copy(file, Path.Combine(staging, optional), overwrite: true);
                }
            }
            var metadata = new SetupSourceCacheMetadata(
                identity,
                DateTimeOffset.UtcNow,
                Path.GetFileName(source),
                Schema: 2,
                HasOfflineDefinitions: offlineExportPath is not null);
            if (offlineExportPath is not null)
            {
                var offline = Path.Combine(staging, "offline");
                Directory.CreateDirectory(offline);
                // No overwrite is needed because the staging directory is new.
                File.Copy(offlineExportPath, Path.Combine(offline, ExportFile));
                foreach (var optional in OptionalFiles)
                {
                    var file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(offlineExportPath))!, optional);
                    if (File.Exists(file))
                    {
                        File.Copy(file, Path.Combine(offline, optional));
                    }
                }
            }
            File.WriteAllText(Path.Combine(staging, "source.json"), JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true }));

            // The old entry is deleted before the move. If the move fails, this identity is left
            // with no entry, and the staging directory is removed in finally.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
            Directory.Move(staging, directory);
            return cachedExport;
        }
        finally
        {
            // After a successful move, staging no longer exists, so this runs only on failure.
            // Cleanup errors are swallowed so the original exception is not hidden.
            if (Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Unlike TryResolveCachedExport, bad JSON or a flagged but missing offline copy throws, and IO
    /// errors propagate, while old-schema or unflagged metadata returns null.
    /// </summary>
    internal static string? OfflineCompanion(string exportPath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(exportPath))!;
        var metadataPath = Path.Combine(directory, "source.json");
        if (!File.Exists(metadataPath))
        {
            return null;
        }
        SetupSourceCacheMetadata? metadata;
        try { metadata = JsonSerializer.Deserialize<SetupSourceCacheMetadata>(File.ReadAllText(metadataPath)); }
        catch (JsonException ex) { throw new InvalidDataException("Cached firmware source metadata is invalid.", ex); }
        if (metadata?.Schema != 2 || !metadata.HasOfflineDefinitions)
        {
            return null;
        }
        var offline = Path.Combine(directory, "offline", ExportFile);
        if (!File.Exists(offline))
        {
            throw new InvalidDataException("Cached offline firmware definitions are missing; import the original source again.");
        }
        return offline;
    }

    internal static SetupSourceIdentity? ReadCurrentIdentity()
    {
        // Off Windows the identity is null, which makes both Remember and TryResolveCachedExport
        // return null.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            // This blocks synchronously on the async snapshot read. Values are trimmed so
            // surrounding whitespace cannot change the hash.
            var system = new WindowsFirmwareDataSource().ReadSystemSnapshotAsync().GetAwaiter().GetResult();
            return new SetupSourceIdentity(
                system.SystemManufacturer?.Trim(),
                system.SystemProductName?.Trim(),
                system.BiosVendor?.Trim(),
                system.BiosVersion?.Trim(),
                system.BiosReleaseDate?.Trim());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    internal static string DirectoryFor(string root, SetupSourceIdentity identity)
    {
        // The fields are joined with newlines, so ("AB","C") and ("A","BC") hash differently. A
        // null field and an empty one produce the same input.
        var input = string.Join("\n",
            identity.SystemManufacturer ?? "",
            identity.SystemProductName ?? "",
            identity.BiosVendor ?? "",
            identity.BiosVersion ?? "",
            identity.BiosReleaseDate ?? "");
        // Only the first 24 of the 64 uppercase hex digits are kept as the directory name.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)))[..24];
        return Path.Combine(root, hash);
    }
}
