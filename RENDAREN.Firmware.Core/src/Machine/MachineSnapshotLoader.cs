/*
 * Builds a MachineSnapshot from an HII export and the companion files beside it. Load parses the
 * export's package lists into form sets and reads hii-config.txt and hii-efivars.bin as captured
 * blocks. It then decides which live access exists and gives each form set a value source listing
 * the runtime, the OEM backends and finally the capture. Form sets from a second, offline export
 * are added when their GUIDs are new, the boot variables are read live or from the captured
 * efivars, and every supplied write journal is checked against what can be read now.
 * ReadDefinitions is the capture-only path, and BackendQuestionValueSource reads question values
 * through the OEM backends.
 */
using System.Text;
using Microsoft.Win32;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Hii.Strings;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

public sealed record MachineFormSet(FirmwareSetupFormSet FormSet, IFirmwareSetupQuestionValueSourceWithOrigin Values,
    IFirmwareSetupQuestionValueSourceWithOrigin? Snapshot, HiiDefinitionSource DefinitionSource);

public sealed record MachineSnapshot(string ExportPath, IReadOnlyList<MachineFormSet> FormSets, int PackageListCount,
    IReadOnlyList<HiiConfigSnapshotBlock> Blocks, int EfiVariableCount, UefiBootState? Boot, MachineAccessContext Access)
{
    /// <summary>
    /// Null unless an offline export other than the main one existed and was joined.
    /// </summary>
    public string? OfflineExportPath { get; init; }
    public WindowsPrivilegeResult? Privilege { get; init; }
    public OfflineImageOrigin? ImageOrigin { get; init; }
    public bool ImageVersionMatched { get; init; }
    public string? InstalledBiosVersion { get; init; }
    /// <summary>
    /// Each verification list stays empty unless Load received its journal and a matching way to
    /// read the current value.
    /// </summary>
    public IReadOnlyList<WriteVerification> Verifications { get; init; } = [];
    public IReadOnlyList<HiiNameValueVerification> NameValueVerifications { get; init; } = [];
    public IReadOnlyList<HiiNameValueTextVerification> NameValueTextVerifications { get; init; } = [];
    public IReadOnlyList<HiiNameValueOrderedListVerification> NameValueOrderedListVerifications { get; init; } = [];
    public IReadOnlyList<HiiBufferVerification> BufferVerifications { get; init; } = [];
    public IReadOnlyList<EffectiveSetting> ProviderSettings { get; init; } = [];
}

/// <summary>
/// Loads hii-export.bin with the companions in its folder (hii-config.txt, hii-efivars.bin, hii-origin.json), joins an offline image export's
/// form sets, reads live values and boot variables when a UEFI runtime is at hand, and verifies journalled writes of earlier boots.
/// </summary>
public static class MachineSnapshotLoader
{
    public const string ConfigFileName = "hii-config.txt";
    public const string EfiVariablesFileName = "hii-efivars.bin";

