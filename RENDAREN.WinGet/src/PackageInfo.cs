namespace RENDAREN.WinGet;

public sealed record PackageInfo(
    string Id, string Name, string Publisher,
    string InstalledVersion, string AvailableVersion, string Source,
    bool Installed, bool UpdateAvailable)
{
    /// <summary>Installed identity used to match a local registration; when empty, Id is used.</summary>
    public string InstalledId { get; init; } = "";
    public string InstalledName { get; init; } = "";
    public string InstallerOverride { get; init; } = "";
    /// <summary>Local install directory; preferred over the matching registration's directory.</summary>
    public string InstallLocation { get; init; } = "";
    /// <summary>Installed scope; when empty, the scope of the matching registration is used.</summary>
    public string InstalledScope { get; init; } = "";
    /// <summary>Read-only local facts joined to this package's installed identity.</summary>
    public InstalledPackageFacts? LocalFacts { get; init; }
}
