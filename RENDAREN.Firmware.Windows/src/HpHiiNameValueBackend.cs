/*
 * Translates boot-order text and BIOS setting values to and from raw IFR option values, and reads
 * and writes settings through HP's WMI namespace. HpBootOrderCodec maps a comma-separated list of
 * entry names to a fixed-length byte array of option values padded with zeros, and maps that array
 * back. The backend reads by scanning HP_BIOSSetting and then HP_BIOSEnumeration for an instance
 * whose name equals the target key, then decodes the value by question type. Each write re-reads
 * the setting first and aborts unless it still equals the caller's expected value. It then encodes
 * the new value and calls SetBIOSSetting on the first HP_BIOSSettingInterface instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Windows;

public static class HpBootOrderCodec
{
    /// <summary>
    /// This is bit 0 of OrderedListFlags. When it is set, each non-zero value may appear only once
    /// in the list.
    /// </summary>
    private const int OrderedListUniqueFlag = 1;

    public static bool TryDecode(
        HiiNameValueTarget target,
        string providerValue,
        out IReadOnlyList<byte> values,
        out string detail)
    {
        values = Array.Empty<byte>();
        detail = string.Empty;
        if (!TryValidateTarget(target, out int maximum, out detail))
            return false;

        // Tokens are trimmed and empty ones dropped, so "A, ,B," yields two tokens.
        string[] tokens = providerValue.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        if (tokens.Length == 0)
        {
            detail = "HP returned an empty boot-order list.";
            return false;
        }
        if (tokens.Length > maximum)
        {
            detail = $"HP returned {tokens.Length} boot entries, but firmware declares {maximum} container(s).";
            return false;
        }

        // The array is sized to the declared container count, not to the token count, and unused
        // slots stay zero. For example, with a maximum of 4, "USB,Disk" becomes [usbValue,
        // diskValue, 0, 0].
        byte[] decoded = new byte[maximum];
        HashSet<byte> seen = [];
        for (int i = 0; i < tokens.Length; i++)
        {
            // Each token must equal exactly one option's trimmed text (case-sensitive). A value of
            // 0 is rejected because 0 marks the end of the list, and values above 255 do not fit a
            // byte.
            HiiNameValueOption[] matches = target.Options
                .Where(option => string.Equals(option.Text?.Trim(), tokens[i], StringComparison.Ordinal))
                .ToArray();
            if (matches.Length != 1 || matches[0].Value is 0 or > byte.MaxValue)
            {
                detail = $"HP boot entry '{tokens[i]}' does not uniquely map to a non-zero UINT8 IFR option.";
                return false;
            }
            byte value = (byte)matches[0].Value;
            // The set is consulted only when the unique flag is present; otherwise duplicate
            // entries are accepted.
            if ((target.OrderedListFlags.GetValueOrDefault() & OrderedListUniqueFlag) != 0 && !seen.Add(value))
            {
                detail = $"HP boot entry '{tokens[i]}' violates the firmware unique-set requirement.";
                return false;
            }
            decoded[i] = value;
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
        if (!TryValidateTarget(target, out int maximum, out detail))
            return false;
        // Encode requires the full padded length that TryDecode produces, not just the used
        // entries.
        if (values.Count != maximum)
        {
            detail = $"ordered list has {values.Count} container(s), but firmware declares {maximum}.";
            return false;
        }

        List<string> tokens = [];
        HashSet<byte> seen = [];
        bool terminated = false;
        foreach (byte raw in values)
        {
            // Zeros end the list. Trailing zeros are skipped, but a non-zero value after a zero
            // fails: [3,1,0,0] gives two tokens, while [3,0,1,0] is rejected.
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
            // Only options with non-blank text count, and exactly one must carry the raw value.
            HiiNameValueOption[] matches = target.Options
                .Where(option => option.Value == raw && !string.IsNullOrWhiteSpace(option.Text))
                .ToArray();
            if (matches.Length != 1)
            {
                detail = $"raw ordered-list value {raw} does not uniquely map to an HP boot entry.";
                return false;
            }
            if ((target.OrderedListFlags.GetValueOrDefault() & OrderedListUniqueFlag) != 0 && !seen.Add(raw))
            {
                detail = $"raw ordered-list value {raw} violates the firmware unique-set requirement.";
                return false;
            }
            tokens.Add(matches[0].Text.Trim());
        }
        // An all-zero array produces no tokens, so it is refused here.
        if (tokens.Count == 0)
        {
            detail = "refusing to write an empty HP boot order.";
            return false;
        }
        // Tokens are joined without spaces. TryDecode trims tokens, so the result decodes back to
        // the same bytes.
        providerValue = string.Join(',', tokens);
        return true;
    }

    private static bool TryValidateTarget(
        HiiNameValueTarget target,
        out int maxContainers,
        out string detail)
    {
        // A missing MaxContainers becomes 0, which fails the layout check below.
        maxContainers = target.MaxContainers ?? 0;
        detail = string.Empty;
        // Only OrderedList questions whose key is exactly one of the three boot-order names pass
        // this check.
        if (!string.Equals(target.QuestionType, "OrderedList", StringComparison.Ordinal) ||
            !IsBootOrderKey(target.Key))
        {
            detail = "HP ordered-list access is limited to explicitly mapped Boot Order, UEFI Boot Order or Legacy Boot Order settings.";
            return false;
        }
        if (maxContainers <= 0 || target.Options.Count == 0)
        {
            detail = "firmware did not provide a valid OrderedList layout.";
            return false;
        }
        return true;
    }

    private static bool IsBootOrderKey(string key) =>
        string.Equals(key, "Boot Order", StringComparison.Ordinal) ||
        string.Equals(key, "UEFI Boot Order", StringComparison.Ordinal) ||
        string.Equals(key, "Legacy Boot Order", StringComparison.Ordinal);
}

/// <summary>
/// HP Consumer BIOS access through the published HP InstrumentedBIOS WMI classes.
/// </summary>
/// <remarks>
/// This backend intentionally uses value text as the WMI boundary, matching HP's
/// <c>SetBIOSSetting('name','value')</c> contract. Callers must use exactly one proven mapping profile.
/// </remarks>
public sealed class HpHiiNameValueBackend : WmiHiiNameValueBackend, IHiiNameValueOrderedListBackend
{
    public override string Name => "HP InstrumentedBIOS WMI";
    protected override string NamespacePath => @"root\HP\InstrumentedBIOS";

    /// <summary>
    /// Falls through to the next class only when the failure detail says the key is not exposed or
    /// the class is invalid (&amp;&amp; binds tighter than ||). Any other result, success or
    /// failure, is returned at once.
    /// </summary>
    public override HiiNameValueBackendReadResult Read(HiiNameValueTarget target)
    {
        foreach (string className in new[] { "HP_BIOSSetting", "HP_BIOSEnumeration" })
        {
            HiiNameValueBackendReadResult result = ReadClass(target, className);
            if (result.Available || !result.Detail.Contains("not exposed", StringComparison.OrdinalIgnoreCase) &&
                !result.Detail.Contains("Invalid class", StringComparison.OrdinalIgnoreCase))
            {
                return result;
            }
        }
        // Reached only when neither class exposed the key.
        return new(false, Detail: $"{target.Key}: not exposed by HP BIOS WMI classes.");
    }

    private HiiNameValueBackendReadResult ReadClass(HiiNameValueTarget target, string className)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(CreateScope(), new ObjectQuery($"SELECT * FROM {className}"));
            using ManagementObjectCollection objects = searcher.Get();
            foreach (ManagementObject item in objects)
            {
                using ManagementObject managementObject = item;
                // The name comes from Name, or from AttributeName when Name is absent. It is
                // trimmed and compared case-sensitively with the key.
                string? name = managementObject.Properties["Name"]?.Value as string ??
                    managementObject.Properties["AttributeName"]?.Value as string;
                if (!string.Equals(name?.Trim(), target.Key, StringComparison.Ordinal))
                    continue;
                // CurrentValue takes precedence; Value is used only when CurrentValue yields no
                // string.
                string? providerValue = FirstString(PropertyValue(managementObject, "CurrentValue")) ??
                    FirstString(PropertyValue(managementObject, "Value"));
                // String questions return the text unchanged, OrderedList questions go through the
                // boot-order codec, and all other types must map exactly to one IFR value.
                if (string.Equals(target.QuestionType, "String", StringComparison.Ordinal))
                    return new(true, Detail: $"{target.Key}={providerValue}") { TextValue = providerValue ?? string.Empty };
                if (string.Equals(target.QuestionType, "OrderedList", StringComparison.Ordinal))
                {
                    if (!HpBootOrderCodec.TryDecode(target, providerValue ?? string.Empty, out IReadOnlyList<byte> orderedValues, out string bootOrderDetail))
                        return new(false, Detail: $"{target.Key}: {bootOrderDetail}");
                    return new(true, Detail: $"{target.Key}={providerValue}") { OrderedValues = orderedValues };
                }
                if (!VendorValueCodec.TryDecode(target, providerValue, out ulong rawValue))
                {
                    return new(false, Detail:
                        $"{target.Key}: HP exposes '{providerValue ?? "<null>"}', which does not exactly map to the IFR value set.");
                }
                return new(true, rawValue, $"{target.Key}={providerValue}");
            }
            // This "not exposed" wording is what Read looks for before trying the next class.
            return new(false, Detail: $"{target.Key}: not exposed by {className}.");
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types become failure results; any other exception
            // propagates to the caller.
            return new(false, Detail: Detail(exception));
        }
    }

    public override HiiNameValueBackendWriteResult Write(HiiNameValueTarget target, ulong expectedValue, ulong newValue)
    {
        // The current value must still equal expectedValue. Otherwise the write is abandoned, so a
        // setting changed since the caller read it is not overwritten.
        HiiNameValueBackendReadResult current = Read(target);
        if (!current.Available || current.Value != expectedValue)
            return new(false, $"{target.Key}: stale/unavailable before HP write ({current.Detail}).");
        if (!VendorValueCodec.TryEncode(target, newValue, out string valueText))
            return new(false, $"{target.Key}: raw value {newValue} has no unique HP/IFR representation.");
        return WriteValueText(target, valueText);
    }

    public HiiNameValueBackendWriteResult WriteOrderedList(
        HiiNameValueTarget target,
        IReadOnlyList<byte> expectedValue,
        IReadOnlyList<byte> newValue)
    {
        HiiNameValueBackendReadResult current = Read(target);
        // The comparison is element by element, so expectedValue must include the zero padding at
        // the full container length.
        if (!current.Available || current.OrderedValues is null || !current.OrderedValues.SequenceEqual(expectedValue))
            return new(false, $"{target.Key}: stale/unavailable before HP boot-order write ({current.Detail}).");
        if (!HpBootOrderCodec.TryEncode(target, newValue, out string valueText, out string detail))
            return new(false, $"{target.Key}: {detail}");
        return WriteValueText(target, valueText);
    }

    public override HiiNameValueBackendWriteResult WriteText(
        HiiNameValueTarget target,
        string expectedValue,
        string newValue)
    {
        HiiNameValueBackendReadResult current = Read(target);
        if (!current.Available || !string.Equals(current.TextValue, expectedValue, StringComparison.Ordinal))
            return new(false, $"{target.Key}: stale/unavailable before HP text write ({current.Detail}).");
        // The text is sent as given, with no encoding or check against the option set.
        return WriteValueText(target, newValue);
    }

    private HiiNameValueBackendWriteResult WriteValueText(HiiNameValueTarget target, string valueText)
    {
        try
        {
            using var interfaces = new ManagementObjectSearcher(CreateScope(), new ObjectQuery("SELECT * FROM HP_BIOSSettingInterface"));
            using ManagementObjectCollection objects = interfaces.Get();
            // Only the first interface instance is used. The using statement below disposes it
            // after the call.
            ManagementObject? instance = objects.Cast<ManagementObject>().FirstOrDefault();
            if (instance is null)
                return new(false, "HP_BIOSSettingInterface has no instances.");
            using ManagementObject o = instance;
            using ManagementBaseObject parameters = instance.GetMethodParameters("SetBIOSSetting");
            // If SetBIOSSetting lacks Name or Value parameters, no call is made.
            if (parameters.Properties["Name"] is null || parameters.Properties["Value"] is null)
                return new(false, "SetBIOSSetting does not expose Name/Value.");
            parameters["Name"] = target.Key;
            parameters["Value"] = valueText;
            // The Password parameter is filled in only when the method declares it.
            if (parameters.Properties["Password"] is not null)
                parameters["Password"] = "<utf-16/>";
            using ManagementBaseObject result = instance.InvokeMethod("SetBIOSSetting", parameters, null);
            // The result code is read from the first of Return, ReturnValue or return that exists,
            // and IsSuccess judges it.
            object? code = GetResult(result);
            if (!IsSuccess(code))
                return new(false, $"SetBIOSSetting returned '{code ?? "<null>"}'.");
            return new(true, $"{target.Key}: requested '{valueText}' through HP InstrumentedBIOS.");
        }
        catch (Exception exception) when (exception is ManagementException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new(false, Detail(exception));
        }
    }

    /// <summary>
    /// The name match is case-insensitive, and null is returned when no property has that name.
    /// </summary>
    private static object? PropertyValue(ManagementBaseObject managementObject, string name) =>
        managementObject.Properties.Cast<PropertyData>()
            .FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// A null output object yields a null code, which IsSuccess then judges.
    /// </summary>
    private static object? GetResult(ManagementBaseObject? output)
    {
        if (output is null)
            return null;
        foreach (string name in new[] { "Return", "ReturnValue", "return" })
        {
            // The first property found wins even if its value is null, so the order of names
            // matters.
            PropertyData? property = output.Properties[name];
            if (property is not null)
                return property.Value;
        }
        return null;
    }
}
