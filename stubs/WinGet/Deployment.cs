// Stand-in for the WinGet COM API (Microsoft.Management.Deployment): WinGet is a host program, not rebuilt here.
// Only the members RENDAREN.WinGet calls; the manager offers no catalogs, so every search finds no packages.
namespace Microsoft.Management.Deployment;

public class PackageManager
{
    public string Version => typeof(PackageManager).Assembly.GetName().Version!.ToString();
    /// <summary>
    /// Returns no catalogs, unlike WinGet, which lists the sources configured on the machine.
    /// </summary>
    public IReadOnlyList<PackageCatalogReference> GetPackageCatalogs() => [];
    public PackageCatalogReference CreateCompositePackageCatalog(CreateCompositePackageCatalogOptions options) =>
        new(new PackageCatalogInfo(""), options.Catalogs.Select(c => c.Connect().PackageCatalog).ToList());
    /// <summary>
    /// Install, upgrade and uninstall all throw NotSupportedException here, while WinGet starts
    /// them as asynchronous operations that report progress.
    /// </summary>
    public Windows.Foundation.IAsyncOperationWithProgress<InstallResult, InstallProgress> InstallPackageAsync(CatalogPackage package, InstallOptions options) => throw new NotSupportedException();
    public Windows.Foundation.IAsyncOperationWithProgress<InstallResult, InstallProgress> UpgradePackageAsync(CatalogPackage package, InstallOptions options) => throw new NotSupportedException();
    public Windows.Foundation.IAsyncOperationWithProgress<UninstallResult, UninstallProgress> UninstallPackageAsync(CatalogPackage package, UninstallOptions options) => throw new NotSupportedException();
}

public sealed record PackageCatalogInfo(string Name);

public sealed class PackageCatalogReference(PackageCatalogInfo info, IReadOnlyList<PackageCatalog> parts)
{
    public PackageCatalogInfo Info => info;
    public bool AcceptSourceAgreements { get; set; }
    /// <summary>
    /// Connecting always gives Ok here, while WinGet can report a catalog error or source
    /// agreements that were not accepted.
    /// </summary>
    public ConnectResult Connect() => new(ConnectResultStatus.Ok, new PackageCatalog(info, parts));
}

public enum ConnectResultStatus { Ok, CatalogError, SourceAgreementsNotAccepted }
public sealed record ConnectResult(ConnectResultStatus Status, PackageCatalog PackageCatalog);

public enum CompositeSearchBehavior { LocalCatalogs, RemotePackagesFromRemoteCatalogs, RemotePackagesFromAllCatalogs, AllCatalogs }

public sealed class CreateCompositePackageCatalogOptions
{
    public IList<PackageCatalogReference> Catalogs { get; } = [];
    public CompositeSearchBehavior CompositeSearchBehavior { get; set; }
}

/// <summary>A catalog; its packages are those of the catalogs it joins, and a stand-in catalog holds none.</summary>
public sealed class PackageCatalog(PackageCatalogInfo info, IReadOnlyList<PackageCatalog> parts)
{
    public PackageCatalogInfo Info => info;
    /// <summary>
    /// Selectors and Filters are ignored here and the status is always Ok, so a composite catalog
    /// returns every match of its parts up to ResultLimit, while WinGet applies the filters.
    /// </summary>
    public FindPackagesResult FindPackages(FindPackagesOptions options)
    {
        var matches = parts.SelectMany(p => p.FindPackages(options).Matches);
        return new(FindPackagesResultStatus.Ok, (options.ResultLimit == 0 ? matches : matches.Take((int)options.ResultLimit)).ToList());
    }
}

public enum PackageMatchField { CatalogDefault, Id, Name, Moniker, Command, Tag, PackageFamilyName, ProductCode }
public enum PackageFieldMatchOption { Equals, EqualsCaseInsensitive, StartsWithCaseInsensitive, ContainsCaseInsensitive }

