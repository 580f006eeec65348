using System.Runtime.CompilerServices;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>Hands a palette to a control tree and holds the input-field colours every themed input shares.</summary>
public static class PaletteControls
{
    private static readonly ConditionalWeakTable<Control, ThemePalette> Current = new();

    /// <summary>
    /// Applies <paramref name="palette"/> to <paramref name="root"/> and its children: palette-aware controls restyle
    /// themselves and native check, radio, progress, list, combo and button controls get the themed painters
    /// (the Win32 ones on Windows only).
    /// </summary>
    public static void Apply(Control root, ThemePalette palette, Func<Control, bool>? include = null)
    {
        if (root is null || palette is null || include?.Invoke(root) == false || ControlLifetime.IsEnding(root)) return;
        Current.Remove(root);
        Current.Add(root, palette);
        ThemePalette Live() => Current.TryGetValue(root, out var value) ? value : palette;
        if (root is IPaletteAware aware) aware.ApplyPalette(palette);
        ThemedChecks.Attach(root, Live);
        ThemedChecks.Refresh(root);
        if (root is FlowLayoutPanel row) RendarenRowAlignment.Apply(row);
        if (OperatingSystem.IsWindows())
        {
            ThemedScrollBars.Attach(root, Live);
            ThemedScrollBars.Refresh(root);
            ThemedProgress.Attach(root, Live);
            if (root is ListView list) ListViewHeaderTheme.Attach(list, Live);
            if (root is ComboBox combo and not RendarenComboBox) NativeComboBoxTheme.Attach(combo, Live);
            if (root is Button button and not RendarenButton) DisabledButtonTheme.Attach(button, () => Live().Muted);
        }
        root.Invalidate();
        foreach (Control child in root.Controls) Apply(child, palette, include);
    }

    public static ControlStyle InputStyle(ThemePalette palette, bool dropdown) => palette.InputStyle(dropdown);

    public static Color InputBackground(ThemePalette palette, bool dropdown, bool enabled = true) => palette.InputBackground(dropdown, enabled);

    public static Color InputBorder(ThemePalette palette, bool dropdown) => palette.InputStyle(dropdown).Border ?? palette.Border;

    public static Color InputText(ThemePalette palette, bool dropdown) => palette.InputStyle(dropdown).Text ?? palette.Text;

    /// <summary>The height an input's frame must leave for its text.</summary>
    public static int InputRoom(Control control) => Math.Max(0, control.Height - control.Font.Height);

    /// <summary>The input frame's width in pixels: the focus border's when active, one logical pixel otherwise, within the room.</summary>
    public static int InputFrameWidth(ThemePalette palette, bool active, int dpi, int room)
    {
        var logical = active ? Math.Max(2f, palette.Focus?.BorderWidth ?? 0f) : 1f;
        return Math.Max(1, Math.Min((int)Math.Round(logical * dpi / 96f), room / 2));
    }

    /// <summary>Paints what shows around a control's rounded corners: the form's theme background, else the parent's colour.</summary>
    public static void PaintParentBackground(Control control, Graphics graphics, Color fallback)
    {
        if (control.FindForm() is RendarenChromeForm chrome && chrome.PaintRendarenChromeBackground(control, graphics)) return;
        var color = control.Parent?.BackColor is { A: 255 } parent ? parent : fallback;
        using var brush = new SolidBrush(color);
        graphics.FillRectangle(brush, control.ClientRectangle);
    }
}
