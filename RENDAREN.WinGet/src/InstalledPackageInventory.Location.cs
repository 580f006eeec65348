namespace RENDAREN.WinGet;

internal sealed partial class InstalledPackageInventory
{
    /// <summary>A registered install location as an existing local directory, or null.</summary>
    internal static string? LocalDirectory(string? location)
    {
        var path = Environment.ExpandEnvironmentVariables(location ?? "").Trim().Trim('"');
        if (!PackageIcons.IsLocalPath(path) || !Directory.Exists(path)) return null;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }
}
