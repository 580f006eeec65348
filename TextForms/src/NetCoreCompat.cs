// .NET Core types that net48 lacks and that BlockFont and TextFileDialog use (not in Polyfill 11.4.5).
using System.Text.RegularExpressions;

namespace System.Text
{
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;
        public int Utf16SequenceLength => Value > 0xFFFF ? 2 : 1;
        public static Rune ToUpperInvariant(Rune rune) =>
            rune.Value > 0xFFFF ? rune : new(char.ToUpperInvariant((char)rune.Value));
    }

    internal static class RuneExtensions
    {
        public static IEnumerable<Rune> EnumerateRunes(this string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                bool pair = char.IsSurrogatePair(text, i);
                yield return new(pair ? char.ConvertToUtf32(text, i) : text[i]);
                if (pair) i++;
            }
        }
    }
}

namespace System.IO.Enumeration
{
    internal static class FileSystemName
    {
        /// <summary>Matches '*' and '?' wildcards; "*.*" matches every name, as on Windows.</summary>
        public static bool MatchesWin32Expression(string expression, string name, bool ignoreCase = true) =>
            expression == "*.*" || Regex.IsMatch(name, "^" + Regex.Escape(expression).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
    }
}

namespace TextForms
{
    /// <summary>The float rounding that CellMetrics and BlockFont use (System.MathF is not public on net48).</summary>
    internal static class MathF
    {
        public static float Round(float value, MidpointRounding mode) => (float)Math.Round(value, mode);
        public static float Floor(float value) => (float)Math.Floor(value);
    }
}
