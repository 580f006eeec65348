/*
 * Derives reports from an effective machine model. BackendGapReport lists the stored questions
 * that no production backend resolves. MappingSkeletonReport turns those gaps into mapping entries
 * with blank provider keys and values for someone to complete. LiveCoverageReport counts how the
 * questions of each varstore in each snapshot form set were read, and SettingEvidenceGraphBuilder
 * merges settings that share a prompt into one node listing every source.
 */
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

public sealed record BackendGap(string SettingId, string Prompt, Guid? FormSetGuid, ushort? QuestionId, string? ValueType, SettingStorageKind StorageKind,
    Guid? StoreGuid, string? StoreName, ushort VarStoreId, int? Offset, int? Width, int? BitOffset, int? BitWidth, ushort? NameStringId,
    IReadOnlyList<SettingOption> Options, string Reason);

/// <summary>Stored questions no backend serves.</summary>
public sealed record BackendGapReport(MachineBackendCoverage Coverage, IReadOnlyList<BackendGap> Gaps)
{
    /// <summary>
    /// Each unresolved entry must carry Storage, which is dereferenced without a check; the gap's
    /// reason is the setting's capability reason.
    /// </summary>
    public static BackendGapReport Build(EffectiveMachineModel model) => new(model.BackendCoverage, [.. model.UnresolvedProductionBackends.Select(x =>
        new BackendGap(x.Id, x.Prompt.Trim(), x.Provenance.FormSetGuid, x.Provenance.QuestionId, x.ValueType, x.Storage!.Kind, x.Storage.Guid, x.Storage.Name,
            x.Storage.VarStoreId, x.Storage.Offset, x.Storage.Width, x.Storage.BitOffset, x.Storage.BitWidth, x.Storage.NameValueStringId, x.Options,
            x.Capabilities.Reason))]);
}

public sealed record NameValueMappingSkeleton(Guid FormSetGuid, Guid StoreGuid, ushort VarStoreId, ushort NameStringId, ushort QuestionId, string ProviderKey,
    IReadOnlyList<MappingOptionSkeleton> Options, string Prompt);

public sealed record BufferMappingSkeleton(Guid FormSetGuid, Guid StoreGuid, ushort VarStoreId, int Offset, int Width, int? BitOffset, int? BitWidth,
    ushort? QuestionId, string ProviderKey, IReadOnlyList<MappingOptionSkeleton> Options, string Prompt);

public sealed record MappingOptionSkeleton(ulong Value, string ProviderValue, string Text);

/// <summary>Name/value and buffer mapping files (the shape the OEM mapping loaders read) for each gap, with empty provider keys to fill in.</summary>
public sealed record MappingSkeletonReport(IReadOnlyList<NameValueMappingSkeleton> NameValueMappings, IReadOnlyList<BufferMappingSkeleton> BufferMappings)
{
    public static MappingSkeletonReport Build(BackendGapReport gaps)
    {
        // Options without a numeric value are left out; the rest get an empty provider value and
        // trimmed text.
        IReadOnlyList<MappingOptionSkeleton> Options(BackendGap gap) =>
            [.. gap.Options.Where(x => x.Value is not null).Select(x => new MappingOptionSkeleton(x.Value!.Value, "", x.Text.Trim()))];
        // Name/value gaps always become entries, with a missing GUID or id written as Guid.Empty
        // or 0; other gaps become buffer entries only when both offset and width are known, and
        // are dropped otherwise.
        return new(
            [.. gaps.Gaps.Where(x => x.StorageKind == SettingStorageKind.NameValueStorage).Select(x => new NameValueMappingSkeleton(x.FormSetGuid.GetValueOrDefault(),
                x.StoreGuid.GetValueOrDefault(), x.VarStoreId, x.NameStringId.GetValueOrDefault(), x.QuestionId.GetValueOrDefault(), "", Options(x), x.Prompt))],
            [.. gaps.Gaps.Where(x => x.StorageKind != SettingStorageKind.NameValueStorage && x.Offset is not null && x.Width is not null).Select(x =>
                new BufferMappingSkeleton(x.FormSetGuid.GetValueOrDefault(), x.StoreGuid.GetValueOrDefault(), x.VarStoreId, x.Offset!.Value, x.Width!.Value,
                    x.BitOffset, x.BitWidth, x.QuestionId, "", Options(x), x.Prompt))]);
    }
}

