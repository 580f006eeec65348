using System.Runtime.CompilerServices;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One <c>&lt;Columns&gt;</c> unit: which columns show for a folder type, in what order,
/// at what width — and how its list is sorted.
///
/// Keyed by snap-in plus <c>ColumnSetID</c>, not by node. A column set answers for every
/// folder of one kind, so restoring by node alone would have nothing to match against.
/// </summary>
internal sealed record MscColumnSettings(
    Guid Snapin,
    byte[] ColumnSetId,
    uint Flags,
    IReadOnlyList<MscColumn> Columns,
    int? SortColumn,
    bool SortDescending)
{
    /// <summary>The lookup key, in the same form the engine's column store uses.</summary>
    public string Key => KeyOf(Snapin, ColumnSetId);
    public static string KeyOf(Guid snapin, byte[] columnSetId) =>
        $"{snapin:B}|{Convert.ToBase64String(columnSetId)}";
}

/// <summary>
/// One column: which built-in column it is (<c>Index</c>), how wide, and its display
/// format. The persisted <c>order</c> is positional — position in the file's list is
/// display order, exactly as it crosses to COM.
/// </summary>
internal sealed record MscColumn(int Index, int Width, string Format);
