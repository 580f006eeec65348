/*
 * Draws a centred, bordered modal box onto a BiosTextScreen text grid, with a title, wrapped body
 * text, an optional input field, a selectable option list and an optional footer. The box width
 * comes from its content, clamped to 24–72 columns. Body lines are wrapped to that width by
 * RetroText, which also trims and ellipsis-clips single lines. Move and ScrollBy change Selected
 * and Scroll between renders, and Render recomputes the whole layout from the current state on
 * every call.
 */
namespace RENDAREN.Firmware;

/// <summary>
/// Centered modal box for the terminal shell, drawn over a <see cref="BiosTextScreen"/>.
/// Width grows to title/footer/content up to 72 columns, then body text wraps.
/// </summary>
internal sealed class RetroPopup
{
    /// <summary>
    /// Body rows visible at once; any further wrapped lines are reached through Scroll.
    /// </summary>
    private const int MaxBodyRows = 18;

    public required string Title { get; init; }
    public IReadOnlyList<string> Lines { get; init; } = [];
    public IReadOnlyList<string> Options { get; set; } = [];
    public string? Footer { get; init; }
    public Action<int> Confirm { get; init; }
    public string? Input { get; set; }
    public int InputMaxLength { get; init; } = 20;

    public bool FreeTextInput { get; init; }
    public Action<string>? ConfirmInput { get; init; }

    public int Selected { get; set; }
    public int Scroll { get; private set; }

    /// <summary>
    /// With options, movement cycles through them; the inner modulo lets deltas larger than the
    /// count work. For example, with 3 options, Selected 0 and delta -1, the result is (0 - 1 + 3)
    /// % 3 = 2. Without options, the same keys scroll the body.
    /// </summary>
    public void Move(int delta)
    {
        if (Options.Count > 0)
        {
            Selected = (Selected + delta % Options.Count + Options.Count) % Options.Count;
            return;
        }

        ScrollBy(delta);
    }

    public void ScrollBy(int delta)
    {
        // Scroll stays between 0 and the first offset that still shows a full page of 18 wrapped
        // rows.
        Scroll = Math.Clamp(Scroll + delta, 0, Math.Max(0, WrappedLines(InnerWidth).Count - MaxBodyRows));
    }

    /// <summary>
    /// Title and option widths get 4 extra columns for padding. Unwrapped body lines count at full
    /// length, so a long paragraph widens the box to 72 before it wraps.
    /// </summary>
    private int InnerWidth => Math.Clamp(
        Math.Max(new[] { Title.Length + 4, Footer?.Length ?? 0 }.Concat(Lines.Select(x => x.Length))
                             .Concat(Options.Select(x => x.Length + 4)).Max(), 24), 24, 72);

    private List<string> WrappedLines(int width) =>
        Lines.SelectMany(x => RetroText.Wrap(x, width).DefaultIfEmpty("")).ToList();

    public void Render(BiosTextScreen screen, Color border, Color background, Color text, Color highlight)
    {
        int inner = InnerWidth;
        var body = WrappedLines(inner);
        int bodyRows = Math.Min(MaxBodyRows, body.Count), rows = Math.Min(Options.Count, 12);
        // Height counts two border rows, the visible body, a spacer and a field row for input, a
        // separator row when both body and options exist, up to 12 option rows, and a divider and
        // text row for the footer.
        int w = inner + 4, h = 2 + bodyRows + (Input == null ? 0 : 2) + (bodyRows > 0 && rows > 0 ? 1 : 0) + rows + (Footer == null ? 0 : 2);
        // The box is never placed above row 2, even on short screens.
        int left = (screen.Width - w) / 2, top = Math.Max(2, (screen.Height - h) / 2), y = top + 1;
        screen.Fill(left, top, w, h, ' ', text, background);
        screen.Box(left, top, w, h, border, background);
        string heading = " " + RetroText.Ellipsis(Title, inner - 2) + " ";
        screen.Write(left + (w - heading.Length) / 2, top, heading, border, background, false);
        foreach (string line in body.Skip(Scroll).Take(bodyRows))
            screen.Write(left + 2, y++, line, text, background, false);
        // Wrapped text can exceed the visible body rows; mark that there is more
        // text above or below rather than silently clipping the tail.
        if (Scroll > 0)
            screen.Put(left + w - 1, top + 1, '▲', border, background, false);
        if (Scroll + bodyRows < body.Count)
            screen.Put(left + w - 1, top + bodyRows, '▼', border, background, false);
        if (Input != null)
        {
            y++;
            screen.Fill(left + 2, y, inner, 1, ' ', background, highlight);
            screen.Write(left + 2, y++, RetroText.LeadingEllipsis(Input + "_", inner), background, highlight, false);
        }
        if (bodyRows > 0 && rows > 0) y++;
        // The visible option window is centred on Selected and clamped to the list ends. For
        // example, with 20 options, 12 rows and Selected 15, first is clamp(9, 0, 8) = 8, so rows
        // 8 to 19 are shown.
        int first = Math.Clamp(Selected - rows / 2, 0, Math.Max(0, Options.Count - rows));
        for (int i = first; i < first + rows; i++, y++)
        {
            bool sel = i == Selected;
            if (sel)
                screen.Fill(left + 1, y, w - 2, 1, ' ', background, highlight);
            screen.Write(left + 2, y, RetroText.Ellipsis(Options[i], inner), sel ? background : text, sel ? highlight : background, false);
        }
        // Divider + pinned footer, after the option block so it stays visible
        // even when the list scrolls. Absent footers leave the box unchanged.
        if (Footer != null)
        {
            for (int x = left + 1; x < left + w - 1; x++)
                screen.Put(x, y, '─', border, background, false);
            screen.Put(left, y, '├', border, background, false);
            screen.Put(left + w - 1, y, '┤', border, background, false);
            screen.Write(left + 2, y + 1, RetroText.Ellipsis(Footer, inner), border, background, false);
        }
    }
}

internal static class RetroText
{
    /// <summary>
    /// Null or whitespace becomes empty, and line breaks become spaces, so clipped text always fits
    /// one row.
    /// </summary>
    public static string Clean(string text) => string.IsNullOrWhiteSpace(text)
        ? string.Empty : text.Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>
    /// Clipped results keep max - 1 characters plus the ellipsis, so they stay max wide.
    /// </summary>
    public static string Ellipsis(string text, int max)
    {
        text = Clean(text);
        return text.Length <= max ? text : text[..Math.Max(1, max - 1)] + "…";
    }

    /// <summary>Keeps the text's END and marks clipped starts with an ellipsis,
    /// so the trailing cursor of a typed buffer stays visible.</summary>
    public static string LeadingEllipsis(string text, int max)
    {
        text = Clean(text);
        // For example, "abcdef_" with max 5 becomes "…def_".
        return text.Length <= max ? text : "…" + text[^Math.Max(1, max - 1)..];
    }

    public static IEnumerable<string> Wrap(string text, int width)
    {
        foreach (string paragraph in text.Replace("\r", "").Split('\n'))
        {
            string remaining = paragraph.Trim();
            // Breaks at the last space at or before the width. If that space lies before half the
            // width, or there is none, the word is hard-cut at the width so lines are not left
            // mostly empty. Blank paragraphs yield nothing.
            while (remaining.Length > width)
            {
                int cut = remaining.LastIndexOf(' ', width);
                if (cut < width / 2) cut = width;
                yield return remaining[..cut].Trim();
                remaining = remaining[cut..].TrimStart();
            }
            if (remaining.Length > 0) yield return remaining;
        }
    }
}
