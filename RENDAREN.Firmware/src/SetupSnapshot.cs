using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using Microsoft.Win32;

namespace RENDAREN.Firmware;

/// <summary>
/// Immutable inputs to the Setup editor and every save, deploy and verify
/// decision.
/// </summary>
internal sealed record SetupSnapshot(
    string ExportPath,
    IReadOnlyList<SetupFormSetView> FormSets,
    int PackageListCount,
    int ConfigBlockCount,
    int EfiVariableCount,
    UefiBootState Boot)
{
    /// <summary>
    /// Identifying machine strings for the display header only - manufacturer,
    /// product and firmware identifier. Empty off Windows or when unreadable.
    /// </summary>
    public IReadOnlyDictionary<string, string> SystemInformation { get; init; }
        = new Dictionary<string, string>();

    public WindowsPrivilegeResult RuntimePrivilege { get; init; }

    public MachineAccessContext Access { get; init; } = MachineAccessContext.Offline;

    public string OfflineExportPath { get; init; }

    public IReadOnlyList<HiiConfigSnapshotBlock> ConfigBlocks { get; init; }
        = Array.Empty<HiiConfigSnapshotBlock>();

    public IReadOnlyList<AmiMenuTabReference> MenuTabs { get; init; }
        = Array.Empty<AmiMenuTabReference>();

    public OfflineImageOrigin ImageOrigin { get; init; }

    public bool ImageVersionMatched { get; init; }

    public string InstalledBiosVersion { get; init; }

    public IReadOnlyList<WriteVerification> Verifications { get; init; }
        = Array.Empty<WriteVerification>();

    public IReadOnlyList<HiiNameValueVerification> NameValueVerifications { get; init; }
        = Array.Empty<HiiNameValueVerification>();

    public IReadOnlyList<HiiNameValueTextVerification> NameValueTextVerifications { get; init; }
        = Array.Empty<HiiNameValueTextVerification>();

    public IReadOnlyList<HiiNameValueOrderedListVerification> NameValueOrderedListVerifications { get; init; }
        = Array.Empty<HiiNameValueOrderedListVerification>();

    public IReadOnlyList<HiiBufferVerification> BufferVerifications { get; init; }
        = Array.Empty<HiiBufferVerification>();

    /// <summary>
    /// Effective settings reported by the firmware setting sources.
    /// </summary>
    public IReadOnlyList<EffectiveSetting> ProviderSettings { get; init; }
        = Array.Empty<EffectiveSetting>();

    /// <summary>
    /// Everything the source managers can see about this machine and the
    /// package the editor is showing.
    /// </summary>
    public FirmwareSourceSnapshot DiscoveredSources { get; init; }
}

/// <summary>
/// Builds the Setup editor snapshot from the loaded firmware machine.
/// </summary>
internal static class SetupSnapshotLoader
{
    /// <summary>
    /// Builds a snapshot from an already-discovered source set without reading
    /// the extraction artifacts.
    /// </summary>
    public static SetupSnapshot FromSources(FirmwareSourceSnapshot sources) => new(
        ExportPath: "",
        FormSets: Array.Empty<SetupFormSetView>(),
        PackageListCount: 0,
        ConfigBlockCount: 0,
        EfiVariableCount: 0,
        Boot: null)
    {
        SystemInformation = ReadSystemInformation(),
        ProviderSettings = FirmwareSettingSourceAdapter.Enumerate(sources.SettingSources().ToArray()),
        DiscoveredSources = sources,
    };

