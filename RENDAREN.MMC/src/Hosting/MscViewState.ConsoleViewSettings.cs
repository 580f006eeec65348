namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Exactly one <c>Viewsettings</c>, shared by the whole console.
/// <c>Mode</c> is <c>MMC_VIEW_OPTIONS</c> (0 = MMCLV_AUTO, 1 = MMCLV_LISTPRESENTED, 4 = MMCLV_LIST).
/// </summary>
public sealed record MscViewState(
    int? Mode,
    float[] Position,
    string Caption,
    bool Filtering,
    bool ShowStatusBar);
