/*
 * Turns raw setting values and enum states into text a person reads. Packed HII dates and times
 * are turned into text and back by one helper. Setting values prefer their option text and
 * otherwise format by value type. Each Describe overload maps an enum to a fixed label, with a
 * fallback for unlisted members. The explorer facts collect one line of evidence per known aspect
 * of a setting.
 */
using System.Globalization;
using RENDAREN.Firmware.Core.Hii.Setup;

namespace RENDAREN.Firmware.Core.Machine;

/// <summary>EFI_HII_DATE (UINT16 year, UINT8 month, UINT8 day) and EFI_HII_TIME (UINT8 hour, minute, second), little-endian in a number.</summary>
public static class FirmwareDateTimeValue
{
    /// <summary>
    /// The year is in the low 16 bits, the month in bits 16–23 and the day in bits 24–31, each
    /// padded with zeros.
    /// </summary>
    public static string FormatDate(ulong value) => $"{value & 0xFFFF:D4}-{(value >> 16) & 0xFF:D2}-{(value >> 24) & 0xFF:D2}";

    /// <summary>
    /// The hour is in the low byte, the minute in the next byte and the second in the third byte.
    /// </summary>
    public static string FormatTime(ulong value) => $"{value & 0xFF:D2}:{(value >> 8) & 0xFF:D2}:{(value >> 16) & 0xFF:D2}";

