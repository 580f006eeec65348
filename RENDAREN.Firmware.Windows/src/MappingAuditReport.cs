using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Windows;

public sealed record MappingAuditReport(
    MachineBackendCoverage Coverage,
    IReadOnlyList<MappingAuditEntry> Entries,
    IReadOnlyList<UnusedMappingEntry> UnusedMappings)
{
    public bool IsComplete =>
        Entries.All(x => x.Resolved) && UnusedMappings.Count == 0;

    public static MappingAuditReport Build(
        EffectiveMachineModel model,
        IReadOnlyList<HiiNameValueProviderMapping>? nameValueMappings = null,
        IReadOnlyList<HiiBufferProviderMapping>? bufferMappings = null)
    {
        var entries = model.Settings
            .Where(x =>
                x.Kind == SettingKind.Setup &&
                !x.State.Suppressed &&
                x.Storage is { Kind: SettingStorageKind.NameValueStorage or SettingStorageKind.BufferStorage })
            .Select(setting =>
            {
                var resolution = setting.Capabilities.BackendResolution;
                var resolved = resolution?.Route is SettingBackendRoute.HiiSetup or SettingBackendRoute.VendorPrivate;
                return new MappingAuditEntry(
                    setting.Id,
                    setting.Prompt.Trim(),
                    setting.Storage!.Kind,
                    setting.Provenance.FormSetGuid,
                    setting.Provenance.QuestionId,
                    setting.Storage.Describe(),
                    resolution?.Route,
                    resolution?.Provider,
                    resolution?.Target,
                    resolved,
                    resolved ? resolution!.Detail : setting.Capabilities.Reason);
            })
            .ToArray();

        nameValueMappings ??= [];
        bufferMappings ??= [];
        var unused = new List<UnusedMappingEntry>();

        foreach (var mapping in nameValueMappings)
        {
            var used = model.Settings.Any(setting =>
                setting.Kind == SettingKind.Setup &&
                setting.Storage is { Kind: SettingStorageKind.NameValueStorage } storage &&
                setting.Provenance.FormSetGuid == mapping.FormSetGuid &&
                setting.Provenance.QuestionId == mapping.QuestionId &&
                storage.Guid == mapping.StoreGuid &&
                storage.VarStoreId == mapping.VarStoreId &&
                storage.NameValueStringId == mapping.NameStringId);
            if (!used)
                unused.Add(new UnusedMappingEntry(
                    "name-value-map",
                    mapping.ProviderKey,
                    $"{mapping.FormSetGuid}/store={mapping.StoreGuid}/varStore=0x{mapping.VarStoreId:X4}/name=0x{mapping.NameStringId:X4}/question=0x{mapping.QuestionId:X4}"));
        }

        foreach (var mapping in bufferMappings)
        {
            var used = model.Settings.Any(setting =>
                setting.Kind == SettingKind.Setup &&
                setting.Storage is { Kind: SettingStorageKind.BufferStorage } storage &&
                setting.Provenance.FormSetGuid == mapping.FormSetGuid &&
                setting.Provenance.QuestionId == mapping.QuestionId &&
                storage.Guid == mapping.StoreGuid &&
                storage.VarStoreId == mapping.VarStoreId &&
                storage.Offset == mapping.Offset &&
                storage.Width == mapping.Width &&
                storage.BitOffset == mapping.BitOffset &&
                storage.BitWidth == mapping.BitWidth);
            if (!used)
                unused.Add(new UnusedMappingEntry(
                    "buffer-map",
                    mapping.ProviderKey,
                    $"{mapping.FormSetGuid}/store={mapping.StoreGuid}/varStore=0x{mapping.VarStoreId:X4}/offset={mapping.Offset}/width={mapping.Width}/question={(mapping.QuestionId is { } questionId ? $"0x{questionId:X4}" : "<none>")}"));
        }

        return new MappingAuditReport(model.BackendCoverage, entries, unused);
    }
}
