using System.Globalization;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

internal static class VendorValueCodec
{
    public static bool TryDecode(HiiNameValueTarget target, string text, out ulong value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var candidate = text.Trim();
        var optionMatches = target.Options
            .Where(x => string.Equals(x.Text.Trim(), candidate, StringComparison.Ordinal))
            .ToArray();
        if (optionMatches.Length == 1)
        {
            value = optionMatches[0].Value;
            return true;
        }
        // If firmware declared only named options, raw numbers are not accepted.
        if (target.Options.Count > 0 &&
            target.Options.All(x => !ulong.TryParse(x.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _)))
            return false;

        if (candidate.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
            ulong.TryParse(candidate.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
        {
            return Fits(target.ValueWidth, value);
        }
        return ulong.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
               Fits(target.ValueWidth, value);
    }

    public static bool TryEncode(HiiNameValueTarget target, ulong value, out string text)
    {
        text = string.Empty;
        var optionMatches = target.Options.Where(x => x.Value == value).ToArray();
        if (optionMatches.Length == 1)
        {
            text = optionMatches[0].Text.Trim();
            return text.Length > 0;
        }
        if (optionMatches.Length > 1)
            return false;
        if (!Fits(target.ValueWidth, value))
            return false;
        text = value.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    private static bool Fits(int? width, ulong value) =>
        width is null or 8 || (width is 1 or 2 or 4 && value < (1UL << (width.Value * 8)));
}
