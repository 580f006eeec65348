namespace TextForms.Terminal;
/// <summary>A terminal-neutral color value.</summary>
/// <remarks>Colors are compared by their stored encoded value. Ansi
/// colors are numbered 0-7 for the standard colors and 8-15 for the
/// bright variants; Vga colors are created as Rgb values from the
/// classic VGA palette; Rgb colors are 8-bit red, green, and blue
/// components.</remarks>
public readonly struct TerminalColor : IEquatable<TerminalColor>
{
    private static readonly (byte R, byte G, byte B)[] s_vgaPalette =
        [(0,0,0),(170,0,0),(0,170,0),(170,85,0),(0,0,170),(170,0,170),(0,170,170),(170,170,170),(85,85,85),(255,85,85),(85,255,85),(255,255,85),(85,85,255),(255,85,255),(85,255,255),(255,255,255)];
    private readonly uint _packed;
    private TerminalColor(uint packed) => _packed = packed;
    internal static ReadOnlySpan<(byte R,byte G,byte B)> VgaPalette => s_vgaPalette;

    /// <summary>Gets the terminal default foreground or background color.</summary>
    public static TerminalColor Default => default;
    /// <summary>Gets the standard black ANSI color.</summary>
    public static TerminalColor Black => Ansi(0);
    /// <summary>Gets the standard red ANSI color.</summary>
    public static TerminalColor Red => Ansi(1);
    /// <summary>Gets the standard green ANSI color.</summary>
    public static TerminalColor Green => Ansi(2);
    /// <summary>Gets the standard yellow ANSI color.</summary>
    public static TerminalColor Yellow => Ansi(3);
    /// <summary>Gets the standard blue ANSI color.</summary>
    public static TerminalColor Blue => Ansi(4);
    /// <summary>Gets the standard magenta ANSI color.</summary>
    public static TerminalColor Magenta => Ansi(5);
    /// <summary>Gets the standard cyan ANSI color.</summary>
    public static TerminalColor Cyan => Ansi(6);
    /// <summary>Gets the standard white ANSI color.</summary>
    public static TerminalColor White => Ansi(7);
    /// <summary>Gets the bright black ANSI color.</summary>
    public static TerminalColor BrightBlack => Ansi(8);
    /// <summary>Gets the bright red ANSI color.</summary>
    public static TerminalColor BrightRed => Ansi(9);
    /// <summary>Gets the bright green ANSI color.</summary>
    public static TerminalColor BrightGreen => Ansi(10);
    /// <summary>Gets the bright yellow ANSI color.</summary>
    public static TerminalColor BrightYellow => Ansi(11);
    /// <summary>Gets the bright blue ANSI color.</summary>
    public static TerminalColor BrightBlue => Ansi(12);
    /// <summary>Gets the bright magenta ANSI color.</summary>
    public static TerminalColor BrightMagenta => Ansi(13);
    /// <summary>Gets the bright cyan ANSI color.</summary>
    public static TerminalColor BrightCyan => Ansi(14);
    /// <summary>Gets the bright white ANSI color.</summary>
    public static TerminalColor BrightWhite => Ansi(15);

    /// <summary>Creates an ANSI 16-color value.</summary>
    /// <param name="index">Zero-based index from 0-15.</param>
    public static TerminalColor Ansi(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, 15);
        return new((uint)((1 << 24) | index));
    }
    /// <summary>Creates a VGA color from the classic VGA palette.</summary>
    /// <param name="index">Zero-based VGA color index from 0-15.</param>
    public static TerminalColor Vga(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(index, 15);
        var (R,G,B) = s_vgaPalette[index];
        return Rgb(R,G,B);
    }
    /// <summary>Creates a direct RGB value.</summary>
    /// <param name="r">Red channel.</param><param name="g">Green channel.</param><param name="b">Blue channel.</param>
    public static TerminalColor Rgb(byte r, byte g, byte b) => new((2u << 24) | ((uint)r << 16) | ((uint)g << 8) | b);

    /// <summary>Gets the color category.</summary>
    public TerminalColorKind Kind => (TerminalColorKind)(byte)(_packed >> 24);
    /// <summary>Gets the ANSI color index for <see cref="TerminalColorKind.Ansi16"/> colors.</summary>
    public int AnsiIndex => (int)(_packed & 0xff);
    /// <summary>Gets the red channel for RGB colors.</summary>
    public byte R => (byte)(_packed >> 16);
    /// <summary>Gets the green channel for RGB colors.</summary>
    public byte G => (byte)(_packed >> 8);
    /// <summary>Gets the blue channel for RGB colors.</summary>
    public byte B => (byte)_packed;
    /// <inheritdoc />
    public bool Equals(TerminalColor other) => _packed == other._packed;
    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is TerminalColor other && Equals(other);
    /// <inheritdoc />
    public override int GetHashCode() => unchecked((int)_packed);
    /// <summary>Compares two colors by encoded terminal color value.</summary>
    public static bool operator ==(TerminalColor left, TerminalColor right) => left.Equals(right);
    /// <summary>Compares two colors by encoded terminal color value.</summary>
    public static bool operator !=(TerminalColor left, TerminalColor right) => !left.Equals(right);
    /// <inheritdoc />
    public override string ToString() => Kind switch { TerminalColorKind.Ansi16 => $"Ansi({AnsiIndex})", TerminalColorKind.Rgb => $"Rgb({R},{G},{B})", _ => "Default" };
}
