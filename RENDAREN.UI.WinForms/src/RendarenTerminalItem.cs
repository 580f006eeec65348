using System.Drawing;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// One informational terminal row as presented by the shell.
/// </summary>
public sealed record RendarenTerminalItem(
    object Key,
    string Caption,
    string? Detail = null,
    int Depth = 0,
    bool Pill = false,
    Color? Color = null);
