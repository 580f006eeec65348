/*
 * Supplies current question values from captured varstore bytes and merges several value sources
 * by priority. QuestionFields maps a question id to its store, byte offset and width, and decodes
 * a number from the field's bytes. The snapshot source looks those bytes up in captured blocks.
 * The composite asks its sources in order and reports where the returned value came from, counting
 * sources that can't say as derived setup state. The bytes interface is internal, so only sources
 * in this assembly can give raw field bytes through the composite.
 */
namespace RENDAREN.Firmware.Core.Hii.Setup;

public interface IFirmwareSetupQuestionValueSource
{
    bool TryGetQuestionValue(ushort questionId, out ulong value);
}

public interface IFirmwareSetupQuestionValueSourceWithOrigin : IFirmwareSetupQuestionValueSource
{
    bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin);
}

/// <summary>Asks each source in turn; the first that has a value wins. Sources without an origin count as derived.</summary>
public sealed class CompositeFirmwareSetupQuestionValueSource(params IFirmwareSetupQuestionValueSource[] sources)
    : IFirmwareSetupQuestionValueSourceWithOrigin, IFirmwareSetupQuestionBytesSource
{
    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    public bool TryGetQuestionBytes(ushort questionId, out byte[] bytes, out FirmwareSetupValueOrigin origin)
    {
        // Only sources that implement the bytes interface are asked, and the first hit supplies
        // both the bytes and the origin.
        foreach (var source in sources)
            if (source is IFirmwareSetupQuestionBytesSource withBytes && withBytes.TryGetQuestionBytes(questionId, out bytes, out origin)) return true;
        (bytes, origin) = ([], FirmwareSetupValueOrigin.DerivedSetupState);
        return false;
    }

    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        foreach (var source in sources)
        {
            // The origin is reset before each source, so a plain source that sets no origin
            // reports derived setup state.
            origin = FirmwareSetupValueOrigin.DerivedSetupState;
            if (source is IFirmwareSetupQuestionValueSourceWithOrigin withOrigin
                    ? withOrigin.TryGetQuestionValue(questionId, out value, out origin)
                    : source.TryGetQuestionValue(questionId, out value))
                return true;
        }
        (value, origin) = (0, FirmwareSetupValueOrigin.DerivedSetupState);
        return false;
    }
}

/// <summary>The raw bytes of a question's field (strings, ordered lists and numbers alike).</summary>
internal interface IFirmwareSetupQuestionBytesSource
{
    bool TryGetQuestionBytes(ushort questionId, out byte[] bytes, out FirmwareSetupValueOrigin origin);
}

/// <summary>Where a question's field lies in its varstore, and its number from the field's bytes.</summary>
internal sealed class QuestionFields(FirmwareSetupFormSet formSet)
{
    /// <summary>
    /// Questions are indexed across every form of the set. When one id appears in several forms,
    /// the first occurrence wins.
    /// </summary>
    private readonly Dictionary<ushort, FirmwareSetupQuestion> _questions = formSet.Forms.SelectMany(x => x.Questions)
        .GroupBy(x => x.QuestionId).ToDictionary(x => x.Key, x => x.First());

    public bool TryLocate(ushort questionId, out FirmwareSetupQuestion question, out FirmwareSetupVarStore store, out int offset, out int width)
    {
        (store, offset, width) = (null!, 0, 0);
        // Fails for an unknown id, for a question without a positive value width, and for an
        // undeclared store. It also fails for a name/value store, which has no byte layout.
        if (!_questions.TryGetValue(questionId, out question!) || question.ValueWidth is not { } w || w < 1) return false;
        var q = question;
        store = formSet.VarStores.FirstOrDefault(x => x.VarStoreId == q.VarStoreId)!;
        // For a bit field the start is the byte holding its bit offset; otherwise VarStoreInfo is
        // the byte offset itself. An ordered list spans element width times MaxContainers, so 1 ×
        // 10 gives 10 bytes.
        if (store is null || store.Kind == FirmwareSetupVarStoreKind.NameValue) return false;
        (offset, width) = (question.IsBitField ? FirmwareBitFieldValue.ByteOffset(question.VarStoreInfo) : question.VarStoreInfo,
            question.Type == "OrderedList" ? w * (question.MaxContainers ?? 1) : w);
        return true;
    }

    public static bool TryNumber(FirmwareSetupQuestion question, byte[] field, out ulong value)
    {
        value = 0;
        // Only fields of 1 to 8 bytes give a number, so longer ordered-list or string fields have
        // no numeric value.
        if (field.Length is < 1 or > 8) return false;
        // Little-endian: the last byte is the most significant.
        for (var i = field.Length - 1; i >= 0; i--) value = (value << 8) | field[i];
        // Shifts by the bit position inside the first byte, then masks. For bit offset 13 and
        // width 5, bytes A0 03 give 0x03A0; shifting right by 5 gives 0x1D, and masking with 0x1F
        // gives 29.
        if (question.BitWidth is { } bits)
            value = (value >> (question.VarStoreInfo % 8)) & (bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1);
        return true;
    }
}

/// <summary>Question values from captured varstore bytes (hii-config.txt ConfigResp blocks, hii-efivars.bin variables).</summary>
public sealed class HiiConfigSnapshotQuestionValueSource(FirmwareSetupFormSet formSet, IReadOnlyList<HiiConfigSnapshotBlock> blocks)
    : IFirmwareSetupQuestionValueSourceWithOrigin, IFirmwareSetupQuestionBytesSource
{
    private readonly QuestionFields _fields = new(formSet);

    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        value = 0;
        // Decodes the same bytes that TryGetQuestionBytes returns. The origin is BootHiiSnapshot
        // whether or not the lookup succeeds.
        return TryGetQuestionBytes(questionId, out var field, out origin)
            && _fields.TryLocate(questionId, out var question, out _, out _, out _) && QuestionFields.TryNumber(question, field, out value);
    }

    public bool TryGetQuestionBytes(ushort questionId, out byte[] bytes, out FirmwareSetupValueOrigin origin)
    {
        (bytes, origin) = ([], FirmwareSetupValueOrigin.BootHiiSnapshot);
        if (!_fields.TryLocate(questionId, out _, out var store, out var offset, out var width)) return false;
        // The last block that fully contains the field wins, so later blocks override earlier
        // ones. Names must match exactly, and a store without a name matches only blocks without a
        // name.
        var block = blocks.LastOrDefault(x => x.Guid == store.Guid && string.Equals(x.Name, store.Name, StringComparison.Ordinal)
            && x.Offset <= offset && offset + width <= x.Offset + x.Value.Length);
        if (block is null) return false;
        // The field is copied relative to the block start, so field offset 0x24 in a block at 0x20
        // starts at index 4.
        bytes = block.Value.AsSpan(offset - block.Offset, width).ToArray();
        return true;
    }
}
