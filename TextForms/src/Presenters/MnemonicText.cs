/*
 * Turns raw label text into display text plus the position of its mnemonic character, then draws
 * it clipped to a width with that character recoloured. Draw relies on the index Parse records,
 * which counts positions in the collapsed text.
 */
namespace TextForms.Presenters;
using System.Text;
using TextForms.Terminal;

/// <summary>Label text carrying at most one mnemonic.</summary>
readonly record struct MnemonicText(string Text, int MnemonicIndex)
{
    /// Collapses <c>&amp;&amp;</c> to <c>&amp;</c>; the first <c>&amp;c</c> marks <c>c</c>.
    public static MnemonicText Parse(string raw, bool useMnemonic)
    {
        if (string.IsNullOrEmpty(raw))
            return new MnemonicText(string.Empty, -1);

        // Without an ampersand the raw text is kept as is and no copy is built.
        if (!useMnemonic || !raw.Contains('&'))
            return new MnemonicText(raw, -1);

        StringBuilder builder = new StringBuilder(raw.Length);
        int mnemonic = -1;

        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            // A trailing lone '&' is dropped, so "Save &&As &x&" gives "Save &As x" with mnemonic
            // 9.
            if (ch == '&' && i + 1 < raw.Length)
            {
                i++;
                if (raw[i] != '&' && mnemonic < 0)
                    mnemonic = builder.Length;
                builder.Append(raw[i]);
            }
            else if (ch != '&')
                builder.Append(ch);
        }

        return new MnemonicText(builder.ToString(), mnemonic);
    }

    public void Draw(Canvas canvas, int x, int y, int maxWidth, CellStyle style, TerminalColor mnemonicColor)
    {
        int length = Math.Min(Text.Length, Math.Max(0, maxWidth));
        canvas.DrawText(x, y, Text.AsSpan(0, length), style);

        // A mnemonic cut off by maxWidth is not highlighted.
        if (MnemonicIndex >= 0 && MnemonicIndex < length)
        {
            CellStyle mnemonic = style;
            mnemonic.Foreground = mnemonicColor;
            canvas.Set(x + MnemonicIndex, y, Text[MnemonicIndex], mnemonic);
        }
    }
}
