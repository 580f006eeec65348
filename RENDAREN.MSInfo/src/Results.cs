/*
 * Immutable records carry collected system information: each result pairs a category with its
 * collection time, object-property-value rows and error messages, and optionally a native table
 * and category path.
 */
namespace RENDAREN.MSInfo;

public sealed record InformationRow(string Object, string Property, string Value);

/// <summary>
/// Rows hold cell strings; nothing here checks their length against Columns.
/// </summary>
public sealed record InformationTable(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

public sealed record InformationResult(
    string Category,
    DateTimeOffset CollectedAt,
    IReadOnlyList<InformationRow> Rows,
    IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Init-only, so null unless set at construction.
    /// </summary>
    public InformationTable? NativeTable { get; init; }

    public IReadOnlyList<string>? NativeCategoryPath { get; init; }
}

public sealed record InformationCategory(string Id, string Name, string Group)
{
    /// <summary>Where the category's data comes from: "WMI", "Native" or "Snapshot".</summary>
    public string Service { get; init; } = "WMI";
}
