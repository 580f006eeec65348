using System.Globalization;

namespace RENDAREN.WinGet;

/// <summary>A calendar date (net48 has no System.DateOnly); the members this part uses.</summary>
public readonly record struct DateOnly(DateTime Date)
{
    public static bool TryParseExact(string? s, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
    {
        bool parsed = DateTime.TryParseExact(s, format, provider, style, out var date);
        result = new DateOnly(date.Date);
        return parsed;
    }

    public override string ToString() => Date.ToString("d", CultureInfo.CurrentCulture);
}
