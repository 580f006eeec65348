// .NET 5+ members that Polyfill lacks and that the code of the first commit calls (net48 build).
// Add a member only when a line of the project's own code calls it.
using System.Diagnostics;

internal static class RendarenNetCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path) =>
            path.StartsWith("/", StringComparison.Ordinal)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'));
    }

    extension(Environment)
    {
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    public static bool Wait(this Task task, TimeSpan timeout, CancellationToken cancellationToken) =>
        task.Wait((int)timeout.TotalMilliseconds, cancellationToken);

    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparison)
    {
        if (comparison == StringComparison.Ordinal) return text.Replace(oldValue, newValue);
        var builder = new System.Text.StringBuilder();
        var start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
        {
            builder.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }
        return builder.Append(text, start, text.Length - start).ToString();
    }
}
