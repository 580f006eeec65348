/*
 * Converts in both directions between Dell boot-order entries (a PartComponent text plus an
 * assigned sequence) and the raw UINT8 containers of a firmware OrderedList question keyed
 * BootOrder. TryDecode and TryEncode both run TryValidateTarget first, which checks the question
 * and derives the single BootListType from the option texts via BootListTypeOf. Each path then
 * matches entries to IFR options, by text one way and by value the other. Failures are reported
 * through the detail string rather than by throwing.
 */
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

/// <summary>Logical Dell boot-order entry.</summary>
public sealed record DellBootOrderEntry(string PartComponent, uint AssignedSequence);

/// <summary>
/// Dell boot-order contract: the firmware holds an ordered list of UINT8
/// indexes into a BootOrder list selected by BootListType.
/// </summary>
public static class DellBootOrderCodec
{
    public static bool TryDecode(
        HiiNameValueTarget target,
        IEnumerable<DellBootOrderEntry> entries,
        out IReadOnlyList<byte> values,
        out int bootListType,
        out string detail)
    {
        // Outputs are set before any early return, so a failed call still leaves an empty list and
        // a defined list type.
        values = [];
        bootListType = 0;
        detail = string.Empty;
        if (!TryValidateTarget(target, out int maxContainers, out bootListType, out detail))
        {
            return false;
        }

        // Options are grouped by text rather than mapped one-to-one, so a PartComponent shared by
        // several options can be detected and rejected in the loop below.
        var optionByProviderValue = target.Options.GroupBy(x => x.Text, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.Ordinal);
        // Entries with sequence 0, or whose text is not among the options, are dropped without
        // error. The rest are ordered by sequence, so sequences 3, 0 and 1 yield the 1 entry
        // followed by the 3 entry.
        DellBootOrderEntry[] normalized = entries
            .Where(x => x.AssignedSequence > 0 && optionByProviderValue.ContainsKey(x.PartComponent))
            .OrderBy(x => x.AssignedSequence)
            .ToArray();
        if (normalized.Length == 0)
        {
            detail = "Dell exposes no active mapped boot-order entries.";
            return false;
        }

        if (normalized.Length > maxContainers)
        {
            detail = $"Dell exposes {normalized.Length} active mapped boot entries, but firmware declares {maxContainers} container(s).";
            return false;
        }

        // Duplicate sequences are rejected rather than compacted.
        if (normalized.Select(x => x.AssignedSequence).Distinct().Count() != normalized.Length)
        {
            detail = "Dell boot order contains duplicate AssignedSequence values.";
            return false;
        }

        // Unused containers stay 0, which TryEncode treats as the list terminator. With four
        // containers and two mapped entries, the bytes are A, B, 0, 0.
        byte[] result = new byte[maxContainers];
        HashSet<byte> used = [];
        for (int i = 0; i < normalized.Length; i++)
        {
            HiiNameValueOption[] matches = optionByProviderValue[normalized[i].PartComponent];
            // Value 0 is refused because it would read back as the terminator, and anything above
            // 255 cannot fit a UINT8 container.
            if (matches.Length != 1 || matches[0].Value is 0 or > byte.MaxValue)
            {
                detail = $"Dell PartComponent '{normalized[i].PartComponent}' does not uniquely map to a non-zero UINT8 IFR option.";
                return false;
            }

            byte raw = (byte)matches[0].Value;
            // Repeated raw values are only rejected when the firmware sets UniqueSet; a null flag
            // counts as no flags.
            if ((target.OrderedListFlags.GetValueOrDefault() & EfiHiiOrderedListFlags.UniqueSet) != 0 && !used.Add(raw))
            {
                detail = $"Dell PartComponent '{normalized[i].PartComponent}' violates the firmware unique-set requirement.";
                return false;
            }

            result[i] = raw;
        }

        values = result;
        return true;
    }

    public static bool TryEncode(
        HiiNameValueTarget target,
        IReadOnlyList<byte> values,
        out IReadOnlyList<string> source,
        out int bootListType,
        out string detail)
    {
        source = [];
        bootListType = 0;
        detail = string.Empty;
        if (!TryValidateTarget(target, out int maxContainers, out bootListType, out detail))
        {
            return false;
        }

        // The caller must pass the full container array, trailing zeros included, not just the
        // active entries.
        if (values.Count != maxContainers)
        {
            detail = $"ordered list has {values.Count} container(s), but firmware declares {maxContainers}.";
            return false;
        }

        List<string> parts = [];
        HashSet<byte> used = [];
        bool terminated = false;
        foreach (byte raw in values)
        {
            // Zero ends the list, and further zeros are skipped. A non-zero byte after a zero is
            // rejected, so 5, 2, 0, 0 passes while 5, 0, 2, 0 fails.
            if (raw == 0)
            {
                terminated = true;
                continue;
            }

            if (terminated)
            {
                detail = "ordered list contains a non-zero entry after the zero terminator.";
                return false;
            }

            // Options with blank text are ignored, and the byte must match exactly one of the
            // remaining options.
            HiiNameValueOption[] matches = target.Options.Where(x => x.Value == raw && !string.IsNullOrWhiteSpace(x.Text)).ToArray();
            if (matches.Length != 1)
            {
                detail = $"raw ordered-list value {raw} does not uniquely map to a Dell PartComponent.";
                return false;
            }

            if ((target.OrderedListFlags.GetValueOrDefault() & EfiHiiOrderedListFlags.UniqueSet) != 0 && !used.Add(raw))
            {
                detail = $"raw ordered-list value {raw} violates the firmware unique-set requirement.";
                return false;
            }

            parts.Add(matches[0].Text);
        }

        // An all-zero array passes the loop but is refused here.
        if (parts.Count == 0)
        {
            detail = "refusing to write an empty Dell boot order.";
            return false;
        }

        source = parts;
        return true;
    }

    private static bool TryValidateTarget(HiiNameValueTarget target, out int maxContainers, out int bootListType, out string detail)
    {
        // A missing container count becomes 0 and fails the layout check below.
        maxContainers = target.MaxContainers ?? 0;
        bootListType = 0;
        detail = string.Empty;
        if (!string.Equals(target.QuestionType, "OrderedList", StringComparison.Ordinal) ||
            !string.Equals(target.Key, "BootOrder", StringComparison.Ordinal))
        {
            detail = "Dell ordered-list access is limited to the explicitly mapped BootOrder setting.";
            return false;
        }

        if (maxContainers <= 0 || target.Options.Count == 0)
        {
            detail = "firmware did not provide a valid OrderedList layout.";
            return false;
        }

        // Every option text must carry the same list marker. Texts without a marker give 0, so a
        // single unmarked option among marked ones fails the check.
        int[] presentTypes = target.Options.Select(x => BootListTypeOf(x.Text)).Distinct().ToArray();
        if (presentTypes.Length != 1 || presentTypes[0] is 0 or > 2)
        {
            detail = "mapped Dell PartComponent values must all identify exactly one BootListType-1 or BootListType-2 list.";
            return false;
        }

        bootListType = presentTypes[0];
        return true;
    }

    private static int BootListTypeOf(string text)
    {
        // Type 1 is tested first, so a text holding both markers counts as list 1.
        if (text.Contains("BootListType-1", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        return text.Contains("BootListType-2", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
    }
}