public sealed class PackageMatchFilter
{
    public PackageMatchField Field { get; set; }
    public PackageFieldMatchOption Option { get; set; }
    public string Value { get; set; } = "";
}

public sealed class FindPackagesOptions
{
    public uint ResultLimit { get; set; }
    public IList<PackageMatchFilter> Selectors { get; } = [];
    public IList<PackageMatchFilter> Filters { get; } = [];
}

public enum FindPackagesResultStatus { Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions }
public sealed record FindPackagesResult(FindPackagesResultStatus Status, IReadOnlyList<MatchResult> Matches);
public sealed record MatchResult(CatalogPackage CatalogPackage);

public abstract class CatalogPackage
{
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract PackageVersionInfo? InstalledVersion { get; }
    public abstract PackageVersionInfo? DefaultInstallVersion { get; }
    public abstract bool IsUpdateAvailable { get; }
    public abstract IReadOnlyList<PackageVersionId> AvailableVersions { get; }
}

public sealed record PackageVersionId(string Version);
public enum PackageVersionMetadataField { InstalledLocation, InstalledScope, InstallerType, PublisherDisplayName }

public abstract class PackageVersionInfo
{
    public abstract string Id { get; }
    public abstract string DisplayName { get; }
    public abstract string Publisher { get; }
    public abstract string Version { get; }
    public abstract PackageCatalog? PackageCatalog { get; }
    public abstract string GetMetadata(PackageVersionMetadataField field);
    public abstract CatalogPackageMetadata GetCatalogPackageMetadata();
}

public sealed record Icon(string Url, byte[] Sha256);

public sealed class CatalogPackageMetadata
{
    public string Publisher { get; init; } = "";
    public string Description { get; init; } = "";
    public string ShortDescription { get; init; } = "";
    public string PackageUrl { get; init; } = "";
    public string License { get; init; } = "";
    public string LicenseUrl { get; init; } = "";
    public string ReleaseNotesUrl { get; init; } = "";
    public string Author { get; init; } = "";
    public string PublisherUrl { get; init; } = "";
    public string PublisherSupportUrl { get; init; } = "";
    public string PrivacyUrl { get; init; } = "";
    public string Copyright { get; init; } = "";
    public string Locale { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public string InstallationNotes { get; init; } = "";
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<Icon> Icons { get; init; } = [];
}

public enum PackageInstallMode { Default, Silent, Interactive }
public enum PackageInstallScope { Any, User, System, UserOrUnknown, SystemOrUnknown }

public sealed class InstallOptions
{
    public PackageInstallMode PackageInstallMode { get; set; }
    public bool AcceptPackageAgreements { get; set; }
    public PackageInstallScope PackageInstallScope { get; set; }
    public string ReplacementInstallerArguments { get; set; } = "";
}

public enum PackageInstallProgressState { Queued, Downloading, Installing, PostInstall, Finished }
public sealed record InstallProgress(PackageInstallProgressState State, double DownloadProgress, double InstallationProgress);
public enum InstallResultStatus { Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions, DownloadError, InstallError, ManifestError, NoApplicableInstallers, NoApplicableUpgrade, PackageAgreementsNotAccepted }
public sealed record InstallResult(InstallResultStatus Status, Exception? ExtendedErrorCode, uint InstallerErrorCode, bool RebootRequired);

public enum PackageUninstallMode { Default, Silent, Interactive }
public sealed class UninstallOptions { public PackageUninstallMode PackageUninstallMode { get; set; } }
public enum PackageUninstallProgressState { Queued, Uninstalling, PostUninstall, Finished }
public sealed record UninstallProgress(PackageUninstallProgressState State, double UninstallationProgress);
public enum UninstallResultStatus { Ok, BlockedByPolicy, CatalogError, InternalError, InvalidOptions, UninstallError, ManifestError }
public sealed record UninstallResult(UninstallResultStatus Status, Exception? ExtendedErrorCode, uint UninstallerErrorCode, bool RebootRequired);
