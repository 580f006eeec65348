/*
 * Holds the characters and box styles a renderer draws with, each a settable property with a
 * default. Modern returns those defaults, and Classic overrides a subset of them. Both static
 * properties build a new instance on every access, so changes made to one returned set never show
 * up in another.
 */
using TextForms.Terminal;

namespace TextForms;

/// <summary>
/// Semantic glyph vocabulary for the renderer.
/// </summary>
public sealed class GlyphSet
{
    /// <summary>
    /// Uses every initializer below unchanged. Because this is an expression-bodied property, each
    /// read yields a fresh set that can be changed independently.
    /// </summary>
    public static GlyphSet Modern => new();

    /// <summary>Classic DOS glyphset from the Windows 95-era look-and-feel.</summary>
    public static GlyphSet Classic => new()
    {
        WindowBorder = BoxStyle.Single,
        DialogBorder = BoxStyle.Double,
        ButtonBorder = BoxStyle.Single,
        DefaultButtonBorder = BoxStyle.Double,
        GroupBorder = BoxStyle.Single,
        ControlBox = '■',
        Minimize = '▼',
        Maximize = '▲',
        Restore = '↕',
        Close = null,
        CheckMark = 'X',
        RadioMark = '•',
        DropDownArrow = '↓',
        ScrollUp = '↑',
        ScrollDown = '↓',
        ScrollLeft = '←',
        ScrollRight = '→',
        ScrollThumb = '■',
    };

    public BoxStyle WindowBorder { get; set; } = BoxStyle.Rounded;
    public BoxStyle DialogBorder { get; set; } = BoxStyle.Rounded;
    public BoxStyle ButtonBorder { get; set; } = BoxStyle.Rounded;
    /// <summary>
    /// Has no initializer, so it starts at the default value of BoxStyle in both Modern and
    /// Classic.
    /// </summary>
    public BoxStyle FieldBorder { get; set; }
    public BoxStyle DefaultButtonBorder { get; set; } = BoxStyle.Heavy;
    public BoxStyle GroupBorder { get; set; } = BoxStyle.Rounded;

    public char ControlBox { get; set; } = '≡';
    public char Minimize { get; set; } = '▁';
    public char Maximize { get; set; } = '□';
    public char Restore { get; set; } = '▫';
    /// <summary>
    /// Unlike the other glyphs, this one is nullable; Classic sets it to null, while Modern uses a
    /// character.
    /// </summary>
    public char? Close { get; set; } = '×';
    public char CheckMark { get; set; } = '√';
    public char RadioMark { get; set; } = '●';
    public char DropDownArrow { get; set; } = '▼';
    public char SubmenuArrow { get; set; } = '►';
    public char ScrollUp { get; set; } = '▲';
    public char ScrollDown { get; set; } = '▼';
    public char ScrollLeft { get; set; } = '◀';
    public char ScrollRight { get; set; } = '▶';
    public char ScrollThumb { get; set; } = '█';
    public char ScrollTrack { get; set; } = '░';
    public char ProgressDone { get; set; } = '█';
    public char ProgressRemaining { get; set; } = '░';
    public char ButtonLeft { get; set; } = '[';
    public char ButtonRight { get; set; } = ']';
    public char FieldLeft { get; set; } = '[';
    public char FieldRight { get; set; } = ']';
}