    public static MachineSnapshot Load(string exportPath, bool useWindowsRuntime = true, IUefiVariableAccess? runtime = null,
        FirmwareWriteJournal? journal = null, Func<DateTimeOffset>? currentTimeSource = null, IHiiNameValueBackend? nameValueBackend = null,
        HiiNameValueWriteJournal? nameValueJournal = null, HiiNameValueTextWriteJournal? nameValueTextJournal = null,
        HiiNameValueOrderedListWriteJournal? nameValueOrderedListJournal = null, IHiiBufferBackend? bufferBackend = null,
        HiiBufferWriteJournal? bufferJournal = null, IEnumerable<IFirmwareSettingSource>? additionalSources = null,
        IUefiBootManagerMutation? bootManagerMutation = null, bool enableBootManagerWrites = false, string? offlineExportPath = null,
        IHiiBufferBackend? oemBufferBackend = null)
    {
        // The full path is stored in the snapshot, and its folder is where the companions are
        // looked for.
        var path = Path.GetFullPath(exportPath);
        var directory = Path.GetDirectoryName(path);
        var (definitions, packageLists) = ReadFormSets(path);
        var (configBlocks, efiBlocks) = ReadCompanions(directory);
        // Config blocks come before efivar blocks, so a reader that takes the last matching block,
        // as HiiConfigRoutePlanner does, prefers the efivars capture.
        List<HiiConfigSnapshotBlock> blocks = [.. configBlocks, .. efiBlocks];

        // The privilege is requested only when the Windows runtime is wanted, no runtime was
        // injected and the host is Windows; an injected runtime is used as it is.
        var privilege = useWindowsRuntime && runtime is null && OperatingSystem.IsWindows() ? WindowsUefiRuntime.EnableSystemEnvironmentPrivilege() : null;
        var variables = runtime ?? (privilege?.Enabled == true ? new WindowsUefiVariableAccess() : null);
        var probe = new UefiVariableProbe(variables);
        // The OEM buffer backend is used only when no buffer backend was given.
        bufferBackend ??= oemBufferBackend;
        // WritesEnabled needs the runtime to be wanted and at least one write path, either
        // variables or a backend; boot-manager writes need both the switch and a mutation backend.
        var access = new MachineAccessContext(useWindowsRuntime && (variables is not null || nameValueBackend is not null || bufferBackend is not null),
            enableBootManagerWrites && bootManagerMutation is not null, variables is not null, probe)
        {
            Runtime = variables, NameValueBackend = nameValueBackend, BufferBackend = bufferBackend, BootManagerMutation = bootManagerMutation,
        };

        // A readable origin file marks the definitions as external; without it they count as
        // captured from the variable.
        var origin = OfflineImageOrigin.TryRead(directory);
        var installed = InstalledBiosVersion();
        // The capture source is always built and kept separately as Snapshot; with neither a
        // runtime nor a backend it is also the only value source.
        MachineFormSet Join(FirmwareSetupFormSet set, IReadOnlyList<HiiConfigSnapshotBlock> captured, HiiDefinitionSource source)
        {
            var snapshot = new HiiConfigSnapshotQuestionValueSource(set, captured);
            List<IFirmwareSetupQuestionValueSource> sources = [];
            if (variables is not null) sources.Add(new WindowsFirmwareSetupQuestionValueSource(set, probe));
            if (nameValueBackend is not null || bufferBackend is not null) sources.Add(new BackendQuestionValueSource(set, nameValueBackend, bufferBackend));
            return new MachineFormSet(set, sources.Count == 0 ? snapshot : new CompositeFirmwareSetupQuestionValueSource([.. sources, snapshot]), snapshot, source);
        }
        var formSets = definitions.Select(x => Join(x, blocks, origin is null ? HiiDefinitionSource.CapturedVariable : HiiDefinitionSource.External)).ToList();
        var offline = offlineExportPath is null ? null : Path.GetFullPath(offlineExportPath);
        // The offline export is joined only when it exists and is not the main export; its form
        // sets read values from the companions in its own folder, those whose GUID the main export
        // already has are skipped, and otherwise OfflineExportPath stays null.
        if (offline is not null && offline != path && File.Exists(offline))
        {
            var (offlineConfig, offlineEfi) = ReadCompanions(Path.GetDirectoryName(offline));
            var known = formSets.Select(x => x.FormSet.Guid).ToHashSet();
            formSets.AddRange(ReadFormSets(offline).FormSets.Where(x => !known.Contains(x.Guid))
                .Select(x => Join(x, [.. offlineConfig, .. offlineEfi], HiiDefinitionSource.External)));
        }
        else offline = null;

        // Only whole-variable blocks, at offset 0, count, and the last match wins.
        byte[]? Captured(string name, Guid guid) =>
            efiBlocks.LastOrDefault(x => x.Offset == 0 && x.Name == name && x.Guid == guid)?.Value;
        // With a runtime present the capture is never consulted, and an unavailable read gives
        // null.
        byte[]? Variable(string name, Guid guid) => variables is null ? Captured(name, guid) : probe.Get(name, guid) is { Available: true } r ? r.Data : null;
        // Live reads are labelled as runtime values and captured ones as the boot snapshot.
        var boot = UefiBootState.Read(name => Variable(name, UefiGlobalSettings.GlobalVariable),
            variables is null ? FirmwareSetupValueOrigin.BootHiiSnapshot : FirmwareSetupValueOrigin.WindowsUefiRuntime);

        // Journal entries of an earlier boot are verified; the boot started "now" less the uptime.
        var now = currentTimeSource?.Invoke() ?? DateTimeOffset.UtcNow;
        // With an injected clock the boot time is now minus the tick count in whole seconds; e.g.
        // 1,000,000 s with 3,600,000 ms of uptime gives 996,400 s.
        var currentBoot = currentTimeSource is null ? FirmwareWriteJournal.CurrentBootUtc
            : DateTimeOffset.FromUnixTimeSeconds(now.ToUnixTimeSeconds() - Environment.TickCount64 / 1000);
        // Journalled variable writes can be checked only against live variables or captured
        // efivars.
        var canVerify = variables is not null || efiBlocks.Count > 0;
        (string?, string) Number(bool available, ulong? value, string detail) => (available ? value?.ToString() : null, detail);

        // Each Verify call gets the boot time and a reader that returns the current value as text,
        // or null with a reason: hex for variables, decimal for numeric name/value and buffer
        // fields, and hex of the bytes for ordered lists.
        return new MachineSnapshot(path, formSets, packageLists, blocks, efiBlocks.Count, boot, access)
        {
            OfflineExportPath = offline,
            Privilege = privilege,
            ImageOrigin = origin,
            ImageVersionMatched = OfflineImageOrigin.MatchesInstalled(origin?.FirmwareVersion, installed),
            InstalledBiosVersion = installed,
            Verifications = journal is null || !canVerify ? [] : [.. journal.Verify(currentBoot, e =>
                    Variable(e.VariableName, e.VendorGuid) is { } data ? (Convert.ToHexString(data), "") : (null, $"{e.VariableName} is not readable now."))
                .Select(x => new WriteVerification(x.Outcome, x.Entry, x.Detail))],
            NameValueVerifications = nameValueJournal is null || nameValueBackend is null ? [] : [.. nameValueJournal.Verify(currentBoot, e =>
                    nameValueBackend.Read(e.Target) is var r ? Number(r.Available, r.Value, r.Detail) : default)
                .Select(x => new HiiNameValueVerification(x.Outcome, x.Entry, x.Detail))],
            NameValueTextVerifications = nameValueTextJournal is null || nameValueBackend is null ? [] : [.. nameValueTextJournal.Verify(currentBoot, e =>
                    nameValueBackend.Read(e.Target) is var r ? (r.Available ? r.TextValue : null, r.Detail) : default)
                .Select(x => new HiiNameValueTextVerification(x.Outcome, x.Entry, x.Detail))],
            NameValueOrderedListVerifications = nameValueOrderedListJournal is null || nameValueBackend is null ? [] : [.. nameValueOrderedListJournal.Verify(currentBoot, e =>
                    nameValueBackend.Read(e.Target) is var r ? (r.Available && r.OrderedValues is { } v ? Convert.ToHexString([.. v]) : null, r.Detail) : default)
                .Select(x => new HiiNameValueOrderedListVerification(x.Outcome, x.Entry, x.Detail))],
            BufferVerifications = bufferJournal is null || bufferBackend is null ? [] : [.. bufferJournal.Verify(currentBoot, e =>
                    bufferBackend.Read(e.Target) is var r ? Number(r.Available, r.Value, r.Detail) : default)
                .Select(x => new HiiBufferVerification(x.Outcome, x.Entry, x.Detail))],
            ProviderSettings = FirmwareSettingSourceAdapter.Enumerate([.. additionalSources ?? []]),
        };
    }