    /// <param name="discoveredSources">
    /// Optional product snapshot. Discovery belongs to the application startup
    /// session and is reused from there; only the machine load and any view
    /// side-channels re-run here.
    /// </param>
    public static SetupSnapshot Load(
        string source,
        bool enableWrites = false,
        IUefiVariableAccess runtime = null,
        FirmwareWriteJournal journal = null,
        IHiiNameValueBackend nameValueBackend = null,
        HiiNameValueWriteJournal nameValueJournal = null,
        HiiNameValueTextWriteJournal nameValueTextJournal = null,
        HiiNameValueOrderedListWriteJournal nameValueOrderedListJournal = null,
        IHiiBufferBackend bufferBackend = null,
        HiiBufferWriteJournal bufferJournal = null,
        IUefiBootManagerMutation bootManagerMutation = null,
        bool enableBootManagerWrites = false,
        string offlineExportPath = null,
        IHiiBufferBackend oemBufferBackend = null,
        FirmwareSourceSnapshot discoveredSources = null)
    {
        var exportPath = ResolveExportPath(source);

        // Derived BEFORE the file load so a stale companion yields a blob-only
        // setup set instead of the load-time agreement exception - the same
        // sequence the deploy route uses.
        offlineExportPath ??= SetupSourceCache.OfflineCompanion(exportPath);

        var machine = MachineSnapshotLoader.Load(
            exportPath,
            enableWrites,
            runtime,
            journal,
            currentTimeSource: null,
            nameValueBackend,
            nameValueJournal,
            nameValueTextJournal,
            nameValueOrderedListJournal,
            bufferBackend,
            bufferJournal,
            discoveredSources?.SettingSources(),
            bootManagerMutation,
            enableBootManagerWrites,
            offlineExportPath,
            oemBufferBackend: oemBufferBackend);

        var snapshot = new SetupSnapshot(
            exportPath,
            machine.FormSets
                .Select(x => new SetupFormSetView(x.FormSet, x.Values)
                {
                    Snapshot = x.Snapshot,
                    DefinitionSource = x.DefinitionSource,
                })
                .ToArray(),
            machine.PackageListCount,
            machine.Blocks.Count,
            machine.EfiVariableCount,
            machine.Boot)
        {
            SystemInformation = ReadSystemInformation(),
            RuntimePrivilege = machine.Privilege,
            Access = machine.Access,
            OfflineExportPath = machine.OfflineExportPath,
            ImageOrigin = machine.ImageOrigin,
            ImageVersionMatched = machine.ImageVersionMatched,
            InstalledBiosVersion = machine.InstalledBiosVersion,
        };

        var tabs = AmiMenuFile.TryRead(Path.GetDirectoryName(exportPath));

        return snapshot with
        {
            MenuTabs = tabs is { Count: > 0 }
                ? tabs
                : AmiMenuFile.TryRead(machine.OfflineExportPath is null
                    ? null
                    : Path.GetDirectoryName(machine.OfflineExportPath)),
            ConfigBlocks = machine.Blocks,
            Verifications = machine.Verifications,
            NameValueVerifications = machine.NameValueVerifications,
            NameValueTextVerifications = machine.NameValueTextVerifications,
            NameValueOrderedListVerifications = machine.NameValueOrderedListVerifications,
            BufferVerifications = machine.BufferVerifications,
            ProviderSettings = machine.ProviderSettings,
            DiscoveredSources = discoveredSources,
        };
    }

    /// <summary>
    /// Identifying strings for the machine being read. Vendor, version, date,
    /// manufacturer and product come from the registry's BIOS description.
    /// This only identifies the machine to a person; it is not an authority
    /// for any verification.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadSystemInformation()
    {
        var values = new Dictionary<string, string>();
        if (!OperatingSystem.IsWindows())
        {
            return values;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            foreach (var (name, label) in new[]
            {
                ("BIOSVendor", Strings.SetupSnapshotLoader_BiosVendor),
                ("BIOSVersion", Strings.SetupPresentationModel_BiosVersion),
                ("BIOSReleaseDate", Strings.SetupSnapshotLoader_BiosReleaseDate),
                ("SystemManufacturer", Strings.SetupSnapshotLoader_Manufacturer),
                ("SystemProductName", Strings.SetupSnapshotLoader_SystemModel),
            })
            {
                var value = key?.GetValue(name);
                var text = value is string[] lines ? string.Join(" ", lines) : value as string;
                if (!string.IsNullOrWhiteSpace(text))
                {
                    values[label] = text;
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or
                                       IOException)
        {
            // Read for display only; absence changes nothing.
        }

        return values;
    }

    public static string ResolveExportPath(string source)
    {
        if (!string.IsNullOrWhiteSpace(source))
        {
            var supplied = Path.GetFullPath(source);
            if (Directory.Exists(supplied))
            {
                supplied = Path.Combine(supplied, "hii-export.bin");
            }

            return File.Exists(supplied)
                ? supplied
                : throw new FileNotFoundException(Strings.SetupSnapshotLoader_HiiExportNotFound, supplied);
        }

        // A discovered export wins over the committed artifact.
        var discovered = SetupSourceCache.TryResolveCachedExport(null, null);
        if (discovered is not null)
        {
            return discovered;
        }

        var current = Path.GetFullPath(Path.Combine(
            Environment.CurrentDirectory,
            "artifacts",
            "hii-export.bin"));
        if (File.Exists(current))
        {
            return current;
        }

        var bundled = Path.Combine(AppContext.BaseDirectory, "artifacts", "hii-export.bin");
        return File.Exists(bundled)
            ? bundled
            : throw new FileNotFoundException(
                Strings.SetupSnapshotLoader_NoHiiExportBinWasFoundPassAnArtifactsDirectoryOrTheExportFileAsTh);
    }
}
