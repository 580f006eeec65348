/*
 * Draws heading text as block pixels in a terminal grid, two to four cell rows per text line. Each
 * glyph is stored as rows of '0'/'1' pixels at twice the cell-row height. Each cell shows one
 * upper and one lower pixel using half-block characters. RowsFor picks the row count from how
 * large the control's font is next to its form's font; Measure gives the cell size a text needs at
 * that count; Draw paints it aligned inside a canvas. Measure and Draw share LineWidth, so a
 * measured size matches what is painted. Callers only use the block path when RowsFor returns more
 * than 1, because glyphs exist only for two to four rows.
 */
using System.Drawing;
using System.Text;
using TextForms.Terminal;

namespace TextForms.Presenters;

/// <summary>
/// Block-pixel heading fonts, two to four rows high.
/// </summary>
internal static class BlockFont
{
    /// <summary>
    /// Returns 1 when the session turns block fonts off. Otherwise it compares the control's font
    /// height with the form's font height at 96 dpi, rounds half away from zero and clamps to 1..4.
    /// For example, 24 px over 12 px gives 2, 15 px over 12 px (1.25) gives 1, and 18 px over 12 px
    /// (1.5) gives 2. A control with no session, or an option that is not false, takes the ratio
    /// path.
    /// </summary>
    internal static int RowsFor(Control control)
    {
        if (TerminalSession.FindFor(control)?.Options.UseBlockFonts == false)
        {
            // An explicit override always wins.
            return 1;
        }

        // A control not placed on a form is compared against the default control font, so its own
        // font size alone decides the result.
        Font root = control.FindForm()?.Font ?? Control.DefaultFont;
        return Math.Clamp((int)MathF.Round(control.Font.GetHeight(96f) / root.GetHeight(96f), MidpointRounding.AwayFromZero), 1, 4);
    }

    /// <summary>
    /// Pixels holds one string per pixel row. Glyph rows are twice the cell rows, and all of a
    /// glyph's rows are expected to share the width of the first row.
    /// </summary>
    private sealed record Glyph(string[] Pixels)
    {
        internal int Width => Pixels[0].Length;
    }

    /// <summary>
    /// Maps an upper-case character to three glyph sizes, indexed by rows minus 2, so rows must be
    /// 2, 3 or 4.
    /// </summary>
    private static readonly Dictionary<char, Glyph[]> s_glyphs = CreateGlyphs();

    /// <summary>
    /// Resolves a rune to the glyph for the given row count, falling back to the '?' glyph for
    /// anything not in the table.
    /// </summary>
    private static Glyph Get(Rune rune, int rows)
    {
        Rune upper = Rune.ToUpperInvariant(rune);
        // The capital sharp s is folded onto 'ß', which has a glyph. Runes outside the 16-bit
        // range cannot be a char key, so they become '?'.
        char character = upper.Value == 'ẞ' ? 'ß' : upper.Value > 0xFFFF ? '?' : (char)upper.Value;
        // A rows value of 1 would index -1 and throw, so only the block path may call this.
        return (s_glyphs.TryGetValue(character, out Glyph[]? glyphs) ? glyphs : s_glyphs['?'])[rows - 2];
    }

    /// <summary>
    /// Width is the widest line. Height is rows cells per line plus one blank row between lines;
    /// for example, two lines at 3 rows give 2*3+1 = 7.
    /// </summary>
    internal static Size Measure(string text, int rows)
    {
        // Line endings are normalised first so "\r\n" and "\r" split the same as "\n".
        string[] lines = text.ReplaceLineEndings("\n").Split('\n');
        return new(lines.Max(line => LineWidth(line, rows)), lines.Length * rows + lines.Length - 1);
    }

    /// <summary>
    /// Adds each glyph's width plus a one-column gap, then drops the trailing gap. For example,
    /// "AB" at 2 rows gives 3+1+3+1-1 = 7. An empty line gives 0, not -1.
    /// </summary>
    private static int LineWidth(string text, int rows)
    {
        int width = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            width += Get(rune, rows).Width + 1;
        }

