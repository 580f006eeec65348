/*
 * Measures how much disk space various Windows categories take on each requested volume and
 * returns one ReclaimItem per category found. Measure walks each two-character drive letter: it
 * queries the recycle bin through shell32, sizes fixed folders and files with the Size tree
 * walker, adds shadow-copy totals gathered once up front over WMI, and splits the Downloads folder
 * by a 90-day age cut. Categories that belong only to the system drive are tied to the drive of
 * the Windows folder. Component-store items carry no size; ParseComponentStore and the two script
 * builders let a caller run DISM and read its figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace RENDAREN.Storage;

/// <summary>
/// Estimates the space a Windows installation accumulates and that can be freed,
/// per volume and per category.
/// </summary>
/// <remarks>
/// Reparse points are never followed: directory junctions as they appear in profiles
/// point somewhere else and would be counted twice or outside the volume.
/// </remarks>
public static partial class ReclaimableSpace
{
    /// <summary>The special folders for the sweep; separate for tests.</summary>
    internal sealed record Places(string Windows, string UserTemp, string LocalAppData, string? Downloads);

    /// <summary>
    /// Resolved anew on each access. Downloads is null when the known-folder lookup fails or when
    /// not running on Windows.
    /// </summary>
    internal static Places Defaults => new(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows),
        Path.GetTempPath(),
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        DownloadsFolder());

    /// <summary>Collects for the given volumes; progress reports the category currently being worked on.</summary>
    public static Task<IReadOnlyList<ReclaimItem>> MeasureAsync(IEnumerable<string> volumes,
        IProgress<ReclaimKind>? progress = null, CancellationToken token = default)
    {
        // Materializes the volumes on the calling thread, so a lazy sequence is not enumerated on
        // the pool thread. Passing the token to Task.Run makes a token that is already cancelled
        // yield a cancelled task without measuring anything.
        var roots = volumes.ToList();
        return Task.Run(() => Measure(roots, Defaults, progress, token), token);
    }

    internal static IReadOnlyList<ReclaimItem> Measure(
        IEnumerable<string> volumes, Places places, IProgress<ReclaimKind>? progress, CancellationToken token)
    {
        var result = new List<ReclaimItem>();
        // The first two characters of the Windows folder give the system drive, e.g. "C:\Windows"
        // gives "C:". Each letter below is compared with it case-insensitively.
        var systemDrive = places.Windows.Length >= 2 ? places.Windows[..2] : places.Windows;
        // Queried once for all volumes. When a note comes back, every volume gets a ShadowCopies
        // item that carries the note instead of a size.
        var (shadows, shadowNote) = ShadowStorage();

        // Only bare drive letters pass: "C:\" and "c:" both trim to two characters and collapse
        // into one entry, while "D:\Data" is dropped because its trimmed length is not 2.
        foreach (var letter in volumes.Select(v => v.TrimEnd('\\')).Where(v => v.Length == 2).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            token.ThrowIfCancellationRequested();
            var root = letter + "\\";

            progress?.Report(ReclaimKind.RecycleBin);
            // Every accepted volume gets a recycle-bin item, even when the query fails; in that
            // case the item holds the error message as its note.
            result.Add(RecycleBin(letter));
            // Binds the current letter, token and progress so that each category below is a single
            // call. A category whose paths are all missing adds nothing.
            void Add(ReclaimKind kind, string[] paths) =>
                AddIfPresent(kind, paths, ref result, letter, token, progress);
            if (letter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
            {
                Add(ReclaimKind.WindowsUpdate, [Path.Combine(places.Windows, "SoftwareDistribution", "Download")]);
                Add(ReclaimKind.DeliveryOptimization, [Path.Combine(
                    places.Windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")]);
                Add(ReclaimKind.TempFiles, [places.UserTemp, Path.Combine(places.Windows, "Temp")]);
                Add(ReclaimKind.CrashDumps, [Path.Combine(places.Windows, "MEMORY.DMP"), Path.Combine(places.Windows, "Minidump"),
                    Path.Combine(places.Windows, "LiveKernelReports"), Path.Combine(places.LocalAppData, "CrashDumps")]);
                if (Directory.Exists(Path.Combine(root, "Windows.old")))
                {
                    Add(ReclaimKind.PreviousWindows, [Path.Combine(root, "Windows.old")]);
                }
                // Always: DISM itself decides how much is reclaimable.
                result.Add(new ReclaimItem(ReclaimKind.ComponentStore, letter, null, 0, false, null,
                    Path.Combine(places.Windows, "WinSxS"), null));
            }

            // Hibernation and paging files are checked on every volume, not only on the system
            // drive.
            Add(ReclaimKind.Hibernation, [Path.Combine(root, "hiberfil.sys")]);
            Add(ReclaimKind.PageFile, [Path.Combine(root, "pagefile.sys"), Path.Combine(root, "swapfile.sys")]);

            if (shadowNote != null)
            {
                result.Add(new ReclaimItem(ReclaimKind.ShadowCopies, letter, null, 0, false, shadowNote, null, null));
            }
            else if (shadows.TryGetValue(letter, out var shadowBytes))
            {
                // A volume with no shadow-storage row gets no ShadowCopies item at all.
                result.Add(new ReclaimItem(ReclaimKind.ShadowCopies, letter, shadowBytes, 0, false, null, null, null));
            }

            // Downloads counts only on the volume whose root is a prefix of the folder path, so it
            // is reported at most once.
            if (places.Downloads is { } downloads && downloads.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(downloads))
            {
                progress?.Report(ReclaimKind.Downloads);
                // Files last written more than 90 days before now (UTC) make up OldBytes, while
                // Bytes still covers every file.
                var age = Size([downloads], token, DateTime.UtcNow.AddDays(-90));
                result.Add(new ReclaimItem(ReclaimKind.Downloads, letter, age.Bytes, age.Count, age.Partial,
                    age.AccessDenied ? StorageTexts.ReclaimNeedsAdministrator : null, downloads, age.OldBytes));
            }
        }
        return result;
    }

    /// <summary>
    /// Adds a category if one of its paths exists. When nothing could be read because
    /// access was denied, the item gets a note instead of a size.
    /// </summary>
    private static void AddIfPresent(ReclaimKind kind, string[] paths, ref List<ReclaimItem> list,
        string volume, CancellationToken token, IProgress<ReclaimKind>? progress)
    {
        // Reports the category before checking whether its paths exist, so progress also names
        // categories that turn out to be absent.
        token.ThrowIfCancellationRequested();
        progress?.Report(kind);
        var existing = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToArray();
        if (existing.Length == 0)
        {
            return;
        }
        // Sizes only the paths that exist. The item's path is the first existing one, e.g.
        // Windows\Temp when the user temp folder is missing.
        var (bytes, files, partial, denied, _) = Size(existing, token);
        // When a top-level folder could not be read and no bytes were counted, the item gets a
        // note instead of a misleading zero. When it was denied but some bytes were counted, the
        // item is marked partial instead.
        list.Add(denied && bytes == 0
            ? new ReclaimItem(kind, volume, null, 0, false, StorageTexts.ReclaimNeedsAdministrator, existing[0], null)
            : new ReclaimItem(kind, volume, bytes, files, partial || denied, null, existing[0], null));
    }

    /// <summary>
    /// Total size of the given paths, without following reparse points. Inaccessible
    /// files and subfolders set <c>Partial</c> rather than invalidating the whole result;
    /// an unreadable top-level folder sets <c>AccessDenied</c>.
    /// </summary>
    internal static (long Bytes, long Count, bool Partial, bool AccessDenied, long OldBytes) Size(
        IEnumerable<string> paths, CancellationToken token, DateTime? olderThanUtc = null)
    {
        long bytes = 0, count = 0, old = 0;
        var partial = false;
        // Reading Length or LastWriteTimeUtc can fail for a file that was removed or locked after
        // enumeration. Such a file sets partial and is left out of the totals instead of failing
        // the whole walk.
        void Add(FileInfo file)
        {
            try
            {
                bytes += file.Length;
                count++;
                if (olderThanUtc is { } cut && file.LastWriteTimeUtc < cut)
                {
                    old += file.Length;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                partial = true;
            }
        }

        var denied = false;
        // One stack serves all paths. It is empty again before each path because the inner loop
        // drains it.
        var stack = new Stack<DirectoryInfo>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                Add(new FileInfo(path));
                continue;
            }
            var root = new DirectoryInfo(path);
            // A root that is itself a reparse point is never pushed, so it adds nothing and sets
            // no flag.
            if ((root.Attributes & FileAttributes.ReparsePoint) == 0)
            {
                stack.Push(root);
            }
            while (stack.TryPop(out var directory))
            {
                token.ThrowIfCancellationRequested();
                List<FileSystemInfo> entries;
                try
                {
                    // IgnoreInaccessible set to false makes an unreadable folder throw here so it
                    // can be noted. AttributesToSkip set to 0 includes hidden and system entries,
                    // which the default options skip.
                    entries = directory.EnumerateFileSystemInfos("*", new System.IO.EnumerationOptions
                    {
                        IgnoreInaccessible = false,
                        AttributesToSkip = 0,
                    }).ToList();
                }
                catch (Exception e) when (e is UnauthorizedAccessException or IOException)
                {
                    // The top-level folder itself being unreadable means that the whole
                    // thing is pointless to report.
                    if (directory == root)
                    {
                        denied = true;
                    }
                    else
                    {
                        // A reference comparison is enough because the root instance itself was
                        // pushed. An unreadable folder deeper down only marks the result partial.
                        partial = true;
                    }
                    continue;
                }
                foreach (var entry in entries)
                {
                    // Reparse entries such as junctions and symbolic links are skipped, whether
                    // they are files or folders.
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    switch (entry)
                    {
                        case DirectoryInfo subdirectory: stack.Push(subdirectory); break;
                        case FileInfo file: Add(file); break;
                    }
                }
            }
        }
        return (bytes, count, partial, denied, old);
    }

    private static ReclaimItem RecycleBin(string letter)
    {
        // The API needs the structure's size in its first field before the call.
        var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
        // Off Windows the call is not made and a fixed nonzero HRESULT is used, so the item gets
        // that HRESULT's exception message as its note.
        var result = OperatingSystem.IsWindows() ? SHQueryRecycleBin(letter + "\\", ref info) : unchecked((int)0x80131539);
        // Zero means success. Any other HRESULT becomes an exception message in the note and
        // leaves the size null.
        return result == 0
            ? new ReclaimItem(ReclaimKind.RecycleBin, letter, info.Bytes, info.Items, false, null, null, null)
            : new ReclaimItem(ReclaimKind.RecycleBin, letter, null, 0, false, Marshal.GetExceptionForHR(result)?.Message, null, null);
    }

    /// <summary>
    /// Used shadow-copy storage per drive letter, or a note when it cannot be queried.
    /// </summary>
    private static (Dictionary<string, long> Bytes, string? Note) ShadowStorage()
    {
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        if (!OperatingSystem.IsWindows()) return (result, new PlatformNotSupportedException().Message);
        try
        {
            using var volumes = new ManagementObjectSearcher("SELECT DeviceID,DriveLetter FROM Win32_Volume");
            // Maps the DeviceID of each lettered volume, without its trailing backslash, to its
            // drive letter. Volumes without a letter are left out, so their shadow storage is not
            // counted.
            var byDeviceId = volumes.Get().Cast<ManagementObject>()
                .Where(v => v["DriveLetter"] is string)
                .ToDictionary(v => ((string)v["DeviceID"]).TrimEnd('\\'), v => (string)v["DriveLetter"]!, StringComparer.OrdinalIgnoreCase);
            using var storage = new ManagementObjectSearcher("SELECT Volume,UsedSpace FROM Win32_ShadowStorage");
            foreach (ManagementObject row in storage.Get())
            {
                var path = row["Volume"]?.ToString() ?? "";
                var m = VolumeReference().Match(path);
                // The Volume value is a WMI reference that quotes the DeviceID with doubled
                // backslashes. Undoubling them and trimming the trailing backslash makes it match
                // the keys above.
                if (m.Success && byDeviceId.TryGetValue(m.Groups[1].Value.Replace(@"\\", @"\").TrimEnd('\\'), out var letter))
                {
                    // Several storage rows for the same letter are added together; a missing
                    // UsedSpace counts as zero.
                    result[letter] = (result.GetValueOrDefault(letter)) + Convert.ToInt64(row["UsedSpace"] ?? 0L);
                }
            }
            return (result, null);
        }
        catch (ManagementException e) when ((uint)e.ErrorCode == 0x80041003 || !IsElevated())
        {
            return (result, StorageTexts.ReclaimNeedsAdministrator);
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException)
        {
            return (result, e.Message);
        }
    }

    /// <summary>
    /// The field order and types follow the native structure that SHQueryRecycleBinW fills.
    /// </summary>
    private struct RecycleBinInfo
    {
        public int Size;
        public long Bytes;
        public long Items;
    }

    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref RecycleBinInfo info);

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
    private static string? DownloadsFolder()
    {
        var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        // A nonzero return is a failure HRESULT and gives null.
        if (!OperatingSystem.IsWindows() || SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var pointer) != 0)
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUni(pointer)!;
        }
        finally
        {
            // The shell allocates the returned string with the COM task allocator, so it is freed
            // here after being copied.
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// Parses the output of DISM /AnalyzeComponentStore /English.
    /// </summary>
    public static ComponentStoreAnalysis ParseComponentStore(string output)
    {
        // Finds a "Label : value" line anywhere in the output, case-insensitively. It returns the
        // value with surrounding whitespace trimmed, or null when the line is absent.
        string? Get(string label)
        {
            var match = System.Text.RegularExpressions.Regex.Match(output,
                $@"^\s*{System.Text.RegularExpressions.Regex.Escape(label)}\s*:\s*(.+?)\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
            return match.Success ? match.Groups[1].Value : null;
        }
        long? Size(string? text)
        {
            // "1.23 GB" with a point as decimal separator.
            var m = text is null ? null : SizeValue().Match(text);
            if (m is null || !m.Success)
            {
                return null;
            }
            // Worked example: "1.23 GB" gives 1.23 × 1073741824 = 1320702443.52, which is
            // truncated to 1320702443. The unit "bytes" falls through to factor 1.
            var number = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var factor = m.Groups[2].Value.ToUpperInvariant() switch
            {
                "KB" => 1024L, "MB" => 1024L * 1024, "GB" => 1024L * 1024 * 1024, "TB" => 1024L * 1024 * 1024 * 1024, _ => 1,
            };
            return (long)(number * factor);
        }
        // Each field stays null when its line is missing or cannot be parsed. The recommendation
        // is true only for "Yes" and false for any other value.
        var analysis = new ComponentStoreAnalysis(
            Size(Get("Actual Size of Component Store")),
            Size(Get("Shared with Windows")),
            Size(Get("Backups and Disabled Features")),
            Size(Get("Cache and Temporary Data")),
            DateTime.TryParse(Get("Date of Last Cleanup"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var last) ? last : null,
            int.TryParse(Get("Number of Reclaimable Packages"), out var packages) ? packages : null,
            Get("Component Store Cleanup Recommended") is { } r ? r.Equals("Yes", StringComparison.OrdinalIgnoreCase) : null);
        // Null when neither the actual size nor the recommendation line was found, e.g. for output
        // that is not the analysis at all.
        return analysis.ActualBytes is null && analysis.CleanupRecommended is null ? null : analysis;
    }

    /// <summary>
    /// PowerShell command that runs the component store analysis in English and also
    /// writes its output to <paramref name="report"/>.
    /// </summary>
    public static string AnalyzeComponentStoreScript(string report) =>
        @"& (Join-Path $env:SystemRoot 'System32\dism.exe') /Online /Cleanup-Image /AnalyzeComponentStore /English | Tee-Object -FilePath '" + report.Replace("'", "''") + "'; Read-Host 'Enter'";

    /// <summary>
    /// Prints DISM's exit code and waits for Enter so that the result stays visible.
    /// </summary>
    public static string CleanupComponentStoreScript => @"& (Join-Path $env:SystemRoot 'System32\dism.exe') /Online /Cleanup-Image /StartComponentCleanup; Write-Host ('DISM exit code: ' + $LASTEXITCODE); Read-Host 'Enter'";

    /// <summary>
    /// A new instance is built on each call. The unit alternatives decide the factor in
    /// ParseComponentStore's size helper.
    /// </summary>
    private static Regex SizeValue() => new(@"([\d.]+)\s*(bytes|KB|MB|GB|TB)", RegexOptions.IgnoreCase);

    private static Regex VolumeReference() => new(@"DeviceID=""(.+)""");
}
