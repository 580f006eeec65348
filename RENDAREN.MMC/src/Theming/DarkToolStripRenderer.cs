/*
 * Supplies the ToolStrip renderer that AppTheme.InstallRenderer sets globally. DarkColorTable
 * answers every overridden colour from AppTheme at read time: strip and menu surfaces use Control,
 * hover and selection use Accent, and borders and separators use Separator. The renderer then
 * picks colours for item text, arrows and check marks. Disabled items get GrayText, enabled
 * selected or pressed items get a colour checked for contrast against Accent, and all other items
 * get ControlText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MMC.Theming;

/// <summary>
/// Owns its colour source outright: every override reads the one palette instead of
/// ProfessionalColorTable's light-theme defaults.
/// </summary>
internal sealed class DarkColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Turns off the base table's system-colour mode for any colour not overridden here.
    /// </summary>
    public DarkColorTable() => UseSystemColors = false;

    /// <summary>
    /// Begin and End are equal, so every gradient renders flat.
    /// </summary>
    public override Color MenuStripGradientBegin => AppTheme.Control;
    public override Color MenuStripGradientEnd => AppTheme.Control;

    public override Color ToolStripGradientBegin => AppTheme.Control;
    public override Color ToolStripGradientMiddle => AppTheme.Control;
    public override Color ToolStripGradientEnd => AppTheme.Control;
    public override Color ToolStripContentPanelGradientBegin => AppTheme.Control;
    public override Color ToolStripContentPanelGradientEnd => AppTheme.Control;
    public override Color ToolStripPanelGradientBegin => AppTheme.Control;
    public override Color ToolStripPanelGradientEnd => AppTheme.Control;
    public override Color StatusStripGradientBegin => AppTheme.Control;
    public override Color StatusStripGradientEnd => AppTheme.Control;
    public override Color ImageMarginGradientBegin => AppTheme.Control;
    public override Color ImageMarginGradientMiddle => AppTheme.Control;
    public override Color ImageMarginGradientEnd => AppTheme.Control;

    public override Color MenuItemSelected => AppTheme.Accent;
    public override Color MenuItemSelectedGradientBegin => AppTheme.Accent;
    public override Color MenuItemSelectedGradientEnd => AppTheme.Accent;
    /// <summary>
    /// A pressed menu item is drawn in the surface colour, not the accent.
    /// </summary>
    public override Color MenuItemPressedGradientBegin => AppTheme.Control;
    public override Color MenuItemPressedGradientMiddle => AppTheme.Control;
    public override Color MenuItemPressedGradientEnd => AppTheme.Control;
    // Selected affordance frame.
    public override Color MenuItemBorder => AppTheme.Accent;
    public override Color MenuBorder => AppTheme.Separator;

    // The same family for toolbar hover/press/selection.
    public override Color ButtonSelectedGradientBegin => AppTheme.Accent;
    public override Color ButtonSelectedGradientMiddle => AppTheme.Accent;
    public override Color ButtonSelectedGradientEnd => AppTheme.Accent;
    public override Color ButtonSelectedHighlight => AppTheme.Accent;
    public override Color ButtonPressedGradientBegin => AppTheme.Accent;
    public override Color ButtonPressedGradientMiddle => AppTheme.Accent;
    public override Color ButtonPressedGradientEnd => AppTheme.Accent;
    public override Color ButtonSelectedBorder => AppTheme.Accent;

    public override Color CheckBackground => AppTheme.Accent;          // menu CheckOnImage, toggled
    public override Color CheckSelectedBackground => AppTheme.Accent;  // menu CheckOnImage, hovered

    public override Color ToolStripDropDownBackground => AppTheme.Control;
    public override Color ToolStripBorder => AppTheme.Separator;

    public override Color SeparatorDark => AppTheme.Separator;
    public override Color SeparatorLight => AppTheme.Separator;

    public override Color GripDark => AppTheme.Separator;
    /// <summary>
    /// Dark and light grip colours differ so the grip stays visible against the strip.
    /// </summary>
    public override Color GripLight => AppTheme.Control;
}

/// <summary>
/// Sets item text, arrow and check colours from the palette so that normal, selected and
/// disabled items stay readable on the menu surface.
/// </summary>
internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    public DarkToolStripRenderer() : base(new DarkColorTable()) { }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        e.TextRectangle = ThemePainter.MenuContentBounds(e.Item, e.TextRectangle);
        // Enabled is required, so a disabled item under the mouse stays GrayText.
        bool onHighlight = (e.Item.Selected || e.Item.Pressed) && e.Item.Enabled;
        e.TextColor = !e.Item.Enabled ? AppTheme.GrayText
            : onHighlight ? ContrastingText(AppTheme.Accent, AppTheme.ControlText)
            : AppTheme.ControlText;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowRectangle = ThemePainter.MenuContentBounds(e.Item, e.ArrowRectangle);
        // A null Item counts as disabled and gets GrayText.
        e.ArrowColor = e.Item?.Enabled != true ? AppTheme.GrayText
            : e.Item.Selected || e.Item.Pressed ? ContrastingText(AppTheme.Accent, AppTheme.ControlText)
            : AppTheme.ControlText;
        base.OnRenderArrow(e);
    }

    // The shared painter draws the check mark in the item's text colour.
    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        => ThemePainter.MenuCheck(e,
            !e.Item.Enabled ? AppTheme.GrayText
            : e.Item.Selected || e.Item.Pressed ? ContrastingText(AppTheme.Accent, AppTheme.ControlText)
            : AppTheme.ControlText);

    // Keep the palette text when it reaches 4.5:1 contrast on the highlight; otherwise
    // take the shared button helper's contrasting colour.
    private static Color ContrastingText(Color background, Color text)
    {
        // sRGB gamma expansion: 0 maps to 0 and 255 to 1.0, with a linear segment below 0.04045.
        double Linear(byte component)
        {
            var c = component / 255.0;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        // Relative luminance, weighting green most and blue least.
        double Luminance(Color color) => 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G)
            + 0.0722 * Linear(color.B);
        double Contrast(double first, double second)
            => (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        // Example: white text (luminance 1) on black (0) gives 1.05/0.05 = 21, so the palette text
        // is kept. Luminances 0.2 and 0.3 give 0.35/0.25 = 1.4, so RendarenButton.ContrastText
        // supplies the colour.
        return Contrast(Luminance(background), Luminance(text)) >= 4.5
            ? text : RendarenButton.ContrastText(background);
    }
}
