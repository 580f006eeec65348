/*
 * Builds EffectiveSetting records: simple read-only ones for the setup utility and host facts, and
 * full ones from HII form entries. FromHii derives an entry's id, provenance and varstore location
 * and reads its current and captured values through Read. It then asks Capabilities for the write
 * route and whether the setting can be written and applied. The display value is formatted last
 * because formatting needs the finished setting. NameValueTarget and BufferTarget describe the
 * same question to the name/value and buffer backends.
 */
using System.Globalization;
using System.Text;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

public static class EffectiveSettingFactory
{
    /// <summary>
    /// Shared provenance for settings that do not come from firmware IFR; HostInformation changes
    /// only its provider.
    /// </summary>
    private static readonly SettingProvenance Rendaren = new("RENDAREN", null, null, null, null, null, null, 0, null);

    public static EffectiveSetting Synthetic(string id, SettingKind kind, string prompt, string help) =>
        new(id, kind, SettingSourceKind.Firmware, prompt, help, null, Rendaren, ReadOnly(SettingReadMethod.Synthesized, "Part of the setup utility, not a firmware setting."));

    public static EffectiveSetting HostInformation(string id, string prompt, string value, string help, SettingReadMethod method) =>
        new EffectiveSetting(id, SettingKind.String, SettingSourceKind.Firmware, prompt, help, null, Rendaren with { Provider = "Host" },
            ReadOnly(method, "Information only.")) { DisplayValue = value, StaticText = value };

    /// <summary>
    /// The setting is readable unless the method is Unavailable or Failed, and it is never writable
    /// or applicable.
    /// </summary>
    private static SettingCapabilities ReadOnly(SettingReadMethod method, string reason) =>
        new(true, method is not (SettingReadMethod.Unavailable or SettingReadMethod.Failed), false, false, method, SettingWriteMethod.Question,
            SettingActivation.None, null, reason);

