/*
 * Declares the per-row record for result views. ItemId and Session are fixed at creation, while
 * Cookie, the image fields and ColumnCache can change afterward.
 */
using RENDAREN.MMC;
using RENDAREN.MMC.Interop;
using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One entry of a result view: its item id and cookie, the owning session, and the cached
/// column text and image index.
/// </summary>
internal sealed class ResultRow
{
    public required IntPtr ItemId { get; init; }
    public required IntPtr Cookie { get; set; }
    public required SnapInSession Session { get; init; }
    public bool IsOwnerData { get; init; }
    /// <summary>
    /// -1 means no image index has been set yet.
    /// </summary>
    public int ImageIndex { get; set; } = -1;
    public bool ImageIndexResolved { get; set; }
    public bool ImageIsCallback { get; set; }
    public Dictionary<int, string> ColumnCache { get; } = [];
}
