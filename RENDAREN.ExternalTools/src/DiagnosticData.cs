/*
 * Defines immutable records that describe one diagnostic capture: columns, subjects and rows of
 * string-keyed values, bundled with metadata, raw output and error text.
 */
namespace RENDAREN.ExternalTools;

public sealed record DiagnosticColumn(
    string Id,
    string Name,
    DiagnosticValueKind Kind = DiagnosticValueKind.Text);

public sealed record DiagnosticObject(string Kind, string Id, string Name);

public sealed record DiagnosticRecord(IReadOnlyDictionary<string, object?> Values, DiagnosticObject? Subject = null);

public sealed record DiagnosticData(
    string Feature,
    string Source,
    string Version,
    DateTimeOffset CapturedAtUtc,
    string Coverage,
    IReadOnlyList<DiagnosticColumn> Columns,
    IReadOnlyList<DiagnosticRecord> Records,
    string RawOutput = "",
    string Error = "")
{
    /// <summary>
    /// Init-only; record equality compares this array and the lists by reference, not by contents.
    /// </summary>
    public byte[]? SourceBytes { get; init; }

    public string SourceStandardError { get; init; } = "";
}
