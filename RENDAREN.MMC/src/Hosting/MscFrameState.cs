using System.Drawing;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Window geometry from <c>&lt;Frame&gt;</c>: the main window's <c>WINDOWPLACEMENT</c>
/// (state + position) and the normal ("restore to") rectangle.
/// </summary>
internal sealed record MscFrameState(
    bool Maximized,
    Rectangle NormalBounds,
    bool ShowStatusBar);
