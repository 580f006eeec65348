/*
 * Turns a machine snapshot into one list of effective settings and summarizes it. The builder
 * walks each form set and creates a setting per form entry, stamping settings whose IFR came from
 * an image so they cannot be applied. It then adds boot and provider settings. The model indexes
 * the result by id and counts how many questions are readable, live, writable and backed by a
 * resolved write route.
 */
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>
/// Keeps IFR from a firmware image apart from IFR captured on this machine. Stamp prefixes image
/// ids with img:&lt;identity&gt;: so they do not merge with captured settings for the same
/// question. When the provenance detail is null, the appended note would start with a space, which
/// Trim removes.
/// </summary>
public static class HiiDefinitionFusion
{
    /// <summary>Marks a setting with the origin of its IFR; settings from image IFR get ids of their own and are never applied.</summary>
    public static EffectiveSetting Stamp(EffectiveSetting setting, HiiDefinitionSource source, string shortIdentity) =>
        source == HiiDefinitionSource.CapturedVariable ? setting : setting with
        {
            Id = $"img:{shortIdentity}:{setting.Id}",
            Provenance = setting.Provenance with { Detail = $"{setting.Provenance.Detail} (IFR from a firmware image, {shortIdentity})".Trim() },
        };

    /// <summary>Image IFR is not proven to be what the machine runs: its settings may be read but not written.</summary>
    public static MachineAccessContext AccessFor(HiiDefinitionSource source, MachineAccessContext access) =>
        source == HiiDefinitionSource.CapturedVariable ? access : access with { WritesEnabled = false, BootManagerWritesEnabled = false };

    /// <summary>
    /// Takes the first eight hex digits of the GUID written without hyphens, that is, its first
    /// field.
    /// </summary>
    public static string ShortIdentity(FirmwareSetupFormSet formSet) => formSet.Guid.ToString("N")[..8];
}

public sealed record MachineCoverage(int Questions, int Readable, int Live, int SnapshotOnly, int Writable, int Applicable);

public sealed record MachineBackendCoverage(int QuestionsWithStorage, int Resolved, int Unresolved, int RuntimeVariables, int DirectOsProviders,
    int ExplicitNameValueMappings, int ExplicitBufferMappings);

public sealed class EffectiveMachineModel(IReadOnlyList<EffectiveSetting> settings, MachineAccessContext access, UefiBootState? boot = null)
{
    /// <summary>
    /// For duplicate ids the first setting wins, following the order in which the builder added
    /// them.
    /// </summary>
    private readonly Dictionary<string, EffectiveSetting> _byId = settings.GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

    public IReadOnlyList<EffectiveSetting> Settings => settings;
    public MachineAccessContext Access => access;
    public UefiBootState? Boot => boot;

    public EffectiveSetting? Find(string id) => _byId.TryGetValue(id, out var setting) ? setting : null;

    public MachineCoverage Coverage
    {
        get
        {
            // Counts only firmware questions and ordered lists that carry a question id. Readable
            // means a current value exists, whatever its origin.
            var questions = settings.Where(x => x.Kind is SettingKind.Question or SettingKind.OrderedList && x.Source == SettingSourceKind.Firmware
                && x.Provenance.QuestionId is not null).ToArray();
            return new MachineCoverage(questions.Length, questions.Count(x => x.Current is not null),
                questions.Count(x => x.Live?.State == SettingLiveState.Live), questions.Count(x => x.Live?.State == SettingLiveState.SnapshotOnly),
                questions.Count(x => x.Capabilities.CanWrite), questions.Count(x => x.Capabilities.CanApply));
        }
    }

    /// <summary>
    /// Selects settings with HII varstore storage (any kind except provider) and a question id. The
    /// Storage! dereference below relies on this filter.
    /// </summary>
    private IEnumerable<EffectiveSetting> Stored => settings.Where(x => x.Storage is { Kind: not SettingStorageKind.Provider } && x.Provenance.QuestionId is not null);

    public IReadOnlyList<EffectiveSetting> UnresolvedProductionBackends => [.. Stored.Where(x => x.Capabilities.BackendResolution is null)];

    public MachineBackendCoverage BackendCoverage
    {
        get
        {
            var stored = Stored.ToArray();
            // With nameValue null, any storage counts; true restricts the count to name/value
            // storage and false to the other kinds.
            int Count(SettingBackendRoute route, bool? nameValue = null) => stored.Count(x => x.Capabilities.BackendResolution?.Route == route
                && (nameValue is null || nameValue == (x.Storage!.Kind == SettingStorageKind.NameValueStorage)));
            var resolved = stored.Count(x => x.Capabilities.BackendResolution is not null);
            // RuntimeVariables counts the HiiSetup route. DirectOsProviders counts provider routes
            // on name/value storage and ExplicitBufferMappings provider routes on other storage.
            // ExplicitNameValueMappings counts the mapped name/value route.
            return new MachineBackendCoverage(stored.Length, resolved, stored.Length - resolved, Count(SettingBackendRoute.HiiSetup),
                Count(SettingBackendRoute.OsSpecificNativeProvider, true), Count(SettingBackendRoute.MappedHiiNameValue),
                Count(SettingBackendRoute.OsSpecificNativeProvider, false));
        }
    }
}

public static class EffectiveMachineModelBuilder
{
    public static EffectiveMachineModel Build(MachineSnapshot snapshot)
    {
        var settings = new List<EffectiveSetting>();
        foreach (var set in snapshot.FormSets)
        {
            var navigation = FirmwareSetupNavigation.Analyze(set.FormSet, set.Values);
            // Writes and boot-manager writes are switched off for image-derived form sets here,
            // before any setting is built.
            var access = HiiDefinitionFusion.AccessFor(set.DefinitionSource, snapshot.Access);
            var identity = HiiDefinitionFusion.ShortIdentity(set.FormSet);
            foreach (var form in set.FormSet.Forms)
            foreach (var entry in form.Entries)
            {
                var state = FirmwareSetupQuestionStateEvaluator.Evaluate(entry.Conditions, set.Values);
                var setting = EffectiveSettingFactory.FromHii(set.FormSet, form, entry, state, set.Values, set.Snapshot, access);
                // Visibility merges the entry's own conditions with how its form is reached. A
                // form missing from the navigation analysis contributes null.
                settings.Add(HiiDefinitionFusion.Stamp(setting, set.DefinitionSource, identity) with
                {
                    Visibility = FirmwareSetupNavigation.Combine(FirmwareSetupVisibilityExplainer.Explain(entry.Conditions, set.Values),
                        navigation.GetValueOrDefault(form.FormId)),
                });
            }
        }
        if (snapshot.Boot is { } boot)
        {
            settings.AddRange(UefiGlobalSettings.BootOrderEntries(boot));
            settings.Add(UefiGlobalSettings.Timeout(boot, snapshot.Access));
            settings.Add(UefiGlobalSettings.BootNext(boot, snapshot.Access));
        }
        settings.AddRange(snapshot.ProviderSettings);
        // Deduplicating by id keeps the first occurrence. HII settings therefore win over boot and
        // provider settings with the same id, and earlier form sets win over later ones.
        return new EffectiveMachineModel([.. settings.GroupBy(x => x.Id).Select(x => x.First())], snapshot.Access, snapshot.Boot);
    }
}
