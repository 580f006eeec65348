using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

/// <summary>
/// Codec for the colon-separated provider text representation of
/// OrderedList NameValue targets.
/// </summary>
public static class VendorOrderedListCodec
{
    public static bool TryDecode(
        HiiNameValueTarget target,
        string providerValue,
        out IReadOnlyList<byte> values,
        out string detail)
    {
        values = [];
        detail = string.Empty;
        if (!TryValidateTarget(target, out var maxContainers, out detail))
            return false;

        var tokens = providerValue.Split(':').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        if (tokens.Length == 0)
        {
            detail = "provider returned an empty ordered list.";
            return false;
        }
        if (tokens.Length > maxContainers)
        {
            detail = $"provider returned {tokens.Length} entries, but firmware declares {maxContainers} container(s).";
            return false;
        }

        var decoded = new byte[maxContainers];
        var seen = new HashSet<byte>();
        for (var i = 0; i < tokens.Length; i++)
        {
            var options = target.Options
                .Where(x => string.Equals(x.Text?.Trim(), tokens[i], StringComparison.Ordinal))
                .ToArray();
            if (options.Length != 1 || options[0].Value is 0 or > byte.MaxValue)
            {
                detail = $"provider entry '{tokens[i]}' does not uniquely map to a non-zero UINT8 IFR option.";
                return false;
            }
            var raw = (byte)options[0].Value;
            if ((target.OrderedListFlags.GetValueOrDefault() & EfiHiiOrderedListFlags.UniqueSet) != 0 && !seen.Add(raw))
            {
                detail = $"provider entry '{tokens[i]}' violates the firmware unique-set requirement.";
                return false;
            }
            decoded[i] = raw;
        }
        values = decoded;
        return true;
    }

    public static bool TryEncode(
        HiiNameValueTarget target,
        IReadOnlyList<byte> values,
        out string providerValue,
        out string detail)
    {
        providerValue = string.Empty;
        detail = string.Empty;
        if (!TryValidateTarget(target, out var maxContainers, out detail))
            return false;
        if (values.Count != maxContainers)
        {
            detail = $"ordered list has {values.Count} container(s), but firmware declares {maxContainers}.";
            return false;
        }

        var encoded = new List<string>();
        var seen = new HashSet<byte>();
        var terminatorSeen = false;
        foreach (var raw in values)
        {
            if (raw == 0)
            {
                terminatorSeen = true;
                continue;
            }
            if (terminatorSeen)
            {
                detail = "ordered list contains a non-zero entry after the zero terminator.";
                return false;
            }

            var options = target.Options
                .Where(x => x.Value == raw && !string.IsNullOrWhiteSpace(x.Text))
                .ToArray();
            if (options.Length != 1)
            {
                detail = $"raw ordered-list value {raw} does not uniquely map to an IFR/provider option.";
                return false;
            }
            if ((target.OrderedListFlags.GetValueOrDefault() & EfiHiiOrderedListFlags.UniqueSet) != 0 && !seen.Add(raw))
            {
                detail = $"raw ordered-list value {raw} violates the firmware unique-set requirement.";
                return false;
            }
            encoded.Add(options[0].Text.Trim());
        }
        if (encoded.Count == 0)
        {
            detail = "refusing to write an empty boot order.";
            return false;
        }
        providerValue = string.Join(':', encoded);
        return true;
    }

    private static bool TryValidateTarget(
        HiiNameValueTarget target,
        out int maxContainers,
        out string detail)
    {
        maxContainers = target.MaxContainers ?? 0;
        detail = string.Empty;
        if (!string.Equals(target.QuestionType, "OrderedList", StringComparison.Ordinal))
        {
            detail = "target is not an OrderedList question.";
            return false;
        }
        if (maxContainers <= 0)
        {
            detail = "firmware did not provide a valid OrderedList MaxContainers value.";
            return false;
        }
        if (target.Options.Count == 0)
        {
            detail = "firmware did not provide OrderedList options.";
            return false;
        }
        return true;
    }
}
