namespace RENDAREN.Cli;

/// <summary>
/// The CPSEMC unlock code reaches this process through exactly three channels:
/// standard input — <see cref="ConsoleInteraction.CollectCode"/> — a prompt answer, and
/// the <c>RENDAREN_UNLOCK_CODE</c> environment variable. One normaliser serves the three, so
/// the newline a pipe carries and the trailing space a clipboard adds cannot pick a
/// different code depending on where it came from.
/// </summary>
public static class CliCode
{
    /// <summary>The six digits of a code, exactly as CPSEMC issues them.</summary>
    public const int Digits = 6;

    /// <summary>The variable CPSEMC reads the code from when no explicit source is given.</summary>
    public const string EnvironmentVariable = "RENDAREN_UNLOCK_CODE";

    /// <summary>
    /// Returns the code contained in <paramref name="text"/>, or <c>null</c>.
    /// NULs are dropped, and a byte-order mark, spaces, tabs, line breaks and no-break
    /// spaces are trimmed from both ends. Spaces, tabs, hyphens and no-break spaces
    /// inside the code are ignored; failing that, a code standing after the last space,
    /// tab or no-break space is accepted.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (text is null)
        {
            return null;
        }

        var cleaned = text
            .Replace("\0", "")
            .Trim('\uFEFF', ' ', '\t', '\r', '\n', '\u00A0');

        var compact = new string([.. cleaned.Where(c =>
                c is not (' ' or '-' or '\t' or '\u00A0'))]);
        if (IsCode(compact))
        {
            return compact;
        }

        // Then an embedded one, and ONLY on a clear boundary: the candidate is the
        // text after the LAST space, tab or no-break space, so `ABC123456` (no
        // boundary at all) still denies.
        var separator = cleaned.LastIndexOfAny([' ', '\t', '\u00A0']);
        return separator >= 0 && IsCode(cleaned[(separator + 1)..])
            ? cleaned[(separator + 1)..]
            : null;
    }

    private static bool IsCode(string text) =>
        text is { Length: Digits } && text.All(char.IsAsciiDigit);
}
