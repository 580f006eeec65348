using System.Windows.Forms;

namespace RENDAREN.MMC.Forms;

/// <summary>Eine Überschrift der Aktionsleiste mit den Befehlen unter ihr.</summary>
internal sealed record ActionPaneSection(string Title, IReadOnlyList<ToolStripItem> Items);