    public static bool TryParseDate(string text, out ulong value)
    {
        value = 0;
        if (!DateTime.TryParseExact(text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return false;
        // Packing mirrors FormatDate, so a parsed date formats back to the same text. Text such as
        // month 13 fails to parse and leaves the value at 0.
        value = (ulong)(date.Year | date.Month << 16 | date.Day << 24);
        return true;
    }

    public static bool TryParseTime(string text, out ulong value)
    {
        value = 0;
        // The pattern requires colons between hours, minutes and seconds. An hour above 23 or a
        // minute or second above 59 fails to parse and leaves the value at 0.
        if (!TimeSpan.TryParseExact(text.Trim(), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var time)) return false;
        value = (ulong)(time.Hours | time.Minutes << 8 | time.Seconds << 16);
        return true;
    }
}

/// <summary>Values and enum names as a person reads them.</summary>
public static class SettingFormatter
{
    public static string Format(EffectiveSetting setting, SettingValue value) =>
        value.Text ?? (value.OrderedValues is { } ordered ? FormatOrderedList(setting, ordered) : Format(setting, value.Raw));

    public static string Format(EffectiveSetting setting, ulong? value)
    {
        // A missing value shows the setting's own missing-value text, or "Not captured" when it
        // has none.
        if (value is not { } v) return setting.MissingValueText ?? "Not captured";
        // Matching option text wins whatever the value type, so a checkbox with options shows
        // their labels.
        if (setting.Options.FirstOrDefault(x => x.Value == v) is { } option) return option.Text.Trim();
        // A OneOf value that matches none of its options shows as Unknown. Otherwise Numeric and
        // OneOf follow display bits 0x30 of the value flags: 0x20 shows hex, 0x00 shows signed
        // decimal sized by the low two bits, and any other value shows unsigned decimal.
        return setting.ValueType switch
        {
            "Checkbox" => v == 0 ? "Disabled" : v == 1 ? "Enabled" : $"Invalid ({v})",
            "Date" => FirmwareDateTimeValue.FormatDate(v),
            "Time" => FirmwareDateTimeValue.FormatTime(v),
            "OneOf" when setting.Options.Count > 0 => $"Unknown ({v})",
            "Numeric" or "OneOf" => (setting.ValueFlags.GetValueOrDefault() & 0x30) switch
            {
                0x20 => $"0x{v:X}",
                0x00 => Signed(v, setting.ValueFlags.GetValueOrDefault() & 0x03).ToString(CultureInfo.InvariantCulture),
                _ => v.ToString(CultureInfo.InvariantCulture),
            },
            _ => v.ToString(CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Truncating to the size and then widening sign-extends; with size 0, 0xFF becomes -1 and 0x7F
    /// stays 127.
    /// </summary>
    private static long Signed(ulong value, int size) => size switch
    {
        0 => (sbyte)value, 1 => (short)value, 2 => (int)value, _ => (long)value,
    };

    /// <summary>
    /// Entries without a matching option show as two-digit hex, and an empty list shows "(empty)"
    /// rather than an empty string.
    /// </summary>
    public static string FormatOrderedList(EffectiveSetting setting, IReadOnlyList<byte> values) => values.Count == 0 ? "(empty)"
        : string.Join(", ", values.Select(v => setting.Options.FirstOrDefault(x => x.Value == v)?.Text.Trim() ?? $"0x{v:X2}"));

    /// <summary>
    /// Each Describe maps the listed members to fixed text, and every other member gets the final
    /// default label.
    /// </summary>
    public static string Describe(WriteVerifyOutcome outcome) => outcome switch
    {
        WriteVerifyOutcome.Verified => "Verified",
        WriteVerifyOutcome.PendingReboot => "Pending restart",
        WriteVerifyOutcome.Reverted => "Reverted by firmware",
        WriteVerifyOutcome.Changed => "Changed elsewhere",
        _ => "Unreadable",
    };

    public static string Describe(SettingWriteMethod method) => method switch
    {
        SettingWriteMethod.Variable => "UEFI variable",
        SettingWriteMethod.HiiNameValue => "OEM provider",
        SettingWriteMethod.HiiRuntime => "Preboot HII route",
        _ => "No write route",
    };

    public static string Describe(SettingActivation activation) => activation switch
    {
        SettingActivation.Immediate => "immediately",
        SettingActivation.RequiresReset => "after restart",
        SettingActivation.RequiresShutdown => "after full shutdown",
        _ => "not applicable",
    };

    public static string Describe(SettingReadMethod method) => method switch
    {
        SettingReadMethod.CapturedUefi => "captured before boot",
        SettingReadMethod.RuntimeVariable => "UEFI runtime",
        SettingReadMethod.ProviderMethod => "OEM provider",
        SettingReadMethod.Synthesized => "derived",
        SettingReadMethod.CurrentHost => "this host",
        SettingReadMethod.External => "external source",
        SettingReadMethod.CachedAfterFailure => "cached after a failed read",
        SettingReadMethod.Failed => "read failed",
        _ => "unavailable",
    };

    public static string Describe(SettingSourceKind source) => source switch
    {
        SettingSourceKind.Nvram => "UEFI variable",
        SettingSourceKind.ReportHex => "HII report",
        _ => "Firmware setup",
    };

    public static string Describe(SettingKind kind) => kind switch
    {
        SettingKind.Question => "Setting",
        SettingKind.Navigation => "Submenu",
        SettingKind.String => "Text",
        SettingKind.OrderedList => "Ordered list",
        _ => "Action",
    };

    public static string Describe(FirmwareSetupValueOrigin origin) => origin switch
    {
        FirmwareSetupValueOrigin.BootHiiSnapshot => "preboot capture",
        FirmwareSetupValueOrigin.WindowsUefiRuntime => "UEFI runtime",
        FirmwareSetupValueOrigin.OemHiiNameValue => "OEM provider",
        FirmwareSetupValueOrigin.ProtocolObservation => "protocol observation",
        _ => "derived setup state",
    };

    public static string Describe(SettingLiveState state) => state switch
    {
        SettingLiveState.Live => "live",
        SettingLiveState.SnapshotOnly => "snapshot only",
        SettingLiveState.Unavailable => "unavailable",
        SettingLiveState.Failed => "failed",
        _ => "not read",
    };

    /// <summary>
    /// Members not listed here show their enum name as is.
    /// </summary>
    public static string Describe(VisibilityCategory category) => category switch
    {
        VisibilityCategory.GrayedOut => "Grayed out",
        VisibilityCategory.Unreachable => "Unreachable",
        _ => category.ToString(),
    };

    public static string Describe(SettingBackendRoute route) => route switch
    {
        SettingBackendRoute.HiiSetup => "HII setup storage",
        SettingBackendRoute.MappedHiiNameValue => "mapped name/value",
        SettingBackendRoute.OsSpecificNativeProvider => "OS provider",
        _ => "vendor private",
    };

    public static string Describe(FirmwareSetupVarStoreKind kind) => kind switch
    {
        FirmwareSetupVarStoreKind.Efi => "EFI",
        FirmwareSetupVarStoreKind.NameValue => "NameValue",
        _ => "Buffer",
    };

    /// <summary>
    /// Null means the question of capture does not apply.
    /// </summary>
    public static string Describe(bool? captured) => captured switch { true => "yes", false => "no", _ => "n/a" };

    public static string Describe(LiveVarStoreState state) => state switch
    {
        LiveVarStoreState.Available => "available",
        LiveVarStoreState.NotDeclared => "not declared",
        LiveVarStoreState.NotEfiVariable => "not a variable",
        LiveVarStoreState.RuntimeUnavailable => "no runtime",
        LiveVarStoreState.SizeMismatch => "size mismatch",
        _ => "unreadable",
    };
}

public sealed record SettingFact(string Text, string? Detail);

/// <summary>The evidence behind a stored setting, for the explorer and the details popup.</summary>
public static class SettingExplorerFacts
{
    /// <summary>
    /// "Defined by", "Current value" and "Write" are always yielded; the other lines appear only
    /// when their data exists. With no current value and no missing-value text, the current value
    /// line has a null detail.
    /// </summary>
    public static IEnumerable<SettingFact> Describe(EffectiveSetting setting)
    {
        var p = setting.Provenance;
        // Trim removes the edge spaces left when a title is empty.
        yield return new("Defined by", $"{p.Provider}: {p.FormSetTitle} {p.FormSetGuid} / form 0x{p.FormId:X4} {p.FormTitle}".Trim());
        if (p.QuestionId is { } id) yield return new("Question", $"0x{id:X4}, flags 0x{p.QuestionFlags:X2}, IFR offset 0x{p.IfrOffset:X}");
        if (setting.Storage is { } storage) yield return new("Storage", storage.Describe());
        yield return new("Current value", setting.Current is { } c ? $"{SettingFormatter.Format(setting, c)} ({SettingFormatter.Describe(c.Origin)})" : setting.MissingValueText);
        if (setting.Snapshot is { } s) yield return new("Captured value", SettingFormatter.Format(setting, s));
        if (setting.Live is { } live) yield return new("Live state", $"{SettingFormatter.Describe(live.State)}: {live.Detail}");
        if (setting.Capabilities.BackendResolution is { } r) yield return new("Backend", $"{SettingFormatter.Describe(r.Route)} via {r.Provider} ({r.Target})");
        yield return new("Write", setting.Capabilities.Reason);
        if (setting.Visibility is { } v) yield return new("Visibility", $"{SettingFormatter.Describe(v.Category)}: {v.Reason}");
    }
}
