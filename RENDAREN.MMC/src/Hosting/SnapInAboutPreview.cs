using System.Drawing;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The preview values of a snap-in's <c>AboutInfo</c>: the snap-in's own About object,
/// with the registry metadata as the fallback for anything absent.
/// </summary>
internal sealed record SnapInAboutPreview(
    string? Description,
    string? Provider,
    string? Version,
    Image? Icon,
    Image? SmallIcon);

/// <summary>
/// One snap-in's About information.
/// </summary>
internal sealed record SnapInAboutInfo(
    string? Description,
    string? Provider,
    string? Version,
    Image? Image);
