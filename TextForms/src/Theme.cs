/*
 * Supplies the colors, desktop fill character and glyph set the terminal renderer uses, with
 * default colors taken from VGA palette indices. Colors are plain settable properties. The derived
 * styles and the system-color mapping read them at each call, so a change takes effect on the next
 * read. MapSystemColor translates Windows KnownColor values onto the matching theme color, so
 * controls painted with system colors follow the theme.
 */
using System.Drawing;
using TextForms.Terminal;

namespace TextForms;

/// <summary>Terminal color theme that reproduces the Windows system colors.</summary>
public sealed class Theme
{
    /// <summary>
    /// Shared palette entries used as initial values for the properties below.
    /// </summary>
    private static readonly TerminalColor Black = TerminalColor.Vga(0);
    private static readonly TerminalColor LightGray = TerminalColor.Vga(7);
    private static readonly TerminalColor DarkGray = TerminalColor.Vga(8);
    private static readonly TerminalColor White = TerminalColor.Vga(15);

    /// <summary>
    /// GlyphSet.Modern builds a new set on each read, so every Theme starts with its own set, and
    /// changing it affects no other theme.
    /// </summary>
    public GlyphSet Glyphs { get; set; } = GlyphSet.Modern;
    public char DesktopFill { get; set; } = '░';

    public TerminalColor DesktopForeground { get; set; } = LightGray;
    public TerminalColor DesktopBackground { get; set; } = Black;
    public TerminalColor ControlBackground { get; set; } = LightGray;
    public TerminalColor ControlText { get; set; } = Black;
    public TerminalColor WindowBackground { get; set; } = LightGray;
    public TerminalColor WindowText { get; set; } = Black;
    public TerminalColor FocusBackground { get; set; } = Black;
    public TerminalColor FocusText { get; set; } = White;
    public TerminalColor SelectionBackground { get; set; } = Black;
    public TerminalColor SelectionText { get; set; } = White;
    public TerminalColor DisabledText { get; set; } = DarkGray;
    public TerminalColor MnemonicText { get; set; } = TerminalColor.Vga(1);
    public bool ThreeD { get; set; } = true;
    public TerminalColor BorderLight { get; set; } = White;
    public TerminalColor BorderDark { get; set; } = Black;
    public TerminalColor TitleBarBackground { get; set; } = Black;
    public TerminalColor TitleBarText { get; set; } = White;
    public TerminalColor InactiveTitleBarBackground { get; set; } = DarkGray;
    public TerminalColor InactiveTitleBarText { get; set; } = LightGray;
    public TerminalColor MenuBackground { get; set; } = White;
    public TerminalColor MenuText { get; set; } = Black;
    public TerminalColor MenuMnemonicText { get; set; } = TerminalColor.Vga(1);
    public TerminalColor InactiveSelectionBackground { get; set; } = DarkGray;
    public TerminalColor InactiveSelectionText { get; set; } = White;

    public bool Shadow { get; set; } = true;
    public TerminalColor ShadowForeground { get; set; } = DarkGray;
    public TerminalColor ShadowBackground { get; set; } = Black;

    /// <summary>
    /// Built anew on each read from the current desktop colors, with no text attributes.
    /// </summary>
    internal CellStyle DesktopStyle =>
        new(DesktopForeground, DesktopBackground, TextAttributes.None);

    internal CellStyle ShadowStyle =>
        new(ShadowForeground, ShadowBackground, TextAttributes.None);

    /// <summary>
    /// Several system colors collapse onto one theme color: ControlDarkDark and WindowFrame share
    /// ControlText, while ControlDark and GrayText share DisabledText. Any KnownColor not listed,
    /// such as KnownColor.Desktop, yields null, which marks a color with no theme mapping. For
    /// example, ButtonFace maps to ControlBackground, which is VGA index 7 unless it has been
    /// reassigned.
    /// </summary>
    internal TerminalColor? MapSystemColor(KnownColor color) => color switch
    {
        KnownColor.ActiveBorder or KnownColor.Control or KnownColor.ControlLight or
        KnownColor.ControlLightLight or KnownColor.InactiveBorder or KnownColor.Menu or
        KnownColor.ButtonFace or KnownColor.MenuBar => ControlBackground,
        KnownColor.ControlDarkDark or KnownColor.ControlText or KnownColor.MenuText or
        KnownColor.WindowFrame => ControlText,
        KnownColor.Window => WindowBackground,
        KnownColor.WindowText => WindowText,
        KnownColor.Highlight or KnownColor.HotTrack or KnownColor.MenuHighlight => SelectionBackground,
        KnownColor.HighlightText => SelectionText,
        KnownColor.ControlDark or KnownColor.GrayText or KnownColor.InactiveCaptionText => DisabledText,
        _ => null,
    };
}