        return Math.Max(0, width - 1);
    }

    /// <summary>
    /// Lines are stacked rows+1 cells apart, placed vertically as a block and aligned horizontally
    /// one by one. Each glyph is painted from its pixel pairs, and the mnemonic character takes
    /// mnemonicColor.
    /// </summary>
    internal static void Draw(Canvas canvas, MnemonicText text, int rows, ContentAlignment alignment, CellStyle style, TerminalColor mnemonicColor)
    {
        string[] lines = text.Text.ReplaceLineEndings("\n").Split('\n');
        int height = lines.Length * rows + lines.Length - 1;
        // Top and bottom alignment place the whole block of lines. When the block is taller than
        // the canvas, top stays at 0.
        int top = alignment switch
        {
            ContentAlignment.MiddleLeft or ContentAlignment.MiddleCenter or ContentAlignment.MiddleRight => Math.Max(0, (canvas.Size.Height - height) / 2),
            ContentAlignment.BottomLeft or ContentAlignment.BottomCenter or ContentAlignment.BottomRight => Math.Max(0, canvas.Size.Height - height),
            _ => 0
        };

        // The mnemonic index is moved into the normalised text, where each line break is one
        // character. It can then be compared with index, which counts UTF-16 units per line plus
        // one per break. -1 means no highlight.
        int mnemonicStart = text.MnemonicIndex < 0 ? -1 : text.Text[..text.MnemonicIndex].ReplaceLineEndings("\n").Length;
        int index = 0;
        for (int line = 0; line < lines.Length; line++)
        {
            string value = lines[line];
            int width = LineWidth(value, rows);
            // Horizontal alignment is worked out per line from that line's own width, so lines of
            // different length are centred or right-aligned on their own.
            int left = alignment switch
            {
                ContentAlignment.TopCenter or ContentAlignment.MiddleCenter or ContentAlignment.BottomCenter => Math.Max(0, (canvas.Size.Width - width) / 2),
                ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => Math.Max(0, canvas.Size.Width - width),
                _ => 0
            };

            foreach (Rune rune in value.EnumerateRunes())
            {
                Glyph glyph = Get(rune, rows);
                CellStyle glyphStyle = index == mnemonicStart ? style with { Foreground = mnemonicColor } : style;
                for (int glyphRow = 0; glyphRow < rows; glyphRow++)
                {
                    for (int column = 0; column < glyph.Width; column++)
                    {
                        // Cell row glyphRow shows pixel rows 2*glyphRow and 2*glyphRow+1, so a
                        // glyph must have exactly 2*rows pixel rows.
                        bool upper = glyph.Pixels[glyphRow * 2][column] == '1';
                        bool lower = glyph.Pixels[glyphRow * 2 + 1][column] == '1';
                        // Cells with neither pixel set are not written, so whatever fill the
                        // caller painted shows through.
                        if (upper || lower)
                        {
                            canvas.Set(left + column, top + line * (rows + 1) + glyphRow, upper && lower ? '█' : upper ? '▀' : '▄', glyphStyle);
                        }
                    }
                }

                // Moves past the glyph and its one-column gap, matching LineWidth.
                left += glyph.Width + 1;
                // Counts UTF-16 units, not runes, so a surrogate pair advances the index by 2, as
                // it does in the mnemonic index.
                index += rune.Utf16SequenceLength;
            }

            // Accounts for the '\n' removed by Split, keeping index aligned with the normalised
            // text.
            index++;
        }
    }

    /// <summary>
    /// Builds the glyph table once. Each glyph string lists pixel rows separated by '/': 4 rows for
    /// the small size, 6 for medium and 8 for large, used at 2, 3 and 4 cell rows.
    /// </summary>
    private static Dictionary<char, Glyph[]> CreateGlyphs()
    {
        Dictionary<char, Glyph[]> glyphs = new();
        Add(' ', "00/00/00/00", "000/000/000/000/000/000", "000/000/000/000/000/000/000/000");
        Add('A', "010/101/111/101", "0110/1001/1001/1111/1001/1001", "00000/01110/10001/10001/11111/10001/10001/10001");
        Add('B', "110/101/110/111", "1110/1001/1110/1001/1001/1110", "00000/11110/10001/10001/11110/10001/10001/11110");
        Add('C', "111/100/100/111", "0111/1000/1000/1000/1000/0111", "00000/01111/10000/10000/10000/10000/10000/01111");
        Add('D', "110/101/101/110", "1110/1001/1001/1001/1001/1110", "00000/11110/10001/10001/10001/10001/10001/11110");
        Add('E', "111/110/100/111", "1111/1000/1110/1000/1000/1111", "00000/11111/10000/10000/11110/10000/10000/11111");
        Add('F', "111/100/110/100", "1111/1000/1110/1000/1000/1000", "00000/11111/10000/10000/11110/10000/10000/10000");
        Add('G', "111/100/101/111", "0111/1000/1000/1011/1001/0111", "00000/01111/10000/10000/10111/10001/10001/01111");
        Add('H', "101/111/101/101", "1001/1001/1111/1001/1001/1001", "00000/10001/10001/10001/11111/10001/10001/10001");
        Add('I', "111/010/010/111", "111/010/010/010/010/111", "000/111/010/010/010/010/010/111");
        Add('J', "011/001/101/111", "0011/0001/0001/0001/1001/0110", "00000/00111/00010/00010/00010/10010/10010/01100");
        Add('K', "101/110/110/101", "1001/1010/1100/1010/1001/1001", "00000/10001/10010/10100/11000/10100/10010/10001");
        Add('L', "100/100/100/111", "1000/1000/1000/1000/1000/1111", "00000/10000/10000/10000/10000/10000/10000/11111");
        Add('M', "10001/11011/10101/10001", "10001/11011/10101/10101/10001/10001", "00000/10001/11011/10101/10101/10001/10001/10001");
        Add('N', "1001/1101/1011/1001", "1001/1101/1101/1011/1011/1001", "00000/10001/11001/11001/10101/10011/10011/10001");
        Add('O', "111/101/101/111", "0110/1001/1001/1001/1001/0110", "00000/01110/10001/10001/10001/10001/10001/01110");
        Add('P', "110/101/110/100", "1110/1001/1001/1110/1000/1000", "00000/11110/10001/10001/11110/10000/10000/10000");
        Add('Q', "0110/1001/1011/0111", "0110/1001/1001/1001/1011/0111", "00000/01110/10001/10001/10001/10101/10010/01101");
        Add('R', "110/101/110/101", "1110/1001/1001/1110/1010/1001", "00000/11110/10001/10001/11110/10100/10010/10001");
        Add('S', "011/110/001/110", "0111/1000/0110/0001/0001/1110", "00000/01111/10000/10000/01110/00001/00001/11110");
        Add('T', "111/010/010/010", "1111/0110/0110/0110/0110/0110", "00000/11111/00100/00100/00100/00100/00100/00100");
        Add('U', "101/101/101/111", "1001/1001/1001/1001/1001/0110", "00000/10001/10001/10001/10001/10001/10001/01110");
        Add('V', "101/101/101/010", "1001/1001/1001/1001/0110/0110", "00000/10001/10001/10001/10001/10001/01010/00100");
        Add('W', "10001/10101/11011/10001", "10001/10001/10101/10101/11011/10001", "00000/10001/10001/10001/10101/10101/11011/10001");
        Add('X', "101/010/010/101", "1001/1001/0110/0110/1001/1001", "00000/10001/10001/01010/00100/01010/10001/10001");
        Add('Y', "101/101/010/010", "1001/1001/0110/0110/0110/0110", "00000/10001/10001/01010/00100/00100/00100/00100");
        Add('Z', "111/001/010/111", "1111/0001/0010/0100/1000/1111", "00000/11111/00001/00010/00100/01000/10000/11111");
        Add('0', "111/101/101/111", "0110/1001/1011/1101/1001/0110", "00000/01110/10001/10011/10101/11001/10001/01110");
        Add('1', "010/110/010/111", "010/110/010/010/010/111", "00000/00100/01100/00100/00100/00100/00100/01110");
        Add('2', "110/001/010/111", "0110/1001/0001/0110/1000/1111", "00000/01110/10001/00001/00010/00100/01000/11111");
        Add('3', "110/011/001/110", "1110/0001/0110/0001/0001/1110", "00000/11110/00001/00001/01110/00001/00001/11110");
        Add('4', "101/101/111/001", "1001/1001/1001/1111/0001/0001", "00000/00010/00110/01010/10010/11111/00010/00010");
        Add('5', "111/110/001/110", "1111/1000/1110/0001/0001/1110", "00000/11111/10000/10000/11110/00001/00001/11110");
        Add('6', "011/100/111/111", "0111/1000/1110/1001/1001/0110", "00000/01110/10000/10000/11110/10001/10001/01110");
        Add('7', "111/001/010/010", "1111/0001/0010/0100/0100/0100", "00000/11111/00001/00010/00100/01000/01000/01000");
        Add('8', "111/101/111/111", "0110/1001/0110/1001/1001/0110", "00000/01110/10001/10001/01110/10001/10001/01110");
        Add('9', "111/111/001/110", "0110/1001/1001/0111/0001/1110", "00000/01110/10001/10001/01111/00001/00001/01110");
        Add('Ä', "101/010/111/101", "1001/0000/0110/1111/1001/1001", "01010/00000/01110/10001/11111/10001/10001/10001");
        Add('Ö', "101/000/101/111", "1001/0000/0110/1001/1001/0110", "01010/00000/01110/10001/10001/10001/10001/01110");
        Add('Ü', "101/000/101/010", "1001/0000/1001/1001/1001/0110", "01010/00000/10001/10001/10001/10001/10001/01110");
        Add('ß', "110/101/110/100", "0110/1001/1010/1001/1011/1000", "01100/10010/10010/10100/10010/10010/10110/10000");
        Add('?', "110/001/010/010", "0110/1001/0010/0100/0000/0100", "00000/01110/10001/00010/00100/00100/00000/00100");
        Add('!', "1/1/0/1", "1/1/1/1/0/1", "0/1/1/1/1/1/0/1");
        Add('.', "0/0/0/1", "0/0/0/0/0/1", "0/0/0/0/0/0/0/1");
        Add(',', "0/0/1/1", "0/0/0/0/1/1", "0/0/0/0/0/0/1/1");
        Add(':', "1/0/1/0", "0/1/0/0/1/0", "0/0/1/0/0/1/0/0");
        Add(';', "1/0/1/1", "0/1/0/0/1/1", "0/0/1/0/0/0/1/1");
        Add('-', "000/111/000/000", "000/000/111/000/000/000", "000/000/000/111/000/000/000/000");
        Add('_', "000/000/000/111", "0000/0000/0000/0000/0000/1111", "00000/00000/00000/00000/00000/00000/00000/11111");
        Add('+', "010/111/010/000", "000/010/111/010/000/000", "00000/00000/00100/11111/00100/00000/00000/00000");
        Add('=', "000/111/000/111", "0000/1111/0000/1111/0000/0000", "00000/00000/11111/00000/11111/00000/00000/00000");
        Add('/', "001/001/010/100", "0001/0001/0010/0100/1000/1000", "00001/00001/00010/00100/00100/01000/10000/10000");
        Add('\\', "100/100/010/001", "1000/1000/0100/0010/0001/0001", "10000/10000/01000/00100/00100/00010/00001/00001");
        Add('(', "01/10/10/01", "01/10/10/10/10/01", "01/10/10/10/10/10/10/01");
        Add(')', "10/01/01/10", "10/01/01/01/01/10", "10/01/01/01/01/01/01/10");
        Add('[', "11/10/10/11", "11/10/10/10/10/11", "11/10/10/10/10/10/10/11");
        Add(']', "11/01/01/11", "11/01/01/01/01/11", "11/01/01/01/01/01/01/11");
        Add('<', "01/10/10/01", "001/010/100/010/001/000", "0001/0010/0100/1000/0100/0010/0001/0000");
        Add('>', "10/01/01/10", "100/010/001/010/100/000", "1000/0100/0010/0001/0010/0100/1000/0000");
        Add('"', "101/101/000/000", "101/101/000/000/000/000", "101/101/000/000/000/000/000/000");
        Add('\'', "1/1/0/0", "1/1/0/0/0/0", "1/1/0/0/0/0/0/0");
        Add('&', "010/100/111/111", "0110/1000/0101/1010/1001/0111", "00000/01100/10010/10100/01000/10101/10010/01101");
        Add('%', "101/001/100/101", "1101/1101/0010/0100/1011/1011", "00000/11001/11010/00100/00100/01000/10110/00110");
        Add('*', "101/010/101/000", "000/101/010/111/000/000", "00000/00000/10101/01110/10101/00000/00000/00000");
        Add('#', "101/111/101/111", "01010/11111/01010/01010/11111/01010", "00000/01010/11111/01010/01010/11111/01010/00000");
        Add('°', "11/11/00/00", "111/101/111/000/000/000", "0110/1001/1001/0110/0000/0000/0000/0000");
        Add('€', "011/110/110/011", "0111/1000/1110/1000/1110/0111", "00000/00111/01000/11110/01000/11110/01000/00111");
        Add('$', "010/111/010/111", "00100/01111/10100/01110/00101/11110", "00100/01111/10100/10100/01110/00101/11110/00100");
        Add('@', "01110/10011/10101/01111", "01110/10001/10111/10101/10000/01111", "000000/011110/100001/101101/101101/101110/100000/011111");
        Add('{', "011/010/110/011", "011/010/110/010/010/011", "011/010/010/110/010/010/010/011");
        Add('}', "110/010/011/110", "110/010/011/010/010/110", "110/010/010/011/010/010/010/110");
        Add('|', "1/1/1/1", "1/1/1/1/1/1", "1/1/1/1/1/1/1/1");
        Add('^', "010/101/000/000", "00100/01010/10001/00000/00000/00000", "00100/01010/10001/00000/00000/00000/00000/00000");
        Add('~', "0101/1010/0000/0000", "01000/10101/00010/00000/00000/00000", "00000/01000/10101/00010/00000/00000/00000/00000");
        Add('`', "10/01/00/00", "10/01/00/00/00/00", "10/01/00/00/00/00/00/00");
        return glyphs;

        // Dictionary.Add throws on a repeated character, so each key can be registered only once.
        void Add(char character, string small, string medium, string large) => glyphs.Add(character,
        [
            new(small.Split('/')),
            new(medium.Split('/')),
            new(large.Split('/'))
        ]);
    }
}
