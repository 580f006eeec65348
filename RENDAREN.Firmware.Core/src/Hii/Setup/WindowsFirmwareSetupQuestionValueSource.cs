/*
 * Reads question values from the live EFI variables behind a form set's varstores. GetStoreStatus
 * checks, in order, that the store is declared, is a named buffer store, has the runtime
 * available, reads successfully, and isn't shorter than its declared size. Byte and value lookups
 * go ahead only when that check reports Available. Field location and number decoding are shared
 * with the snapshot source through QuestionFields.
 */
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Hii.Setup;

public enum LiveVarStoreState { Available, NotDeclared, NotEfiVariable, RuntimeUnavailable, Unreadable, SizeMismatch }

public sealed record LiveVarStoreStatus(LiveVarStoreState State, string Detail);

/// <summary>Question values read now from the EFI variables that back the form set's varstores (through the UEFI runtime).</summary>
public sealed class WindowsFirmwareSetupQuestionValueSource(FirmwareSetupFormSet formSet, UefiVariableProbe? probe = null)
    : IFirmwareSetupQuestionValueSourceWithOrigin, IFirmwareSetupQuestionBytesSource
{
    /// <summary>
    /// Without an injected probe, one is built with Windows variable access on Windows and with no
    /// access elsewhere.
    /// </summary>
    private readonly UefiVariableProbe _probe = probe ?? new UefiVariableProbe(OperatingSystem.IsWindows() ? new WindowsUefiVariableAccess() : null);
    private readonly QuestionFields _fields = new(formSet);

    public LiveVarStoreStatus GetStoreStatus(ushort varStoreId)
    {
        var store = formSet.VarStores.FirstOrDefault(x => x.VarStoreId == varStoreId);
        if (store is null) return new(LiveVarStoreState.NotDeclared, $"Varstore 0x{varStoreId:X4} is not declared by the form set.");
        if (store.Kind == FirmwareSetupVarStoreKind.NameValue || string.IsNullOrEmpty(store.Name))
            return new(LiveVarStoreState.NotEfiVariable, $"Varstore 0x{varStoreId:X4} is not backed by a named EFI variable.");
        if (!_probe.RuntimeAvailable) return new(LiveVarStoreState.RuntimeUnavailable, "The UEFI runtime is not available.");
        var read = _probe.Get(store.Name!, store.Guid);
        if (!read.Available) return new(LiveVarStoreState.Unreadable, $"{store.Name}: {read.Describe()}");
        // Only a variable shorter than the declared size counts as a mismatch. A longer variable,
        // or a store with no declared size, passes.
        if (store.Size is { } size && read.Data!.Length < size)
            return new(LiveVarStoreState.SizeMismatch, $"{store.Name} holds {read.Data.Length} bytes; the IFR declares {size}.");
        return new(LiveVarStoreState.Available, $"{store.Name}: {read.Describe()}");
    }

    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        value = 0;
        return TryGetQuestionBytes(questionId, out var field, out origin)
            && _fields.TryLocate(questionId, out var question, out _, out _, out _) && QuestionFields.TryNumber(question, field, out value);
    }

    public bool TryGetQuestionBytes(ushort questionId, out byte[] bytes, out FirmwareSetupValueOrigin origin)
    {
        (bytes, origin) = ([], FirmwareSetupValueOrigin.WindowsUefiRuntime);
        if (!_fields.TryLocate(questionId, out _, out var store, out var offset, out var width)
            || GetStoreStatus(store.VarStoreId).State != LiveVarStoreState.Available) return false;
        // The variable is read a second time here, after the status check has already read it
        // once.
        var data = _probe.Get(store.Name!, store.Guid).Data!;
        // A field that reaches past the variable's data gives no value rather than a partial copy.
        if (offset + width > data.Length) return false;
        bytes = data.AsSpan(offset, width).ToArray();
        return true;
    }
}
