/*
 * Immutable record of nine System.Drawing colors for window, control, text, accent and header
 * roles.
 */
namespace RENDAREN.MMC.Hosting;

using System.Drawing;

public sealed record ConsoleThemeColors(
	Color Window,
	Color WindowText,
	Color Control,
	Color ControlText,
	Color GrayText,
	Color HotTrack,
	Color Accent,
	Color Separator,
	Color HeaderBack);
