using RENDAREN.MMC.Interop;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Pairs a flattened context-menu item with the extension that contributed it, so a click can
/// route back to that extension's <c>Command</c>.
/// </summary>
internal readonly record struct SnapInContextMenuItem(CONTEXTMENUITEM Item, IExtendContextMenu Extend);
