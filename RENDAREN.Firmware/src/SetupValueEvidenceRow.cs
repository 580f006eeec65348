namespace RENDAREN.Firmware;

/// <summary>One reconciled Setup variable with captured production evidence.</summary>
internal sealed record SetupValueEvidenceRow(
    string Menu,
    string Prompt,
    ushort? QuestionId,
    string DefinitionSource,
    string Status,
    string Method,
    string? VariableName,
    Guid? VariableGuid,
    int? Offset,
    int? Width,
    ulong? Raw,
    string? DecodedValue,
    string Explanation)
{
    public string? HistoricalObservedValue { get; init; }

    /// <summary>Comparison between live HII and the photographed BIOS-native OCR.</summary>
    public string PhotoComparison { get; init; } = "NotComparable";

    public string? PhotoComparisonDetail { get; init; }

    public bool Success => Status is "LiveValue" or "SnapshotValue" or "OfflineBindingUnverified";
}
