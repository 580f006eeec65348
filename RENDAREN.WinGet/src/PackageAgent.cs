using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Management.Deployment;
using WinRT;

namespace RENDAREN.WinGet;

/// <summary>
/// Access to WinGet through the in-process COM Client SDK. This deliberately avoids shelling out to
/// winget.exe: no console process, no temporary output files and no parsing
/// of locale-dependent command output.
/// </summary>
public static class PackageAgent
{
    public static bool IsElevated { get; } =
        new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);

    // installations, removals and queries are serialised: the COM proxy is shared, and two concurrent installs
    // from RENDAREN itself are never what the user meant anyway.
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly object SessionLock = new();
    private static Session? session;
    private static int sessionLeases;

    private const uint ResultLimit = 200;
    private const int MaxVersionList = 50;

    /// <summary>
    /// The catalogue shelves offered for browsing, each defined by tags and a few featured package ids.
    /// </summary>
    public static IReadOnlyList<CatalogShelf> Shelves { get; } =
    [
        new CatalogShelf("Browser", ["browser", "web-browser"],
            ["Mozilla.Firefox", "Google.Chrome", "Microsoft.Edge", "Brave.Brave", "Vivaldi.Vivaldi", "Opera.Opera"]),
        new CatalogShelf(Strings.Shelf_Development, ["developer-tools", "ide", "code-editor", "programming", "git", "sdk"],
            ["Microsoft.VisualStudioCode", "Git.Git", "Notepad++.Notepad++", "Microsoft.PowerShell", "Microsoft.WindowsTerminal",
             "Python.Python.3.13", "Microsoft.VisualStudio.2022.Community", "JetBrains.Toolbox"]),
        new CatalogShelf(Strings.Shelf_Office, ["office", "pdf", "notes", "spreadsheet", "word-processor", "document"],
            ["TheDocumentFoundation.LibreOffice", "Adobe.Acrobat.Reader.64-bit", "SumatraPDF.SumatraPDF", "Obsidian.Obsidian", "Notion.Notion"]),
        new CatalogShelf("Multimedia", ["media-player", "video", "audio", "music", "video-player"],
            ["VideoLAN.VLC", "Spotify.Spotify", "Audacity.Audacity", "OBSProject.OBSStudio", "HandBrake.HandBrake", "clsid2.mpc-hc"]),
        new CatalogShelf(Strings.Shelf_Graphics, ["image-editor", "graphics", "photo", "drawing", "screenshot"],
            ["GIMP.GIMP.3", "Inkscape.Inkscape", "dotPDN.PaintDotNet", "IrfanSkiljan.IrfanView", "ShareX.ShareX", "Greenshot.Greenshot"]),
        new CatalogShelf(Strings.Shelf_Communication, ["chat", "messenger", "email", "video-conferencing", "voip"],
            ["Microsoft.Teams", "Zoom.Zoom", "SlackTechnologies.Slack", "Mozilla.Thunderbird", "OpenWhisperSystems.Signal", "Discord.Discord"]),
        new CatalogShelf(Strings.Shelf_Security, ["security", "password-manager", "encryption", "vpn", "privacy"],
            ["KeePassXCTeam.KeePassXC", "Bitwarden.Bitwarden", "DominikReichl.KeePass", "IDRIX.VeraCrypt", "WireGuard.WireGuard"]),
        new CatalogShelf(Strings.Shelf_System, ["utility", "system", "monitoring", "benchmark", "disk"],
            ["Microsoft.PowerToys", "Microsoft.Sysinternals.Suite", "voidtools.Everything", "CrystalDewWorld.CrystalDiskInfo",
             "WinDirStat.WinDirStat", "REALiX.HWiNFO"]),
        new CatalogShelf(Strings.Shelf_Network, ["network", "remote-desktop", "ssh", "ftp", "remote-access"],
            ["PuTTY.PuTTY", "WinSCP.WinSCP", "WiresharkFoundation.Wireshark", "mRemoteNG.mRemoteNG", "TeamViewer.TeamViewer", "AnyDesk.AnyDesk"]),
        new CatalogShelf(Strings.Shelf_Archives, ["archiver", "compression", "zip", "7z"],
            ["7zip.7zip", "RARLab.WinRAR", "Giorgiotani.Peazip", "M2Team.NanaZip"]),
        new CatalogShelf(Strings.Shelf_Cloud, ["cloud", "sync", "backup", "file-sync"],
            ["Microsoft.OneDrive", "Google.GoogleDrive", "Dropbox.Dropbox", "Nextcloud.NextcloudDesktop", "Syncthing.Syncthing"]),
        new CatalogShelf(Strings.Shelf_Games, ["game", "games", "gaming"],
            ["Valve.Steam", "EpicGames.EpicGamesLauncher", "GOG.Galaxy"]),
    ];

    /// <summary>
    /// Allows an interactive WinGet/MSIX package UI process to come to the foreground over RENDAREN.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CoAllowSetForegroundWindow(IntPtr unknown, IntPtr reserved);

    private static Session Current()
    {
        WinGetPlatform.DemandSupported();
        lock (SessionLock)
            return sessionLeases > 0 ? (session ??= new Session()) : (session ?? new Session());
    }

    /// <summary>True when the COM SDK is currently connected to a RENDAREN session instead of using a short-lived one.</summary>
    internal static bool HasSession
    {
        get
        {
            lock (SessionLock)
                return session is not null;
        }
    }

    /// <summary>
    /// Keeps one in-process WinGet SDK connection alive while a long-running RENDAREN phase uses multiple operations,
    /// for example settings apply searches for each app and then installs it. Dispose reverts to stateless WinRT
    /// activation so ordinary searches/browsing do not retain a COM session for the rest of the app's lifetime.
    /// </summary>
    public static IDisposable AcquireSession()
    {
        lock (SessionLock)
            sessionLeases++;
        return new SessionLease();
    }

    /// <summary>
    /// Re-reads the source list by dropping the cached PackageManager and the catalogue cache. Called after
    /// adding/removing a source elsewhere.
    /// </summary>
    public static void Refresh()
    {
        lock (SessionLock)
            session = null;
        CatalogCache.Clear();
    }

    /// <summary>
    /// Releases the SDK session created by RENDAREN' package experience and forgets any outstanding session leases.
    /// </summary>
    public static void Shutdown()
    {
        lock (SessionLock)
        {
            session = null;
            sessionLeases = 0;
        }
    }

    public static Task<WinGetStatus> GetStatusAsync()
    {
        if (WinGetPlatform.UnsupportedReason is string unsupported)
            return Task.FromResult(new WinGetStatus(false, "", [], unsupported)
            {
                CanInstall = false,
                TechnicalDetails = unsupported,
            });
        return Task.Run(GetSdkStatus);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WinGetStatus GetSdkStatus()
    {
        try
        {
            PackageManager manager = Current().Manager;
            IReadOnlyList<PackageCatalogReference> catalogs = manager.GetPackageCatalogs();
            List<string> names = [];
            for (int i = 0; i < catalogs.Count; i++)
                names.Add(catalogs[i].Info.Name);
            return new WinGetStatus(true, manager.Version, names, null);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
            or TypeInitializationException or DllNotFoundException)
        {
            return new WinGetStatus(false, "", [], Strings.Agent_NotAvailable) { TechnicalDetails = ex.ToString() };
        }
    }

    /// <summary>Lists all installed packages and annotating which updates are available. (Mirror of <c>winget list --accept-source-agreements</c>).</summary>
    public static Task<IReadOnlyList<PackageInfo>> GetInstalledAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<PackageInfo>>(() =>
        {
            PackageCatalog local = Connect(Current(), CompositeSearchBehavior.LocalCatalogs);
            cancellationToken.ThrowIfCancellationRequested();
            List<PackageInfo> matches = Matches(local.FindPackages(new FindPackagesOptions()), cancellationToken);
            // The SDK catalog is the set (and the update state); the registry supplies each package's Windows "estimated size"
            // so the row reads like the classic Programs list.
            var inventory = InstalledPackageInventory.Read(cancellationToken);
            return matches.Select(inventory.Enrich).OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, cancellationToken);

    /// <summary>Searches across all configured catalogues on Name/Id/Moniker (WinGet's default matching).</summary>
    public static Task<IReadOnlyList<PackageInfo>> SearchAsync(string query, CancellationToken cancellationToken) => Task.Run<IReadOnlyList<PackageInfo>>(
        () =>
        {
            PackageCatalog combined = Connect(Current(), CompositeSearchBehavior.RemotePackagesFromAllCatalogs);
            FindPackagesOptions options = new() { ResultLimit = ResultLimit };
            options.Selectors.Add(new PackageMatchFilter
            {
                Field = PackageMatchField.CatalogDefault,
                Option = PackageFieldMatchOption.ContainsCaseInsensitive,
                Value = query,
            });
            cancellationToken.ThrowIfCancellationRequested();
            return Matches(combined.FindPackages(options), cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// The packages of one shelf from the <c>winget</c> source: one search per tag plus a lookup for each
    /// featured id. Results are cached per shelf.
    /// </summary>
    public static Task<IReadOnlyList<PackageInfo>> BrowseAsync(
        PackageAgent.CatalogShelf shelf, CancellationToken cancellationToken) => Task.Run(() =>
        {
            string cacheKey = "shelf:" + string.Join(",", shelf.Tags) + "|" + string.Join(",", shelf.Featured);
            IReadOnlyList<PackageInfo>? cached = CatalogCache.Get(cacheKey);
            if (cached is not null) return cached;

            PackageCatalog catalog = Current().WingetSource();
            Dictionary<string, PackageInfo> found = new(StringComparer.OrdinalIgnoreCase);
            // One FindPackages per tag or id, deduplicating while we go.
            const PackageFieldMatchOption eqIgnoreCase = PackageFieldMatchOption.EqualsCaseInsensitive;
            void Run(PackageMatchField field, PackageFieldMatchOption option, string value)
            {
                FindPackagesOptions options = new();
                options.Filters.Add(new PackageMatchFilter { Field = field, Option = option, Value = value });
                IReadOnlyList<MatchResult> results = catalog.FindPackages(options).Matches;
                for (int i = 0; i < results.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    CatalogPackage p = results[i].CatalogPackage;
                    found.TryAdd(p.Id, CatalogEntry(p));
                }
            }

            foreach (string tag in shelf.Tags)
                Run(PackageMatchField.Tag, eqIgnoreCase, tag);
            // The known names by Id — a handful of cheap lookups.
            foreach (string id in shelf.Featured.Where(id => !found.ContainsKey(id)))
                Run(PackageMatchField.Id, eqIgnoreCase, id);

            // Featured first, in their own order, then the rest alphabetically.
            List<PackageInfo> featured = shelf.Featured.Select(id => found.GetValueOrDefault(id)).OfType<PackageInfo>().ToList();
            List<PackageInfo> ordered = featured.Concat(found.Values.Except(featured)
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)).ToList();
            CatalogCache.Put(cacheKey, ordered);
            return (IReadOnlyList<PackageInfo>)ordered;
        }, cancellationToken);

    /// <summary>
    /// Every package in the <c>winget</c> source, with only id and name, sorted by name and cached.
    /// Progress is reported in percent while the entries are built.
    /// </summary>
    public static Task<IReadOnlyList<PackageInfo>> ListAllAsync(IProgress<int>? progress, CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<PackageInfo>>(() =>
        {
            IReadOnlyList<PackageInfo>? cached = CatalogCache.Get("all");
            if (cached is not null)
                return cached;

            IReadOnlyList<MatchResult> matches = Current().WingetSource()
                .FindPackages(new FindPackagesOptions()).Matches;
            List<PackageInfo> all = new(matches.Count);
            for (int i = 0; i < matches.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                all.Add(CatalogEntry(matches[i].CatalogPackage));
                // Building tens of thousands of COM wrappers is the slow part — the grid itself is virtual.
                if (i % 500 == 0)
                    progress?.Report(i * 100 / Math.Max(1, matches.Count));
            }

            List<PackageInfo> ordered = all.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            CatalogCache.Put("all", ordered);
            return ordered;
        }, cancellationToken);

    private static PackageInfo CatalogEntry(CatalogPackage p) =>
        new(p.Id, p.Name, "", "", "", "winget", Installed: false, UpdateAvailable: false);

    /// <summary>
    /// One package's publisher and latest version, looked up on demand for a single package.
    /// </summary>
    public static Task<PackageInfo> GetSummaryAsync(PackageInfo package, CancellationToken cancellationToken) => Task.Run(
        () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            CatalogPackage p = Find(Current(), package, metadataOnly: true);
            PackageVersionInfo? version = p.DefaultInstallVersion ?? p.InstalledVersion;
            return package with { Publisher = version?.Publisher ?? "", AvailableVersion = version?.Version ?? "" };
        }, cancellationToken);

    /// <summary>
    /// The version list and metadata behind the package-details dialog. Deliberately on demand (not per search row)
    /// because metadata can require the source's offline data.
    /// </summary>
    public static Task<PackageDetails> GetDetailsAsync(PackageInfo package, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            CatalogPackage p = Find(Current(), package, metadataOnly: true);
            PackageVersionInfo? version = p.DefaultInstallVersion ?? p.InstalledVersion;

            List<string> versions = [];
            for (int i = 0; i < p.AvailableVersions.Count && i < MaxVersionList; i++)
                versions.Add(p.AvailableVersions[i].Version);

            if (version is null || p.DefaultInstallVersion is null)
                return new PackageDetails(p.Id, p.Name, version?.Publisher ?? "", "", "", "", "", "", versions);

            CatalogPackageMetadata m = version.GetCatalogPackageMetadata();
            List<string> tags = [];
            for (int i = 0; i < m.Tags.Count; i++) tags.Add(m.Tags[i]);
            List<PackageIconInfo> icons = [];
            for (int i = 0; i < m.Icons.Count; i++) icons.Add(new PackageIconInfo(m.Icons[i].Url, m.Icons[i].Sha256));

            return new PackageDetails(
                p.Id, p.Name, m.Publisher,
                string.IsNullOrWhiteSpace(m.Description) ? m.ShortDescription : m.Description,
                m.PackageUrl, m.License, m.LicenseUrl, m.ReleaseNotesUrl, versions)
            {
                AvailableVersion = version.Version,
                Author = m.Author,
                PublisherUrl = m.PublisherUrl,
                SupportUrl = m.PublisherSupportUrl,
                PrivacyUrl = m.PrivacyUrl,
                Copyright = m.Copyright,
                Locale = m.Locale,
                ReleaseNotes = m.ReleaseNotes,
                InstallationNotes = m.InstallationNotes,
                Tags = tags,
                Icons = icons,
            };
        }, cancellationToken);

    public static Task<PackageInfo> ResolveAsync(
        PackageInfo package, CancellationToken cancellationToken) => Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            CatalogPackage p = Find(Current(), package with { Installed = false }, metadataOnly: false);
            // UpgradePackageAsync takes the *installed* CatalogPackage + the exact target
            // version, and individual PackageVersionInfo entries are what report the current and
            // available versions.
            PackageVersionInfo? installed = p.InstalledVersion;
            PackageVersionInfo? available = p.DefaultInstallVersion;
            return new PackageInfo(p.Id, p.Name, available?.Publisher ?? "",
                installed?.Version ?? "", available?.Version ?? "",
                available?.PackageCatalog?.Info.Name ?? package.Source,
                installed is not null, installed is not null && p.IsUpdateAvailable)
            { InstalledId = installed?.Id ?? "", InstalledName = installed?.DisplayName ?? "", InstallerOverride = package.InstallerOverride };
        }, cancellationToken);

    public static Task<OperationResult> InstallAsync(
        PackageInfo package,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => RunAsync(
        package, (s, p) => s.Manager.InstallPackageAsync(p, InstallOptions(package.InstallerOverride)), progress, cancellationToken);

    public static Task<OperationResult> UpgradeAsync(
        PackageInfo package,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken) => RunAsync(
        package, (s, p) => s.Manager.UpgradePackageAsync(p, InstallOptions(package.InstallerOverride)), progress, cancellationToken);

    public static async Task<OperationResult> UninstallAsync(
        PackageInfo package, IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        AllowInstallerForeground();
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var s = Current();
            // Locate the installed entry off the UI thread, as RunAsync does — the local search
            // enumerates every installed package.
            CatalogPackage installed = await Task.Run(() => Find(s, package, metadataOnly: false), cancellationToken);
            AllowInstallerForeground();
            var op = s.Manager.UninstallPackageAsync(installed, new UninstallOptions
            {
                PackageUninstallMode = PackageUninstallMode.Silent,
            });
            var progressReporter = new Progress<UninstallProgress>(u => progress?.Report(new OperationProgress(u.State switch
            {
                PackageUninstallProgressState.Queued => Strings.Stage_Queued,
                PackageUninstallProgressState.Uninstalling => Strings.Stage_Uninstalling,
                PackageUninstallProgressState.PostUninstall => Strings.Stage_Finishing,
                _ => Strings.Stage_Done,
            }, (int)(u.UninstallationProgress * 100))));
            UninstallResult result = await op.AsTask(cancellationToken, progressReporter);

            bool succeeded = result.Status == UninstallResultStatus.Ok;
            return new OperationResult(
                package.Id, package.Name, succeeded,
                succeeded ? Strings.Result_Removed : UninstallText(result.Status),
                ErrorCode(result.ExtendedErrorCode, result.UninstallerErrorCode),
                result.RebootRequired);
        }
        finally { Gate.Release(); }
    }

    private static async Task<OperationResult> RunAsync(
        PackageInfo package, Func<Session, CatalogPackage, Windows.Foundation.IAsyncOperationWithProgress<InstallResult, InstallProgress>> start,
        IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        AllowInstallerForeground();
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var s = Current();
            CatalogPackage catalog = await Task.Run(() => Find(s, package, metadataOnly: false), cancellationToken);
            var progressReporter = new Progress<InstallProgress>(i => progress?.Report(i.State switch
            {
                PackageInstallProgressState.Queued => new OperationProgress(Strings.Stage_Queued, 0),
                PackageInstallProgressState.Downloading =>
                    new OperationProgress(Strings.Stage_Download, (int)(i.DownloadProgress * 100)),
                PackageInstallProgressState.Installing =>
                    new OperationProgress(Strings.Stage_Installing, (int)(i.InstallationProgress * 100)),
                PackageInstallProgressState.PostInstall => new OperationProgress(Strings.Stage_Finishing, 100),
                _ => new OperationProgress(Strings.Stage_Done, 100),
            }));
            AllowInstallerForeground();
            InstallResult result = await start(s, catalog).AsTask(cancellationToken, progressReporter);

            bool succeeded = result.Status == InstallResultStatus.Ok;
            return new OperationResult(
                package.Id, package.Name, succeeded,
                succeeded ? Strings.Result_Installed : InstallText(result.Status),
                ErrorCode(result.ExtendedErrorCode, result.InstallerErrorCode),
                result.RebootRequired);
        }
        finally { Gate.Release(); }
    }

    private static InstallOptions InstallOptions(string? installerOverride)
    {
        InstallOptions options = new()
        {
            // Installs and upgrades run silent, with package agreements accepted and any scope allowed.
            PackageInstallMode = PackageInstallMode.Silent,
            AcceptPackageAgreements = true,
            PackageInstallScope = PackageInstallScope.Any,
        };
        if (!string.IsNullOrWhiteSpace(installerOverride))
            options.ReplacementInstallerArguments = installerOverride;
        return options;
    }

    /// <summary>
    /// Uses WinGet's own SDK interop surface. The managed WinRT type is private, so reach its underlying COM object
    /// through the same WinRT runtime API WinGet wraps it with, then call the Windows SDK header's documented
    /// <c>CoAllowSetForegroundWindow</c> entry point.
    /// </summary>
    internal static int AllowInstallerForeground()
    {
        try
        {
            PackageManager manager = Current().Manager;
            var result = CoAllowSetForegroundWindow(((IWinRTObject)manager).NativeObject.ThisPtr, IntPtr.Zero);
            GC.KeepAlive(manager);
            return result;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return ex.HResult;
        }
    }

    private static PackageCatalog Connect(Session s, CompositeSearchBehavior behavior)
    {
        IReadOnlyList<PackageCatalogReference> catalogs = s.Manager.GetPackageCatalogs();
        CreateCompositePackageCatalogOptions composite = new() { CompositeSearchBehavior = behavior };
        for (int i = 0; i < catalogs.Count; i++)
        {
            PackageCatalogReference reference = catalogs[i];
            reference.AcceptSourceAgreements = true;
            composite.Catalogs.Add(reference);
        }

        ConnectResult connect = s.Manager.CreateCompositePackageCatalog(composite).Connect();
        if (connect.Status != ConnectResultStatus.Ok)
            throw new InvalidOperationException(string.Format(Strings.Agent_SourcesUnreachable, connect.Status));
        return connect.PackageCatalog;
    }

    /// <summary>
    /// Re-locates a package in the catalogue for install/upgrade/uninstall.
    /// <paramref name="metadataOnly"/> lets a <c>winget</c> package be looked up in that source directly.
    /// </summary>
    private static CatalogPackage Find(Session s, PackageInfo package, bool metadataOnly = false)
    {
        // Metadata lookups for winget packages go straight to that source; everything else searches the
        // installed catalogues or all remote ones.
        PackageCatalog source = metadataOnly && string.Equals(package.Source, "winget", StringComparison.OrdinalIgnoreCase)
            ? s.WingetSource()
            : Connect(s, package.Installed
                ? CompositeSearchBehavior.LocalCatalogs
                : CompositeSearchBehavior.RemotePackagesFromAllCatalogs);
        FindPackagesOptions options = new();
        options.Filters.Add(new PackageMatchFilter
        {
            Field = PackageMatchField.Id,
            Option = PackageFieldMatchOption.Equals,
            Value = package.Id,
        });
        IReadOnlyList<MatchResult> matches = source.FindPackages(options).Matches;
        for (int i = 0; i < matches.Count; i++)
        {
            CatalogPackage candidate = matches[i].CatalogPackage;
            // the one whose default install is from the source the user chose.
            if (package.Source.Length > 0 && !string.Equals(candidate.DefaultInstallVersion?.PackageCatalog?.Info.Name,
                package.Source, StringComparison.OrdinalIgnoreCase))
                continue;
            return candidate;
        }
        throw new InvalidOperationException(string.Format(Strings.Agent_PackageGone, package.Id));
    }

    private static List<PackageInfo> Matches(FindPackagesResult result, CancellationToken cancellationToken)
    {
        if (result.Status != FindPackagesResultStatus.Ok)
            throw new InvalidOperationException(string.Format(Strings.Agent_SearchFailed, result.Status));

        List<PackageInfo> packages = [];
        for (int i = 0; i < result.Matches.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CatalogPackage catalog = result.Matches[i].CatalogPackage;
            PackageVersionInfo? installed = catalog.InstalledVersion;
            PackageVersionInfo? available = catalog.DefaultInstallVersion;
            packages.Add(new PackageInfo(catalog.Id, catalog.Name,
                installed?.Publisher ?? available?.Publisher ?? "",
                installed?.Version ?? "", available?.Version ?? "",
                available?.PackageCatalog?.Info.Name ?? "",
                installed is not null,
                installed is not null && catalog.IsUpdateAvailable)
            {
                InstalledId = installed?.Id ?? "",
                InstalledName = installed?.DisplayName ?? "",
                InstallLocation = Metadata(installed, PackageVersionMetadataField.InstalledLocation),
                InstalledScope = Metadata(installed, PackageVersionMetadataField.InstalledScope),
            });
        }
        return packages;
    }

    private static string Metadata(PackageVersionInfo? version, PackageVersionMetadataField field)
    {
        try
        {
            return version?.GetMetadata(field) ?? "";
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException)
        {
            return "";
        }
    }

    private static string ErrorCode(Exception? extended, uint installer)
    {
        if (extended is not null && extended.HResult != 0)
            return $"0x{extended.HResult:X8}";
        return installer != 0 ? string.Format(Strings.PackageAgent_InstallerError, installer) : "";
    }

    private static string InstallText(InstallResultStatus status) => status switch
    {
        InstallResultStatus.BlockedByPolicy => Strings.Result_BlockedByPolicy,
        InstallResultStatus.CatalogError => Strings.Result_CatalogError,
        InstallResultStatus.DownloadError => Strings.Result_DownloadError,
        InstallResultStatus.InstallError => Strings.Result_InstallError,
        InstallResultStatus.ManifestError => Strings.Result_ManifestError,
        InstallResultStatus.NoApplicableInstallers => Strings.Result_NoInstaller,
        InstallResultStatus.NoApplicableUpgrade => Strings.Result_NoUpgrade,
        InstallResultStatus.PackageAgreementsNotAccepted => Strings.Result_AgreementsNotAccepted,
        InstallResultStatus.InvalidOptions => Strings.Result_InvalidOptions,
        _ => Strings.Result_InternalError,
    };

    private static string UninstallText(UninstallResultStatus status) => status switch
    {
        UninstallResultStatus.BlockedByPolicy => Strings.Result_BlockedByPolicy,
        UninstallResultStatus.CatalogError => Strings.Result_CatalogError,
        UninstallResultStatus.UninstallError => Strings.Result_UninstallError,
        UninstallResultStatus.ManifestError => Strings.Result_ManifestError,
        UninstallResultStatus.InvalidOptions => Strings.Result_InvalidOptions,
        _ => Strings.Result_InternalError,
    };

    /// <summary>
    /// A reusable catalogue filter: WinGet has no category field (its Tag/Command/Moniker are free-form
    /// keywords authors add), so a shelf is defined by the keywords a package of that kind would carry — plus a few
    /// packages that are featured by id.
    /// </summary>
    public sealed record CatalogShelf(string Name, string[] Tags, string[] Featured);

    private sealed class Session
    {
        public Session()
        {
        }

        public PackageManager Manager { get; } = new();
        private readonly object sync = new();
        private PackageCatalog? wingetSource;

        /// <summary>
        /// The public "winget" source only, connected directly rather than via a composite and kept for
        /// the lifetime of the session.
        /// </summary>
        public PackageCatalog WingetSource()
        {
            lock (sync)
            {
                if (wingetSource is not null)
                    return wingetSource;
                IReadOnlyList<PackageCatalogReference> catalogs = Manager.GetPackageCatalogs();
                for (int i = 0; i < catalogs.Count; i++)
                {
                    if (catalogs[i].Info.Name != "winget")
                        continue;
                    ConnectResult connect = catalogs[i].Connect();
                    if (connect.Status != ConnectResultStatus.Ok)
                        throw new InvalidOperationException(string.Format(Strings.Agent_SourceUnreachable, connect.Status));
                    return wingetSource = connect.PackageCatalog;
                }
                throw new InvalidOperationException(Strings.Agent_NoWingetSource);
            }
        }
    }

    private sealed class SessionLease : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) != 0)
                return;
            lock (SessionLock)
            {
                if (sessionLeases <= 0)
                    return;
                sessionLeases--;
                if (sessionLeases == 0)
                    session = null;
            }
        }
    }
}
