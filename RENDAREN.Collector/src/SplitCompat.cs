/*
 * Adds TrimEntries to StringSplitOptions and a char Split that honours it: only RemoveEmptyEntries
 * reaches the framework's Split, then entries are trimmed and, with RemoveEmptyEntries, emptied
 * ones dropped.
 */
namespace RENDAREN.Collector;

/// <summary>.NET 5's StringSplitOptions.TrimEntries, which net48's Split refuses; found here before Polyfill's Split.</summary>
internal static class SplitCompat
{
    extension(StringSplitOptions)
    {
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    public static string[] Split(this string text, char separator, StringSplitOptions options = StringSplitOptions.None)
    {
        var parts = text.Split([separator], options & StringSplitOptions.RemoveEmptyEntries & ~StringSplitOptions.TrimEntries);
        if ((options & StringSplitOptions.TrimEntries) == 0) return parts;
        var trimmed = parts.Select(p => p.Trim());
        // " a , ,b" with both flags: the blank entry survives the split, trims to empty and is
        // dropped, giving a and b.
        return [.. (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? trimmed.Where(p => p.Length > 0) : trimmed];
    }
}