    public static EffectiveSetting FromHii(FirmwareSetupFormSet formSet, FirmwareSetupForm form, FirmwareSetupEntry entry, FirmwareSetupQuestionState state,
        IFirmwareSetupQuestionValueSourceWithOrigin values, IFirmwareSetupQuestionValueSourceWithOrigin? snapshot, MachineAccessContext access)
    {
        var question = entry.Question;
        // Any other entry kind becomes String, which never gets storage.
        var kind = entry.Kind switch
        {
            FirmwareSetupEntryKind.Submenu => SettingKind.Navigation,
            FirmwareSetupEntryKind.Action => SettingKind.Action,
            FirmwareSetupEntryKind.OrderedList => SettingKind.OrderedList,
            FirmwareSetupEntryKind.Question => SettingKind.Question,
            _ => SettingKind.String,
        };
        // Questions with a non-zero id are keyed by that id, other entries by their IFR offset.
        // Form 0x0001 with question 0x0102 gives ...:0001:q0102, and an entry at offset 0x3A gives
        // ...:0001:@3A.
        var id = $"hii:{formSet.Guid:D}:{form.FormId:X4}:" + (question is { QuestionId: > 0 } ? $"q{question.QuestionId:X4}" : $"@{entry.SourceOffset:X}");
        var provenance = new SettingProvenance("HII", formSet.Title, formSet.Guid, formSet.Title, form.FormId, form.Title, question?.QuestionId,
            question?.QuestionFlags ?? entry.Flags, entry.SourceOffset);
        // Only questions and ordered lists that have a question are stored. A varstore id with no
        // declared store leaves storage null.
        var stored = kind is SettingKind.Question or SettingKind.OrderedList && question is not null;
        var store = stored ? formSet.VarStores.FirstOrDefault(x => x.VarStoreId == question!.VarStoreId) : null;
        // For name/value stores, VarStoreInfo is the name's string id and there is no offset.
        // Otherwise it is a byte offset, or for bit fields a bit offset that is kept as BitOffset
        // and also turned into a byte offset. An ordered list's width is its element width times
        // MaxContainers, so 1-byte elements with 8 containers span 8 bytes.
        var storage = store is null ? null : store.Kind == FirmwareSetupVarStoreKind.NameValue
            ? new SettingStorage(SettingStorageKind.NameValueStorage, store.Name, store.Guid, store.VarStoreId, null, question!.ValueWidth, null, null,
                question.VarStoreInfo, store.Size)
            : new SettingStorage(question!.IsBitField ? SettingStorageKind.Bits : SettingStorageKind.BufferStorage, store.Name, store.Guid, store.VarStoreId,
                question.IsBitField ? FirmwareBitFieldValue.ByteOffset(question.VarStoreInfo) : question.VarStoreInfo,
                question.ValueWidth * (question.Type == "OrderedList" ? question.MaxContainers ?? 1 : 1),
                question.IsBitField ? question.VarStoreInfo : null, question.BitWidth, null, store.Size);
        // current comes from the live value source and captured from the optional snapshot source.
        // Both stay null for entries that are not stored.
        var current = stored ? Read(question!, values) : null;
        var captured = stored && snapshot is not null ? Read(question!, snapshot) : null;
        // Live is Live only for values read from the Windows UEFI runtime and SnapshotOnly for any
        // other origin. With no value it is Unavailable or NotRead, depending on whether the
        // runtime is available. Option values parse only as plain decimal digits; anything else
        // leaves the option value null.
        var setting = new EffectiveSetting(id, kind, SettingSourceKind.Firmware, entry.Prompt, entry.Help, question?.Type, provenance,
            Capabilities(formSet, question, store, current, access))
        {
            Storage = storage,
            CanonicalId = storage?.Describe(),
            Current = current,
            Snapshot = captured,
            Live = !stored ? null
                : current?.Origin == FirmwareSetupValueOrigin.WindowsUefiRuntime ? new SettingLive(SettingLiveState.Live, "Read now from the UEFI runtime.")
                : current is not null ? new SettingLive(SettingLiveState.SnapshotOnly, $"Value from {SettingFormatter.Describe(current.Origin)}.")
                : new SettingLive(access.RuntimeAvailable ? SettingLiveState.Unavailable : SettingLiveState.NotRead,
                    access.RuntimeAvailable ? "The runtime holds no value for this question." : "No value was captured and the UEFI runtime is not available."),
            Defaults = [.. question?.Defaults.Select(x => new SettingDefault(x.DefaultId, x.Value, "IFR")) ?? []],
            Minimum = question?.Minimum, Maximum = question?.Maximum, Step = question?.Step,
            Options = [.. question?.Options.Select(x => new SettingOption(x.Text,
                ulong.TryParse(x.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null, x.IsDefault)) ?? []],
            State = state,
            Conditions = entry.Conditions,
            StaticText = entry.TextTwo,
            MissingValueText = stored && current is null ? "Not captured" : null,
            ValueFlags = question?.Flags,
            MaxContainers = question?.MaxContainers, MinimumSize = question?.MinimumSize, MaximumSize = question?.MaximumSize,
            Validations = [.. question?.Validations.Select(x => new SettingValidation(x.Type, x.TimeoutSeconds, x.Expression, x.Message)) ?? []],
        };
        // DisplayValue is set afterwards because SettingFormatter.Format takes the built setting.
        // Without a current value it shows the entry's second text, or an empty string.
        return setting with { DisplayValue = current is null ? entry.TextTwo ?? "" : SettingFormatter.Format(setting, current) };
    }

    private static SettingValue? Read(FirmwareSetupQuestion question, IFirmwareSetupQuestionValueSourceWithOrigin source)
    {
        // The read method follows the value's origin, and any origin not listed counts as
        // Synthesized.
        var method = (FirmwareSetupValueOrigin origin) => origin switch
        {
            FirmwareSetupValueOrigin.WindowsUefiRuntime => SettingReadMethod.RuntimeVariable,
            FirmwareSetupValueOrigin.BootHiiSnapshot => SettingReadMethod.CapturedUefi,
            FirmwareSetupValueOrigin.OemHiiNameValue => SettingReadMethod.ProviderMethod,
            _ => SettingReadMethod.Synthesized,
        };
        // Strings, passwords and ordered lists need raw bytes, so a source without byte access
        // yields no value.
        if (question.Type is "String" or "Password" or "OrderedList")
        {
            if (source is not IFirmwareSetupQuestionBytesSource bytes || !bytes.TryGetQuestionBytes(question.QuestionId, out var data, out var o)) return null;
            if (question.Type == "OrderedList")
            {
                var width = Math.Max(1, question.ValueWidth ?? 1);
                // Each element is width bytes wide, but only its first byte is kept, and the list
                // stops at the first zero. Width 2 with bytes 03 00 01 00 00 00 gives [3, 1].
                return new SettingValue(0, null, [.. Enumerable.Range(0, data.Length / width).Select(i => data[i * width]).TakeWhile(x => x != 0)], o, method(o));
            }
            var text = Encoding.Unicode.GetString(data);
            // String bytes are UTF-16LE, cut at the first NUL.
            return new SettingValue(0, text.Contains('\0') ? text[..text.IndexOf('\0')] : text, null, o, method(o));
        }
        // Other types read a numeric value together with the origin the source reports.
        return source.TryGetQuestionValue(question.QuestionId, out var value, out var origin) ? new SettingValue(value, null, null, origin, method(origin)) : null;
    }

    /// <summary>The write route of a stored question: an OEM name/value or buffer backend, else the UEFI runtime's EFI variable.</summary>
    private static SettingCapabilities Capabilities(FirmwareSetupFormSet formSet, FirmwareSetupQuestion? question, FirmwareSetupVarStore? store,
        SettingValue? current, MachineAccessContext access)
    {
        // read records how the current value was obtained, or Unavailable when there is none.
        var read = current?.Method ?? SettingReadMethod.Unavailable;
        SettingCapabilities Fixed(string reason) =>
            new(true, current is not null, false, false, read, SettingWriteMethod.Question, SettingActivation.None, null, reason);
        if (question is null || question.Type is "Reference" or "Action") return Fixed("Not a stored setting.");
        if (store is null) return Fixed($"Varstore 0x{question.VarStoreId:X4} is not declared; the value has no storage.");
        // Date and time questions with either storage bit in 0x30 set have no varstore field to
        // write.
        if (question.Type is "Date" or "Time" && (question.Flags & 0x30) != 0) return Fixed("The firmware keeps this value in the real-time clock, not in a varstore.");

        SettingBackendResolution? resolution = null;
        SettingWriteMethod method;
        string target, missing;
        // A name/value store always goes to the name/value backend. A buffer store goes to the
        // buffer backend when one is configured, and only otherwise to the EFI variable named by
        // the varstore.
        if (store.Kind == FirmwareSetupVarStoreKind.NameValue)
        {
            var nameValue = NameValueTarget(formSet, question, store);
            (method, target) = (SettingWriteMethod.HiiNameValue, nameValue.Key);
            // resolution is set only when the backend implements the resolution interface and
            // recognizes the target. Otherwise it stays null and the setting cannot be written.
            if (access.NameValueBackend is IHiiNameValueBackendResolution resolver) resolver.TryResolveBackend(nameValue, out resolution);
            missing = access.NameValueBackend is null ? "No name/value backend serves this machine." : $"{access.NameValueBackend.Name} does not serve '{nameValue.Key}'.";
        }
        else if (access.BufferBackend is { } buffer)
        {
            var field = BufferTarget(formSet, question, store);
            (method, target) = (SettingWriteMethod.HiiNameValue, $"{store.Name}-{store.Guid}");
            if (buffer is IHiiBufferBackendResolution resolver) resolver.TryResolveBackend(field, out resolution);
            missing = $"{buffer.Name} does not serve this field.";
        }
        else
        {
            (method, target) = (SettingWriteMethod.Variable, $"{store.Name}-{store.Guid}");
            // The EFI-variable route resolves only when the runtime is present, the store has a
            // name and the probe finds that variable.
            var readable = access.RuntimeAvailable && !string.IsNullOrEmpty(store.Name) && access.Probe.Get(store.Name!, store.Guid).Available;
            if (readable) resolution = new SettingBackendResolution(SettingBackendRoute.HiiSetup, "UEFI runtime", target, "EFI variable named by the varstore.");
            missing = !access.RuntimeAvailable ? "Offline snapshot: the UEFI runtime is not available, so nothing is written."
                : $"EFI variable {store.Name} is not readable through the UEFI runtime.";
        }
        // Writing needs a resolved route and the read-only flag clear. Applying also needs writes
        // enabled and a known current value to check against.
        var canWrite = resolution is not null && (question.QuestionFlags & 0x04) == 0;   // EFI_IFR_FLAG_READ_ONLY
        var canApply = canWrite && access.WritesEnabled && current is not null;
        // The reasons follow the same order as the checks, so the first unmet requirement is the
        // one reported.
        var reason = !canWrite ? (resolution is null ? missing : "The question is read-only.")
            : !access.WritesEnabled ? "Writes are not enabled: changes are planned only (dry run)."
            : current is null ? "The current value is unknown; a write cannot be checked." : "Writable.";
        // Every setting that reaches this point reports RequiresReset as its activation.
        return new SettingCapabilities(true, current is not null, canWrite, canApply, read, method,
            SettingActivation.RequiresReset, target, reason, resolution);
    }

    /// <summary>
    /// The backend finds the question by NameValueName, or by the trimmed prompt when there is
    /// none. Options whose value does not parse as an unsigned integer are left out, and
    /// OrderedListFlags is set only for ordered lists.
    /// </summary>
    internal static HiiNameValueTarget NameValueTarget(FirmwareSetupFormSet formSet, FirmwareSetupQuestion question, FirmwareSetupVarStore store) =>
        new(formSet.Guid, store.Guid, store.VarStoreId, question.VarStoreInfo, question.NameValueName ?? question.Prompt.Trim(), question.QuestionId, question.Prompt,
            question.Type, question.ValueWidth, [.. question.Options.Where(x => ulong.TryParse(x.Value, out _)).Select(x => new HiiNameValueOption(ulong.Parse(x.Value), x.Text))])
        {
            MaxContainers = question.MaxContainers, OrderedListFlags = question.Type == "OrderedList" ? question.Flags : null,
        };

    /// <summary>
    /// Bit fields get the same byte-offset conversion as the storage built in FromHii, and width is
    /// 0 when the question gives none.
    /// </summary>
    internal static HiiBufferTarget BufferTarget(FirmwareSetupFormSet formSet, FirmwareSetupQuestion question, FirmwareSetupVarStore store) =>
        new(formSet.Guid, store.Guid, store.VarStoreId, question.IsBitField ? FirmwareBitFieldValue.ByteOffset(question.VarStoreInfo) : question.VarStoreInfo,
            question.ValueWidth ?? 0, question.IsBitField ? question.VarStoreInfo : null, question.BitWidth, question.QuestionId, question.Prompt, question.Type, store.Name);
}
