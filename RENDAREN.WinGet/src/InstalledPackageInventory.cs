/*
 * Reads the Windows uninstall registry keys into a flat list of registrations and joins installed
 * packages to them. Read scans the current-user and local-machine hives. On 64-bit systems it
 * scans both registry views, except that the current user is scanned only in the 64-bit view. A
 * key or hive that cannot be read adds a warning instead of stopping the scan. Enrich then matches
 * one package to at most one registration and builds its local facts from it.
 */
using System.Globalization;
using Microsoft.Win32;

namespace RENDAREN.WinGet;

/// <summary>
/// Local facts that winget does not expose as table columns: declared size, user-visible
/// ARP date, install directory, and ARP scope from the already observed key.
/// </summary>
public sealed record InstalledPackageFacts(long? EstimatedBytes, DateOnly? ReportedDate, string Location, string Scope, string Registration);

internal sealed record InstalledRegistration(
    string Identity, string ProductCode, string Location, long? EstimatedBytes, DateOnly? ReportedDate);

internal sealed partial class InstalledPackageInventory
{
    private readonly IReadOnlyList<InstalledRegistration> registrations;
    public InstalledPackageInventory(IReadOnlyList<InstalledRegistration> registrations, IReadOnlyList<string>? warnings = null)
    { this.registrations = registrations; Warnings = warnings ?? Array.Empty<string>(); }

    internal IReadOnlyList<string> Warnings { get; }

    internal PackageInfo Enrich(PackageInfo package)
    {
        // Packages that are not installed get their LocalFacts cleared, so facts from an earlier
        // enrichment do not remain.
        if (!package.Installed) return package with { LocalFacts = null };
        var identity = package.InstalledId.Length > 0 ? package.InstalledId : package.Id;
        var matches = registrations.Where(registration => registration.Identity.Equals(
            identity, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Identities not already in "ARP\" form are retried against bare subkey names, so "{code}"
        // can match "ARP\Machine\X64\{code}".
        if (matches.Length == 0 && !identity.StartsWith(@"ARP\", StringComparison.OrdinalIgnoreCase))
            matches = registrations.Where(r => r.ProductCode.Equals(identity, StringComparison.OrdinalIgnoreCase)).ToArray();
        // No match or several matches yields null. For example, the same product code in both the
        // X64 and X86 views gives two matches and therefore no registration. The facts then fall
        // back to the package's own fields and empty strings.
        var registration = matches.Length == 1 ? matches[0] : null;
        // The package's own directory is tried first; the registration's directory is used only
        // when the first gives null.
        var location = LocalDirectory(package.InstallLocation) ?? LocalDirectory(registration?.Location) ?? "";
        var scope = package.InstalledScope.Length > 0
            ? package.InstalledScope : registration?.Identity.Split('\\').ElementAtOrDefault(1) ?? "";
        return package with
        {
            LocalFacts = new InstalledPackageFacts(
                registration?.EstimatedBytes, registration?.ReportedDate, location, scope,
                registration?.Identity ?? ""),
        };
    }

    internal static InstalledPackageInventory Read(CancellationToken token)
    {
        var found = new List<InstalledRegistration>();
        var warnings = new List<string>();
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in Environment.Is64BitOperatingSystem
                     ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                     : new[] { RegistryView.Registry32 })
        {
            token.ThrowIfCancellationRequested();
            // On 64-bit systems the current-user hive is read only once, through the 64-bit view.
            if (hive == RegistryHive.CurrentUser && view == RegistryView.Registry32 && Environment.Is64BitOperatingSystem) continue;
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall is null) continue;
                foreach (var productCode in uninstall.GetSubKeyNames())
                {
                    token.ThrowIfCancellationRequested();
                    // Each subkey has its own try block, so one unreadable entry becomes a warning
                    // and the remaining entries are still read.
                    try
                    {
                        using var key = uninstall.OpenSubKey(productCode);
                        if (key is null) continue;
                        var scope = hive == RegistryHive.LocalMachine ? "Machine" : "User";
                        var platform = view == RegistryView.Registry64 ? "X64" : "X86";
                        found.Add(new InstalledRegistration(
                            $@"ARP\{scope}\{platform}\{productCode}", productCode,
                            key.GetValue("InstallLocation", "", RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "",
                            SizeInBytes(key.GetValue("EstimatedSize")),
                            ParseDate(key.GetValue("InstallDate") as string)));
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                    { warnings.Add(productCode + ": " + ex.Message); }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { warnings.Add(hive + "/" + view + ": " + ex.Message); }
        }
        // Partial results are returned together with every warning collected along the way.
        return new InstalledPackageInventory(found, warnings);
    }

    /// <summary>
    /// EstimatedSize is in kilobytes. An int DWORD is reinterpreted as unsigned, so -1 becomes
    /// 4294967295 KB. A long is accepted only from 0 to 2^53-1. Any other value type gives null.
    /// </summary>
    internal static long? SizeInBytes(object? value) => value switch
    {
        int kilobytes => (uint)kilobytes * 1024L,
        long kilobytes when kilobytes is >= 0 and <= 9_007_199_254_740_991 => kilobytes * 1024L,
        _ => null,
    };

    /// <summary>
    /// Only exactly eight digits in year-month-day order parse; null, empty, or any other format
    /// gives null.
    /// </summary>
    internal static DateOnly? ParseDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
}
