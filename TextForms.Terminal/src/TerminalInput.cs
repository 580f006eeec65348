namespace TextForms.Terminal;

/// <summary>Border drawing styles supported by the shared frame renderer.</summary>
public enum BoxStyle { 
    /// <summary>Standard single-line borders.</summary>
    Single, 
    /// <summary>Double-line borders.</summary>
    Double, 
    /// <summary>Single-line borders with rounded corners.</summary>
    Rounded, 
    /// <summary>Thicker single-line borders.</summary>
    Heavy }
/// <summary>Mouse action categories reported by a terminal.</summary>
public enum MouseAction { 
    /// <summary>A button was pressed.</summary>
    Press, 
    /// <summary>A button was released.</summary>
    Release, 
    /// <summary>The pointer moved while reporting was enabled.</summary>
    Drag, 
    /// <summary>The wheel moved.</summary>
    Wheel }
/// <summary>Mouse buttons reported by a terminal.</summary>
public enum MouseButton { 
    /// <summary>No button is associated with the event.</summary>
    None, 
    /// <summary>The primary button.</summary>
    Left, 
    /// <summary>The secondary button.</summary>
    Right, 
    /// <summary>The middle or wheel button.</summary>
    Middle }

/// <summary>Identifies the output color depth advertised by a terminal or detector.</summary>
public enum TerminalColorDepth
{
    /// <summary>Select a depth from probed capabilities, falling back conservatively.</summary>
    Auto = -1,
    /// <summary>Standard and bright 16-color ANSI support.</summary>
    Ansi16,
    /// <summary>Indexed 256-color support.</summary>
    Ansi256,
    /// <summary>Direct 24-bit RGB support.</summary>
    TrueColor,
    /// <summary>Plain text; colors disabled.</summary>
    Monochrome,
    /// <summary>Basic 8-color support without intensity.</summary>
    Ansi8
}

/// <summary>Named text-cell style flags shared by concrete terminals.</summary>
[Flags]
public enum TextAttributes : byte
{
    /// <summary>No extra attributes.</summary>
    None = 0,
    /// <summary>Increased prominence.</summary>
    Bold = 1,
    /// <summary>Italic text where supported.</summary>
    Italic = 2,
    /// <summary>Underlined text where supported.</summary>
    Underline = 4,
    /// <summary>Struck-through text where supported.</summary>
    Strikeout = 8,
    /// <summary>Swapped foreground and background colors.</summary>
    Inverse = 16
}

/// <summary>Terminal color category.</summary>
public enum TerminalColorKind : byte
{
    /// <summary>The terminal's default foreground or background.</summary>
    Default,
    /// <summary>An indexed ANSI color from 0-15.</summary>
    Ansi16,
    /// <summary>A direct 8-bit red, green, and blue color.</summary>
    Rgb
}
