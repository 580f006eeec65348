namespace RENDAREN.Firmware.Core.Hii.Setup;

public sealed record FirmwareSetupModel(IReadOnlyList<FirmwareSetupFormSet> FormSets);

public sealed record FirmwareSetupFormSet(Guid Guid, string Title, string Help, IReadOnlyList<FirmwareSetupForm> Forms,
    IReadOnlyList<FirmwareSetupVarStore> VarStores);

public enum FirmwareSetupVarStoreKind { Classic, Efi, NameValue }

/// <summary>Classic = VARSTORE (buffer), Efi = VARSTORE_EFI, NameValue = VARSTORE_NAME_VALUE.</summary>
public sealed record FirmwareSetupVarStore(FirmwareSetupVarStoreKind Kind, string? Name, Guid Guid, ushort VarStoreId)
{
    public int? Size { get; init; }
    public uint? Attributes { get; init; }
}

public sealed record FirmwareSetupForm(ushort FormId, string Title, IReadOnlyList<FirmwareSetupEntry> Entries,
    IReadOnlyList<FirmwareSetupQuestion> Questions);

/// <summary>
/// Entry kinds; the builder emits Subtitle, Text, Reference, Question, Action and OrderedList. The other names are the machine model's
/// setting kinds, so that a setting kind parses into an entry kind; the navigation kinds are aliases of Submenu so that they are enterable.
/// </summary>
public enum FirmwareSetupEntryKind
{
    End, Label, Subtitle, Text, Submenu, Question, Action, OrderedList,
    Value, Numeric, Scalar, Choice, OneOf, Setup, Bios, Option, String,
    StaticText = Text, Reference = Submenu, Navigation = Submenu, FormReference = Submenu, Folder = Submenu, Screen = Submenu,
}

public sealed record FirmwareSetupEntry(FirmwareSetupEntryKind Kind, string Prompt, string Help, IReadOnlyList<FirmwareSetupCondition> Conditions)
{
    public int SourceOffset { get; init; }
    public FirmwareSetupQuestion? Question { get; init; }
    public string? TextTwo { get; init; }
    public byte Flags { get; init; }
    public ushort? DefaultId { get; init; }
}

/// <summary>Type is "Checkbox", "OneOf", "Numeric", "String", "Password", "OrderedList", "Date", "Time", "Action" or "Reference".</summary>
public sealed record FirmwareSetupQuestion(string Type, ushort QuestionId, string Prompt, string Help, ushort VarStoreId, ushort VarStoreInfo,
    int? ValueWidth, bool IsBitField, int? BitWidth, IReadOnlyList<FirmwareSetupCondition> Conditions, IReadOnlyList<FirmwareSetupOption> Options,
    FirmwareSetupReference? Reference)
{
    public byte QuestionFlags { get; init; }
    /// <summary>The opcode's own flags (size/display for one-of and numeric, EfiHiiOrderedListFlags for an ordered list).</summary>
    public byte Flags { get; init; }
    public ulong? Minimum { get; init; }
    public ulong? Maximum { get; init; }
    public ulong? Step { get; init; }
    public int? MaxContainers { get; init; }
    public int? MinimumSize { get; init; }
    public int? MaximumSize { get; init; }
    public IReadOnlyList<FirmwareSetupDefault> Defaults { get; init; } = [];
    /// <summary>InconsistentIf, NoSubmitIf and WarningIf checks nested in the question.</summary>
    public IReadOnlyList<FirmwareSetupCondition> Validations { get; init; } = [];
    /// <summary>The name (VarStoreInfo's string) of a name/value varstore question.</summary>
    public string? NameValueName { get; init; }
}

public sealed record FirmwareSetupDefault(ushort DefaultId, ulong? Value);

/// <summary>Value is decimal text, or 0x-hex of the raw bytes where the value is not a number.</summary>
public sealed record FirmwareSetupOption(string Text, string Value, bool IsDefault);

public sealed record FirmwareSetupReference(ushort? FormId, ushort? QuestionId, Guid? FormSetGuid, ushort? DevicePathStringId);

/// <summary>Type is "SuppressIf", "GrayOutIf", "DisableIf", "InconsistentIf", "NoSubmitIf" or "WarningIf"; Expression in IFR (postfix) order.</summary>
public sealed record FirmwareSetupCondition(string Type, IReadOnlyList<FirmwareSetupExpressionToken> Expression)
{
    public string? Message { get; init; }
    public int? TimeoutSeconds { get; init; }
}

public sealed record FirmwareSetupExpressionToken(string Type, ushort? QuestionId = null, string? Detail = null, ulong? Value = null,
    ushort? VarStoreId = null, ushort? VarStoreInfo = null);

public sealed record FirmwareSetupQuestionState(bool Suppressed, bool GrayedOut, bool Disabled, bool HasUnknownConditions);

public enum FirmwareSetupConditionState { Unknown, Truthy, Falsy }

public enum FirmwareSetupValueOrigin
{
    BootHiiSnapshot, WindowsUefiRuntime, DerivedSetupState, OemHiiNameValue, ProtocolObservation,
    Preboot = BootHiiSnapshot, Windows = WindowsUefiRuntime, Derived = DerivedSetupState, Oem = OemHiiNameValue,
}
