/*
 * Reads and writes firmware settings through the WMI classes Lenovo_BiosSetting,
 * Lenovo_SetBiosSetting and Lenovo_SaveBiosSettings. Read scans every CurrentSetting string,
 * splits it into key and value, and converts the value by question type: strings are returned
 * verbatim, BootOrder goes through the ordered-list codec, and everything else goes through the
 * value codec. Each write method first calls Read and returns failure unless the current value
 * equals the caller's expected value. It then hands the encoded text to WriteValueText, which
 * calls SetBiosSetting and then SaveBiosSettings. WMI, access and invalid-operation exceptions
 * become failed results instead of propagating.
 */
using System.Linq;
using System.Management;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

/// <summary>
/// Lenovo BIOS settings through WMI. Every <c>SetBiosSetting</c> is followed by
/// <c>SaveBiosSettings</c>, but neither is a restart or a proof of actual BIOS state.
/// </summary>
public sealed class LenovoHiiNameValueBackend : WmiHiiNameValueBackend, IHiiNameValueOrderedListBackend
{
    public override string Name => "Lenovo BIOS WMI";

    protected override string NamespacePath => @"root\wmi";

    public override HiiNameValueBackendReadResult Read(HiiNameValueTarget target)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(CreateScope(), new ObjectQuery("SELECT CurrentSetting FROM Lenovo_BiosSetting"));
            using var instances = searcher.Get();
            foreach (ManagementObject instance in instances)
            {
                // Disposes each enumerated instance when the loop advances, including entries
                // skipped by the checks below.
                using var current = instance;
                string? text = current["CurrentSetting"] as string;
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // Splits at the first comma only, so the value keeps any later commas. For
                // example, "WakeOnLAN,Enable" yields key "WakeOnLAN" and value "Enable". A result
                // of 0 or less means there is no comma or the key is empty, and the entry is
                // skipped.
                int comma = text.IndexOf(',');
                if (comma <= 0)
                    continue;

                string key = text[..comma].Trim();
                string valueText = text[(comma + 1)..].Trim();
                // The key match is ordinal and case-sensitive. Every branch after a match returns,
                // so the first matching entry decides the result and later duplicates are never
                // examined.
                if (!string.Equals(key, target.Key, StringComparison.Ordinal))
                    continue;
                if (string.Equals(target.QuestionType, "String", StringComparison.Ordinal))
                {
                    return new HiiNameValueBackendReadResult(true, null, target.Key + "=" + valueText)
                    {
                        TextValue = valueText ?? string.Empty
                    };
                }

                if (string.Equals(target.QuestionType, "OrderedList", StringComparison.Ordinal))
                {
                    // OrderedList questions with any other key are reported as unavailable, even
                    // if the firmware lists them.
                    if (!string.Equals(target.Key, "BootOrder", StringComparison.Ordinal))
                    {
                        return new HiiNameValueBackendReadResult(
                            false,
                            null,
                            target.Key + ": Lenovo OrderedList access is limited to the documented BootOrder setting.");
                    }
                    // On success the decoded byte order is returned in OrderedValues and the
                    // numeric Value stays null.
                    if (!VendorOrderedListCodec.TryDecode(
                            target, valueText, out IReadOnlyList<byte>? order, out string orderDetail))
                    {
                        return new HiiNameValueBackendReadResult(false, null, target.Key + ": " + orderDetail);
                    }
                    return new HiiNameValueBackendReadResult(true, null, target.Key + "=" + valueText)
                    {
                        OrderedValues = order
                    };
                }
                // Any other question type must decode to exactly one raw IFR value. Otherwise the
                // setting is reported as unavailable, with the vendor text included in the detail.
                if (!VendorValueCodec.TryDecode(target, valueText, out ulong raw))
                {
                    return new HiiNameValueBackendReadResult(
                        false,
                        null,
                        target.Key + ": Lenovo exposes '" + valueText + "', which does not exactly map to the IFR value set.");
                }
                return new HiiNameValueBackendReadResult(true, raw, target.Key + "=" + valueText);
            }
            // Reached only when no CurrentSetting entry has a key equal to target.Key.
            return new HiiNameValueBackendReadResult(false, null, target.Key + ": not exposed by Lenovo_BiosSetting.");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new HiiNameValueBackendReadResult(false, null, Detail(ex));
        }
    }

    public override HiiNameValueBackendWriteResult Write(
        HiiNameValueTarget target,
        ulong expectedValue,
        ulong newValue)
    {
        HiiNameValueBackendReadResult before = Read(target);
        // Works as a compare-before-write. A String or OrderedList read leaves Value null, so this
        // numeric path can only succeed for targets that Read decodes through the value codec.
        if (!before.Available || before.Value != expectedValue)
            return new HiiNameValueBackendWriteResult(false, target.Key + ": stale/unavailable before Lenovo write (" + before.Detail + ").");
        // Encoding happens only after the stale check passes, so an unencodable value is reported
        // only when the current state already matches.
        if (!VendorValueCodec.TryEncode(target, newValue, out string valueText))
            return new HiiNameValueBackendWriteResult(false, $"{target.Key}: raw value {newValue} has no unique Lenovo/IFR representation.");

        return WriteValueText(target, valueText);
    }

    public HiiNameValueBackendWriteResult WriteOrderedList(
        HiiNameValueTarget target,
        IReadOnlyList<byte> expectedValue,
        IReadOnlyList<byte> newValue)
    {
        if (!string.Equals(target.Key, "BootOrder", StringComparison.Ordinal))
        {
            return new HiiNameValueBackendWriteResult(
                false,
                target.Key + ": Lenovo OrderedList writes are limited to the documented BootOrder setting.");
        }

        HiiNameValueBackendReadResult before = Read(target);
        // SequenceEqual compares the bytes in order, so the same entries in a different order
        // count as stale.
        if (!before.Available || before.OrderedValues is null ||
            !before.OrderedValues.SequenceEqual(expectedValue))
        {
            return new HiiNameValueBackendWriteResult(
                false,
                target.Key + ": stale/unavailable before Lenovo OrderedList write (" + before.Detail + ").");
        }
        if (!VendorOrderedListCodec.TryEncode(target, newValue, out string valueText, out string detail))
            return new HiiNameValueBackendWriteResult(false, target.Key + ": " + detail);
        return WriteValueText(target, valueText);
    }

    public override HiiNameValueBackendWriteResult WriteText(
        HiiNameValueTarget target,
        string expectedValue,
        string newValue)
    {
        HiiNameValueBackendReadResult before = Read(target);
        // Uses an ordinal comparison of the text returned by Read. The new text is passed through
        // without any encoding.
        if (!before.Available || !string.Equals(before.TextValue, expectedValue, StringComparison.Ordinal))
            return new HiiNameValueBackendWriteResult(false, target.Key + ": stale/unavailable before Lenovo text write (" + before.Detail + ").");
        return WriteValueText(target, newValue);
    }

    private HiiNameValueBackendWriteResult WriteValueText(HiiNameValueTarget target, string valueText)
    {
        try
        {
            ManagementScope scope = CreateScope();
            using (ManagementObject method = FirstInstance(scope, "Lenovo_SetBiosSetting"))
            using (ManagementBaseObject input = method.GetMethodParameters("SetBiosSetting"))
            {
                // Builds the same "key,value" form that Read parses from CurrentSetting.
                input["parameter"] = target.Key + "," + valueText;
                using ManagementBaseObject? output = method.InvokeMethod("SetBiosSetting", input, null);
                object? result = GetResult(output);
                // A failed SetBiosSetting returns before SaveBiosSettings is called, so nothing is
                // saved in that case.
                if (!IsSuccess(result))
                    return new HiiNameValueBackendWriteResult(false, $"SetBiosSetting returned '{result ?? "<null>"}'.");
            }

            using ManagementObject save = FirstInstance(scope, "Lenovo_SaveBiosSettings");
            using ManagementBaseObject saveInput = save.GetMethodParameters("SaveBiosSettings");
            using ManagementBaseObject? saveOutput = save.InvokeMethod("SaveBiosSettings", saveInput, null);
            object? saveResult = GetResult(saveOutput);
            if (!IsSuccess(saveResult))
                return new HiiNameValueBackendWriteResult(false, $"SaveBiosSettings returned '{saveResult ?? "<null>"}'.");

            // The message reports the requested value only. The setting is not read back after
            // saving.
            return new HiiNameValueBackendWriteResult(
                true,
                target.Key + ": requested '" + valueText + "' and saved through Lenovo WMI.");
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new HiiNameValueBackendWriteResult(false, Detail(ex));
        }
    }

    private static ManagementObject FirstInstance(ManagementScope scope, string className)
    {
        using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM " + className));
        using var instances = searcher.Get();
        // An empty class raises InvalidOperationException, which the filter in WriteValueText
        // turns into a failed result.
        return instances.Cast<ManagementObject>().FirstOrDefault()
            ?? throw new InvalidOperationException(className + " has no instances.");
    }

    private static object? GetResult(ManagementBaseObject? output)
    {
        if (output is null)
            return null;
        // Tries the three property names in this order and returns the first one present. It
        // returns null when none exists or when there was no output object.
        foreach (string name in new[] { "return", "Return", "ReturnValue" })
        {
            PropertyData? property = output.Properties[name];
            if (property is not null)
                return property.Value;
        }
        return null;
    }
}
