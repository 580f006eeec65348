using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>
/// What a setting is. Aliased names share a value: every editable scalar question is one kind (Value … Option), every submenu one
/// (Navigation … Screen), every informational text one (String, Subtitle, Label), so that each caller's name tests the same thing.
/// </summary>
public enum SettingKind
{
    Question, Action, OrderedList, Navigation, String,
    Value = Question, Numeric = Question, Scalar = Question, Choice = Question, OneOf = Question, Setup = Question, Bios = Question,
    Option = Question, FormReference = Navigation, Folder = Navigation, Screen = Navigation, Subtitle = String, Label = String,
}

public enum SettingSourceKind { Firmware, Nvram, ReportHex }

public enum SettingStorageKind { BufferStorage, Bits, NameValueStorage, Provider }

public enum SettingReadMethod { Unavailable, CapturedUefi, RuntimeVariable, ProviderMethod, Synthesized, CurrentHost, External, CachedAfterFailure, Failed }

/// <summary>Variable (EfiVariable) = a whole EFI variable is rewritten; HiiNameValue (NameValueProvider) = a name/value or buffer backend writes
/// the question; HiiRuntime = the preboot HII route; Question = no write route.</summary>
public enum SettingWriteMethod
{
    Question, Variable, HiiNameValue, HiiRuntime,
    EfiVariable = Variable, NameValueProvider = HiiNameValue,
}

public enum SettingActivation { None, Immediate, RequiresReset, RequiresShutdown }

public enum SettingLiveState { NotRead, Live, SnapshotOnly, Unavailable, Failed }

public enum HiiDefinitionSource
{
    /// <summary>IFR the collector captured from this machine's HII database.</summary>
    CapturedVariable,
    /// <summary>IFR from a firmware image or another export: not proven to be what this machine runs.</summary>
    CurrentImage,
    External = CurrentImage, WindowsUefiRuntime = CurrentImage,
}

public sealed record SettingValue(ulong Raw, string? Text, IReadOnlyList<byte>? OrderedValues, FirmwareSetupValueOrigin Origin, SettingReadMethod Method);

public sealed record SettingProvenance(string Provider, string? Detail, Guid? FormSetGuid, string? FormSetTitle, ushort? FormId, string? FormTitle,
    ushort? QuestionId, byte QuestionFlags, int? IfrOffset);

public sealed record SettingStorage(SettingStorageKind Kind, string? Name, Guid? Guid, ushort VarStoreId, int? Offset, int? Width, int? BitOffset,
    int? BitWidth, ushort? NameValueStringId, int? DeclaredSize)
{
    public string Describe() => Kind switch
    {
        SettingStorageKind.NameValueStorage => $"name/value store 0x{VarStoreId:X4} name string 0x{NameValueStringId:X4}",
        SettingStorageKind.Provider => $"provider {Name}",
        SettingStorageKind.Bits => $"{Name ?? "?"} {Guid} bits {BitOffset}+{BitWidth}",
        _ => $"{Name ?? "?"} {Guid} offset 0x{Offset:X} width {Width}",
    };
}

public sealed record SettingLive(SettingLiveState State, string Detail);

public sealed record SettingDefault(ushort DefaultId, ulong? Value, string Source);

public sealed record SettingOption(string Text, ulong? Value, bool IsDefault, string? Note = null);

public sealed record SettingValidation(string Type, int? TimeoutSeconds, IReadOnlyList<FirmwareSetupExpressionToken> Expression, string? Message);

public sealed record SettingCapabilities(bool CanDiscover, bool CanRead, bool CanWrite, bool CanApply, SettingReadMethod ReadMethod,
    SettingWriteMethod WriteMethod, SettingActivation Activation, string? WriteTarget, string Reason, SettingBackendResolution? BackendResolution = null);

public sealed record EffectiveSetting(string Id, SettingKind Kind, SettingSourceKind Source, string Prompt, string Help, string? ValueType,
    SettingProvenance Provenance, SettingCapabilities Capabilities)
{
    public SettingStorage? Storage { get; init; }
    public SettingLive? Live { get; init; }
    public SettingValue? Current { get; init; }
    public string DisplayValue { get; init; } = "";
    public SettingValue? Snapshot { get; init; }
    public IReadOnlyList<SettingDefault> Defaults { get; init; } = [];
    public SettingDefault? StandardDefault => Defaults.FirstOrDefault(x => x.DefaultId == 0);
    public ulong? Minimum { get; init; }
    public ulong? Maximum { get; init; }
    public ulong? Step { get; init; }
    public IReadOnlyList<SettingOption> Options { get; init; } = [];
    public FirmwareSetupQuestionState State { get; init; } = new(false, false, false, false);
    public IReadOnlyList<FirmwareSetupCondition> Conditions { get; init; } = [];
    public SettingVisibility? Visibility { get; init; }
    public string? CanonicalId { get; init; }
    public string? StaticText { get; init; }
    public string? MissingValueText { get; init; }
    /// <summary>The opcode's flags (one-of/numeric size and display, date/time storage, ordered-list flags).</summary>
    public byte? ValueFlags { get; init; }
    public int? MaxContainers { get; init; }
    public int? MinimumSize { get; init; }
    public int? MaximumSize { get; init; }
    public IReadOnlyList<SettingValidation> Validations { get; init; } = [];
}
