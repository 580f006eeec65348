using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using RENDAREN.Contracts;
using RENDAREN.Theming;

namespace RENDAREN.App;

/// <summary>Extension modules run with the App's rights: their folder is only trusted when no
/// one but administrators, the system and the installer can write to it.</summary>
internal static class ExtensionModuleTrust
{
    private const FileSystemRights Writes = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    internal static bool CanLoad(string directory, out string failure)
    {
        failure = "";
        if (!Directory.Exists(directory) || !OperatingSystem.IsWindows()) return true;
        foreach (FileSystemAccessRule rule in new DirectoryInfo(directory).GetAccessControl()
            .GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & Writes) == 0
                || rule.IdentityReference is not SecurityIdentifier sid
                || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || sid.Value.StartsWith("S-1-5-80-", StringComparison.Ordinal)) continue;
            failure = string.Format(Strings.Plugin_FolderUntrusted, directory);
            return false;
        }
        return true;
    }
}

internal sealed record JsonThemeLoad(string File, RendarenThemeDefinition? Theme, string? Error);

/// <summary>Reads the JSON themes of one folder; a theme whose id is taken by a built-in or a
/// module theme, or a file that is no theme, is reported instead.</summary>
internal static class JsonThemeLoader
{
    internal static IReadOnlyList<JsonThemeLoad> Load(string directory, IEnumerable<string> moduleThemeIds)
    {
        if (!Directory.Exists(directory)) return [];
        var taken = new HashSet<string>(moduleThemeIds.Concat(["System", "Light", "Dark"]), StringComparer.OrdinalIgnoreCase);
        var themes = ThemeResolver.List([directory]);
        var result = Directory.EnumerateFiles(directory, "*.json").Where(file => !themes.Any(theme => theme.File == file))
            .Select(file => new JsonThemeLoad(Path.GetFileName(file), null, Strings.Theme_Invalid)).ToList();
        foreach (var theme in themes)
            result.Add(taken.Add(theme.Id)
                ? new(Path.GetFileName(theme.File), new RendarenThemeDefinition(theme.Id, theme.Name, ThemeResolver.Read(theme.File, theme.IsDark)), null)
                : new(Path.GetFileName(theme.File), null, string.Format(Strings.Theme_DuplicateId, theme.Id)));
        return result;
    }
}

/// <summary>The RSAT tools of the catalog and the Windows capability or feature each needs.</summary>
internal static class RsatInstaller
{
    private static readonly Dictionary<string, RsatComponent> Components = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ad"] = Ad, ["ad-domains"] = Ad, ["ad-sites"] = Ad, ["adsi"] = Ad, ["ad-center"] = Ad,
        ["group-policy"] = new("Rsat.GroupPolicy.Management.Tools~~~~0.0.1.0", "GPMC"),
        ["dns"] = new("Rsat.Dns.Tools~~~~0.0.1.0", "RSAT-DNS-Server"),
        ["dhcp"] = new("Rsat.DHCP.Tools~~~~0.0.1.0", "RSAT-DHCP"),
        ["dfs"] = new("Rsat.FileServices.Tools~~~~0.0.1.0", "RSAT-DFS-Mgmt-Con"),
        ["file-server"] = new("Rsat.FileServices.Tools~~~~0.0.1.0", "RSAT-FSRM-Mgmt"),
    };

    private static RsatComponent Ad => new("Rsat.ActiveDirectory.DS-LDS.Tools~~~~0.0.1.0", "RSAT-ADDS-Tools");

    internal static RsatComponent? ComponentFor(string toolId)
        => Components.TryGetValue(toolId, out var component) ? component : null;

    internal static string BadgeFor(string toolId) => Strings.Rsat_Install;

    /// <summary>The elevated install runs in this program (<c>--component install</c>).</summary>
    internal static ProcessStartInfo StartInfo(string toolId) => new(Program.ExecutablePath,
        "--component install " + toolId) { UseShellExecute = true, Verb = "runas" };
}
