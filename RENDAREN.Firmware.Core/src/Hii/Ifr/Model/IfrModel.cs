/*
 * Records produced by IfrSemanticDecoder. Every element carries its byte offset in the IFR stream,
 * its scope depth and an IfrElementType tag. Subtypes add the fields read from their opcode, and
 * the END opcode is represented by the base record alone. Numeric, checkbox and reference
 * questions have records of their own, while the remaining question kinds share IfrQuestion and
 * are told apart by the tag.
 */
namespace RENDAREN.Firmware.Core.Hii.Ifr.Model;

public enum IfrElementType
{
    Unknown, FormSet, Form, VarStore, VarStoreEfi, VarStoreNameValue, Subtitle, Text, OneOf, Checkbox, Numeric, Password,
    String, OrderedList, Date, Time, Action, Reference, ResetButton, OneOfOption, Default, SuppressIf, GrayOutIf, DisableIf,
    InconsistentIf, NoSubmitIf, WarningIf, Expression, Guid, End,
}

/// <summary>
/// The numeric values are the IFR value-type byte, because the decoder casts that byte straight to
/// this enum and its size table depends on this order.
/// </summary>
public enum IfrValueType : byte { UInt8, UInt16, UInt32, UInt64, Boolean, Time, Date, String, Other, Undefined, Action, Buffer, Reference }

/// <summary>EFI_IFR_TYPE_VALUE: <see cref="UnsignedValue"/> for the numeric, boolean, date, time and string-id types.</summary>
public sealed record IfrTypedValue(IfrValueType Type, ulong? UnsignedValue, byte[] Raw);

/// <summary>
/// The base record is used directly for END elements, whose Depth is the depth of the scope opener
/// they close.
/// </summary>
public record IfrElement(int Offset, int Depth, IfrElementType Type);

/// <summary>
/// RawOpcode keeps the opcode number so that unrecognised opcodes can still be reported.
/// </summary>
public sealed record IfrUnknownElement(int Offset, int Depth, byte RawOpcode) : IfrElement(Offset, Depth, IfrElementType.Unknown);

public sealed record IfrFormSet(int Offset, int Depth, Guid Guid, ushort TitleStringId, ushort HelpStringId)
    : IfrElement(Offset, Depth, IfrElementType.FormSet);

public sealed record IfrForm(int Offset, int Depth, ushort FormId, ushort TitleStringId) : IfrElement(Offset, Depth, IfrElementType.Form);

public sealed record IfrVarStore(int Offset, int Depth, ushort VarStoreId, string Name, ushort Size, Guid Guid)
    : IfrElement(Offset, Depth, IfrElementType.VarStore);

public sealed record IfrVarStoreEfi(int Offset, int Depth, ushort VarStoreId, string Name, ushort Size, Guid Guid, uint Attributes)
    : IfrElement(Offset, Depth, IfrElementType.VarStoreEfi);

public sealed record IfrVarStoreNameValue(int Offset, int Depth, ushort VarStoreId, Guid Guid)
    : IfrElement(Offset, Depth, IfrElementType.VarStoreNameValue);

/// <summary>SUBTITLE (Flags), TEXT (TextTwoStringId) or RESET_BUTTON (its DefaultId in TextTwoStringId).</summary>
public sealed record IfrStatement(int Offset, int Depth, IfrElementType Type, ushort PromptStringId, ushort HelpStringId, ushort TextTwoStringId, byte Flags)
    : IfrElement(Offset, Depth, Type);

/// <summary>ONE_OF, STRING, PASSWORD, ORDERED_LIST, DATE, TIME, ACTION; Flags is the opcode's own flag byte.</summary>
public sealed record IfrQuestion(int Offset, int Depth, IfrElementType QuestionType, ushort QuestionId, ushort PromptStringId, ushort HelpStringId,
    ushort VarStoreId, ushort VarStoreInfo, byte QuestionFlags, byte Flags) : IfrElement(Offset, Depth, QuestionType)
{
    /// <summary>
    /// Minimum, Maximum and Step are set only for OneOf. MinSize and MaxSize are set for String and
    /// Password, and MaxContainers for OrderedList. For every other type these values stay 0.
    /// </summary>
    public ulong Minimum { get; init; }
    public ulong Maximum { get; init; }
    public ulong Step { get; init; }
    public int MinSize { get; init; }
    public int MaxSize { get; init; }
    public int MaxContainers { get; init; }
}

/// <summary>
/// Numeric bounds are constructor parameters here and are sized by the same flags or bit-scope rule
/// as OneOf.
/// </summary>
public sealed record IfrNumericQuestion(int Offset, int Depth, ushort QuestionId, ushort PromptStringId, ushort HelpStringId, ushort VarStoreId,
    ushort VarStoreInfo, byte QuestionFlags, byte Flags, ulong Minimum, ulong Maximum, ulong Step) : IfrElement(Offset, Depth, IfrElementType.Numeric)
{
    /// <summary>
    /// Exposes Type under the same name that IfrQuestion uses for its element type.
    /// </summary>
    public IfrElementType QuestionType => Type;
}

public sealed record IfrCheckboxQuestion(int Offset, int Depth, ushort QuestionId, ushort PromptStringId, ushort HelpStringId, ushort VarStoreId,
    ushort VarStoreInfo, byte QuestionFlags, byte Flags) : IfrElement(Offset, Depth, IfrElementType.Checkbox);

/// <summary>REF1..REF5: the target fields are present according to the opcode's length.</summary>
public sealed record IfrReferenceQuestion(int Offset, int Depth, ushort QuestionId, ushort PromptStringId, ushort HelpStringId, ushort VarStoreId,
    ushort VarStoreInfo, byte QuestionFlags, ushort? FormId, ushort? TargetQuestionId, Guid? FormSetGuid, ushort? DevicePathStringId)
    : IfrElement(Offset, Depth, IfrElementType.Reference);

/// <summary>
/// The option Flags byte is copied as read, and the value's width follows its type byte.
/// </summary>
public sealed record IfrOneOfOption(int Offset, int Depth, ushort OptionStringId, byte Flags, IfrTypedValue Value)
    : IfrElement(Offset, Depth, IfrElementType.OneOfOption);

/// <summary>
/// DefaultId is the default store id read from the start of the DEFAULT payload.
/// </summary>
public sealed record IfrDefault(int Offset, int Depth, ushort DefaultId, IfrTypedValue Value) : IfrElement(Offset, Depth, IfrElementType.Default);

/// <summary>SUPPRESS_IF, GRAY_OUT_IF, DISABLE_IF, INCONSISTENT_IF, NO_SUBMIT_IF, WARNING_IF; the expression follows as elements.</summary>
public sealed record IfrCondition(int Offset, int Depth, IfrElementType Type, ushort MessageStringId, byte? TimeoutSeconds)
    : IfrElement(Offset, Depth, Type);

/// <summary>One expression opcode (postfix order) with its operands.</summary>
public sealed record IfrExpression(int Offset, int Depth, string Operator, ushort? QuestionId, ulong? Value, IReadOnlyList<ulong>? Values,
    ushort? VarStoreId = null, ushort? VarStoreInfo = null) : IfrElement(Offset, Depth, IfrElementType.Expression);

/// <summary>
/// Data is the opcode payload after its 16-byte GUID and may be empty.
/// </summary>
public sealed record IfrGuidElement(int Offset, int Depth, Guid Guid, byte[] Data) : IfrElement(Offset, Depth, IfrElementType.Guid);