public sealed record LiveStoreCoverage(string Name, FirmwareSetupVarStoreKind Kind, int? DeclaredSize, int Questions, int LiveValues, int SnapshotOnlyValues,
    int Unread, bool? SnapshotCaptured, LiveVarStoreState LiveState, string LiveDetail);

/// <summary>Per varstore: how many of its questions read live, only from the capture, or not at all.</summary>
public static class LiveCoverageReport
{
    public static IEnumerable<LiveStoreCoverage> Build(MachineSnapshot snapshot, EffectiveMachineModel model) =>
        snapshot.FormSets.SelectMany(set => set.FormSet.VarStores.Select(store =>
        {
            // Settings match on form-set GUID, varstore id and a present question id; duplicates
            // of one question keep the first, so each question counts once.
            var settings = model.Settings.Where(x => x.Provenance.FormSetGuid == set.FormSet.Guid && x.Storage?.VarStoreId == store.VarStoreId
                && x.Provenance.QuestionId is not null).GroupBy(x => x.Provenance.QuestionId).Select(x => x.First()).ToArray();
            // The live state comes from the snapshot's own probe, so an offline snapshot reports
            // whatever a probe without variable access gives.
            var status = new WindowsFirmwareSetupQuestionValueSource(set.FormSet, snapshot.Access.Probe).GetStoreStatus(store.VarStoreId);
            // Null for name/value stores; for other stores, whether any captured block has the
            // store's GUID and name.
            bool? captured = store.Kind == FirmwareSetupVarStoreKind.NameValue ? null
                : snapshot.Blocks.Any(x => x.Guid == store.Guid && x.Name == store.Name);
            // A nameless store is labelled by its id, e.g. "0x0001"; Unread counts the questions
            // that have no current value from any source.
            return new LiveStoreCoverage(store.Name ?? $"0x{store.VarStoreId:X4}", store.Kind, store.Size, settings.Length,
                settings.Count(x => x.Live?.State == SettingLiveState.Live), settings.Count(x => x.Live?.State == SettingLiveState.SnapshotOnly),
                settings.Count(x => x.Current is null), captured, status.State, status.Detail);
        }));
}

public sealed record SettingAttestation(string Source, string SettingId, string? StoreContext, string Identity, string Detail);

public sealed record SettingEvidence(string Key, string Prompt, bool Discovered, bool Applicable, string ApplicabilityBasis, bool? Visible, string? Value,
    bool Writable, IReadOnlyList<SettingAttestation> Attestations);

public sealed record SettingEvidenceGraph(MachineCoverage Coverage, IReadOnlyList<SettingEvidence> Settings);

/// <summary>One node per setting prompt, with every source that attests it (HII questions, provider settings).</summary>
public static class SettingEvidenceGraphBuilder
{
    /// <summary>
    /// Only question and ordered-list settings take part, grouped on the trimmed upper-case prompt,
    /// so "Boot Mode" and "BOOT MODE " share one node keyed by the upper-case form.
    /// </summary>
    public static SettingEvidenceGraph Build(EffectiveMachineModel model) => new(model.Coverage, [.. model.Settings
        .Where(x => x.Kind is SettingKind.Question or SettingKind.OrderedList)
        .GroupBy(x => x.Prompt.Trim().ToUpperInvariant())
        .Select(group =>
        {
            // The shown prompt and the fallback reason come from the first member.
            var first = group.First();
            // Visible stays null when no member has visibility data; otherwise it is true if any
            // member is not hidden.
            var hidden = group.Where(x => x.Visibility is not null).ToArray();
            // The displayed value comes from the first member that has one.
            var current = group.FirstOrDefault(x => x.Current is not null);
            // A node is applicable if any member can apply a change; each attestation identifies a
            // question as form-set GUID/question id, e.g. ".../0x0012", and any other setting by
            // its id.
            return new SettingEvidence(group.Key, first.Prompt.Trim(), true, group.Any(x => x.Capabilities.CanApply),
                group.Any(x => x.Capabilities.CanApply) ? "A backend can apply a change." : first.Capabilities.Reason,
                hidden.Length == 0 ? null : hidden.Any(x => !x.Visibility!.IsHidden), current is null ? null : SettingFormatter.Format(current, current.Current!),
                group.Any(x => x.Capabilities.CanWrite),
                [.. group.Select(x => new SettingAttestation(x.Provenance.Provider, x.Id, x.Storage?.Describe(),
                    x.Provenance.QuestionId is { } q ? $"{x.Provenance.FormSetGuid}/0x{q:X4}" : x.Id, x.Provenance.Detail ?? ""))]);
        })]);
}