    /// <summary>The form sets of an export, with values from the companions in its folder.</summary>
    public static IEnumerable<MachineFormSet> ReadDefinitions(string exportPath)
    {
        // Capture only: there is no runtime or backend, and the same snapshot source serves both
        // as the values and as Snapshot.
        var path = Path.GetFullPath(exportPath);
        var (config, efi) = ReadCompanions(Path.GetDirectoryName(path));
        List<HiiConfigSnapshotBlock> blocks = [.. config, .. efi];
        var origin = OfflineImageOrigin.TryRead(Path.GetDirectoryName(path));
        return ReadFormSets(path).FormSets.Select(set =>
        {
            var values = new HiiConfigSnapshotQuestionValueSource(set, blocks);
            return new MachineFormSet(set, values, values, origin is null ? HiiDefinitionSource.CapturedVariable : HiiDefinitionSource.External);
        }).ToArray();
    }

    /// <summary>
    /// Strings are parsed per package list, so each list's forms are built with that list's own
    /// string packages; the count returned is of package lists, not form sets.
    /// </summary>
    private static (IReadOnlyList<FirmwareSetupFormSet> FormSets, int PackageLists) ReadFormSets(string path)
    {
        var export = UefiHiiExportReader.Read(File.ReadAllBytes(path));
        var formSets = new List<FirmwareSetupFormSet>();
        foreach (var list in export.PackageLists)
        {
            var packages = HiiPackageListParser.ParsePackages(list.PackageStream);
            var strings = packages.Where(x => x.Header.Type == HiiPackageType.Strings).Select(x => HiiStringPackageParser.Parse(x.Data)).ToArray();
            var elements = packages.Where(x => x.Header.Type == HiiPackageType.Forms).SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data)));
            formSets.AddRange(FirmwareSetupModelBuilder.Build(elements, strings).FormSets);
        }
        return (formSets, export.PackageLists.Count);
    }

    private static (IReadOnlyList<HiiConfigSnapshotBlock> Config, IReadOnlyList<HiiConfigSnapshotBlock> EfiVariables) ReadCompanions(string? directory)
    {
        // A path with no folder yields no companions rather than an error.
        if (directory is null) return ([], []);
        var config = Path.Combine(directory, ConfigFileName);
        var efi = Path.Combine(directory, EfiVariablesFileName);
        IReadOnlyList<HiiConfigSnapshotBlock> configBlocks = [];
        if (File.Exists(config))
        {
            var bytes = File.ReadAllBytes(config);
            // UTF-16LE is assumed on an FF FE mark or a zero second byte, as in BOM-less ASCII
            // saved as UTF-16 ("A\0B\0"); anything else is read as UTF-8, and a leading BOM
            // character is removed in both cases.
            var unicode = bytes.Length >= 2 && (bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[1] == 0);
            configBlocks = [.. HiiConfigSnapshotParser.Parse((unicode ? Encoding.Unicode : Encoding.UTF8).GetString(bytes).TrimStart('\uFEFF'))];
        }
        // A missing efivars file just gives no blocks.
        return (configBlocks, File.Exists(efi) ? HiiEfiVarSnapshotReader.Read(File.ReadAllBytes(efi)) : []);
    }

    /// <summary>
    /// Returns null off Windows, when the key or value is missing, when the value is not a single
    /// string, or when access fails with one of the listed exceptions.
    /// </summary>
    private static string? InstalledBiosVersion()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            return key?.GetValue("BIOSVersion") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}

