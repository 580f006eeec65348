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
    : IFirmwareSetupQuestionValueSourceWithOrigin
{
    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        foreach (var source in sources)
        {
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

/// <summary>Question values from captured varstore bytes (hii-config.txt ConfigResp blocks, hii-efivars.bin variables).</summary>
public sealed class HiiConfigSnapshotQuestionValueSource(FirmwareSetupFormSet formSet, IReadOnlyList<HiiConfigSnapshotBlock> blocks)
    : IFirmwareSetupQuestionValueSourceWithOrigin
{
    private readonly Dictionary<ushort, FirmwareSetupQuestion> _questions = formSet.Forms.SelectMany(x => x.Questions)
        .GroupBy(x => x.QuestionId).ToDictionary(x => x.Key, x => x.First());

    public bool TryGetQuestionValue(ushort questionId, out ulong value) => TryGetQuestionValue(questionId, out value, out _);

    public bool TryGetQuestionValue(ushort questionId, out ulong value, out FirmwareSetupValueOrigin origin)
    {
        (value, origin) = (0, FirmwareSetupValueOrigin.BootHiiSnapshot);
        if (!_questions.TryGetValue(questionId, out var question) || question.ValueWidth is not { } width || width is < 1 or > 8) return false;
        var store = formSet.VarStores.FirstOrDefault(x => x.VarStoreId == question.VarStoreId);
        if (store is null || store.Kind == FirmwareSetupVarStoreKind.NameValue) return false;
        int offset = question.IsBitField ? FirmwareBitFieldValue.ByteOffset(question.VarStoreInfo) : question.VarStoreInfo;
        var block = blocks.LastOrDefault(x => x.Guid == store.Guid && string.Equals(x.Name, store.Name, StringComparison.Ordinal)
            && x.Offset <= offset && offset + width <= x.Offset + x.Value.Length);
        if (block is null) return false;
        for (var i = width - 1; i >= 0; i--) value = (value << 8) | block.Value[offset - block.Offset + i];
        if (question.BitWidth is { } bits)
            value = (value >> (question.VarStoreInfo % 8)) & (bits >= 64 ? ulong.MaxValue : (1UL << bits) - 1);
        return true;
    }
}
