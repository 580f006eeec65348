/*
 * Maps tool category and group keys to canonical lowercase identifiers, so entries that use older
 * German keys or differently cased built-in names compare alike. For categories, Key checks the
 * legacy table first, then a case-insensitive match against the built-in list, and otherwise
 * returns the input unchanged. IsBuiltIn runs Key before testing membership.
 */
namespace RENDAREN.Core;

/// <summary>
/// Category and Group are meant to go through ToolCategories.Key and ToolGroups.Key; the optional
/// trailing fields default to an empty string.
/// </summary>
public sealed record ToolEntry(string Id, string Name, string Category, string Description,
    string Glyph, ToolKind Kind, string Target, string Group = "", string Keywords = "", string Prerequisite = "", string Arguments = "");

public static class ToolCategories
{
    /// <summary>
    /// BuiltIn.Contains is case-sensitive, but Key returns the canonical casing, so "SYSTEM"
    /// becomes "system" and passes, "Geräte" becomes "devices" and passes, and "custom" is returned
    /// as is and fails.
    /// </summary>
    public static bool IsBuiltIn(string category) => BuiltIn.Contains(Key(category));

    public const string
        System = "system", Devices = "devices", Apps = "apps",
        Network = "network", Users = "users", Security = "security",
        Administration = "administration";

    public static IReadOnlyList<string> BuiltIn { get; } = new[]
    {
        System, Devices, Apps, Network, Users, Security, Administration
    };

    public static string Key(string category)
    {
        // The category must not be null, because a Dictionary lookup with a null key throws.
        if (legacy.TryGetValue(category, out string? key)) return key;
        // For example, "Apps" returns "apps", while an unknown "MyTools" comes back unchanged.
        return BuiltIn.FirstOrDefault(id => string.Equals(id, category, StringComparison.OrdinalIgnoreCase)) ?? category;
    }

    // Alte (deutsche) Kategorie-Schlüssel → kanonisch.
    static readonly Dictionary<string, string> legacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Geräte"] = Devices, ["Netzwerk"] = Network, ["Benutzer"] = Users,
        ["Sicherheit"] = Security, ["Verwaltung"] = Administration
    };
}

public static class ToolGroups
{
    public const string
        Troubleshooting = "troubleshooting",
        Diagnostics = "diagnostics",
        NetworkSharing = "network-sharing",
        PoliciesSecurity = "policies-security",
        CertificatesIdentity = "certificates-identity",
        ActiveDirectory = "active-directory",
        StorageBackup = "storage-backup",
        AccountsAccess = "accounts-access",
        HardwarePrinting = "hardware-printing",
        AppsPrograms = "apps-programs",
        WindowsMaintenance = "windows-maintenance",
        Virtualization = "virtualization",
        DatabasesApplications = "databases-applications";

    // Alte (deutsche) Gruppen-Schlüssel → kanonische Schlüssel.
    static readonly Dictionary<string, string> legacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Problemermittlung"] = Troubleshooting
    };

    /// <summary>
    /// Only "Problemermittlung", in any casing, is remapped; unlike categories, canonical group
    /// keys get no case folding, so "Diagnostics" stays capitalized. A null group throws.
    /// </summary>
    public static string Key(string group) => legacy.GetValueOrDefault(group, group);
}