/// <summary>Question values read through the OEM name/value and buffer backends.</summary>
internal sealed class BackendQuestionValueSource(FirmwareSetupFormSet formSet, IHiiNameValueBackend? nameValue, IHiiBufferBackend? buffer)
    : IFirmwareSetupQuestionValueSourceWithOrigin, IFirmwareSetupQuestionBytesSource
{
    /// <summary>
    /// Questions are keyed by id across all forms, and the first one wins when an id repeats.
    /// </summary>
    private readonly Dictionary<ushort, FirmwareSetupQuestion> _questions = formSet.Forms.SelectMany(x => x.Questions)
        .GroupBy(x => x.QuestionId).ToDictionary(x => x.Key, x => x.First());

    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    /// <summary>
    /// Gives 0 and false when the question, its varstore, the matching backend or an available
    /// value is missing; name/value stores use the name/value backend and every other kind uses the
    /// buffer backend.
    /// </summary>
    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        (value, origin) = (0, FirmwareSetupValueOrigin.OemHiiNameValue);
        if (!_questions.TryGetValue(questionId, out var question) || formSet.VarStores.FirstOrDefault(x => x.VarStoreId == question.VarStoreId) is not { } store)
            return false;
        var read = store.Kind == FirmwareSetupVarStoreKind.NameValue
            ? nameValue?.Read(EffectiveSettingFactory.NameValueTarget(formSet, question, store)) is { Available: true, Value: { } v } ? v : (ulong?)null
            : buffer?.Read(EffectiveSettingFactory.BufferTarget(formSet, question, store)) is { Available: true, Value: { } b } ? b : null;
        value = read.GetValueOrDefault();
        return read is not null;
    }

    /// <summary>
    /// Only name/value stores give bytes: ordered values are copied as they are, otherwise text
    /// becomes UTF-16 with a terminating null (so "ab" gives 6 bytes); an empty result returns
    /// false.
    /// </summary>
    public bool TryGetQuestionBytes(ushort questionId, out byte[] bytes, out FirmwareSetupValueOrigin origin)
    {
        (bytes, origin) = ([], FirmwareSetupValueOrigin.OemHiiNameValue);
        if (nameValue is null || !_questions.TryGetValue(questionId, out var question)
            || formSet.VarStores.FirstOrDefault(x => x.VarStoreId == question.VarStoreId) is not { Kind: FirmwareSetupVarStoreKind.NameValue } store) return false;
        var read = nameValue.Read(EffectiveSettingFactory.NameValueTarget(formSet, question, store));
        bytes = !read.Available ? [] : read.OrderedValues is { } ordered ? [.. ordered] : read.TextValue is { } text ? Encoding.Unicode.GetBytes(text + "\0") : [];
        return bytes.Length > 0;
    }
}
