/*
 * Sets or deletes one registry value and can put back what was there. The request and every
 * captured state keep the data as text via Format, and Parse turns the text back into the object
 * SetValue expects. This lets the states compare as records and survive the JSON journal. Capture
 * records existence, kind and text. Apply and Restore both go through Write, which deletes the
 * value for an absent state and otherwise creates the key if needed and sets the value.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;

namespace RENDAREN.Admin.Repairs;

/// <summary>Sets or removes one registry value (64-bit view); the value's kind and data are captured for the undo.</summary>
public sealed class RegistryValueRepair : IRepairOperation
{
    private readonly Request request;

    public RegistryValueRepair(RegistryHive hive, string key, string value, RegistryValueKind kind, object data, bool remove)
        : this(new Request(hive, key, value, kind, remove ? null : Format(kind, data), remove)) { }

    private RegistryValueRepair(Request request) => this.request = request;

    internal static RegistryValueRepair From(RepairStep step)
        => new(JsonSerializer.Deserialize<Request>(step.Request) ?? throw new InvalidOperationException(step.Request));

    public string Kind => "registry-value";
    public string Target => $@"{Hive(request.Hive)}\{request.Key}\{request.Value}";
    string IRepairOperation.Request => JsonSerializer.Serialize(request);
    public bool Reversible => true;

    public string Capture()
    {
        using var root = RegistryKey.OpenBaseKey(request.Hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(request.Key);
        // A missing key and a missing value both capture as State(false); the value name is
        // matched case-insensitively.
        if (key is null || !key.GetValueNames().Contains(request.Value, StringComparer.OrdinalIgnoreCase))
            return JsonSerializer.Serialize(new State(false));
        var kind = key.GetValueKind(request.Value);
        return JsonSerializer.Serialize(new State(true, kind, Format(kind, key.GetValue(request.Value, null, RegistryValueOptions.DoNotExpandEnvironmentNames))));
    }

    public void Apply() => Write(request.Remove ? new State(false) : new State(true, request.ValueKind, request.Data));

    public bool IsApplied(string before, string actualAfter)
        => JsonSerializer.Deserialize<State>(actualAfter) == (request.Remove ? new State(false) : new State(true, request.ValueKind, request.Data));

    public void Restore(string before, string expectedAfter)
    {
        // Refuses to restore when the value no longer matches what Apply left.
        if (Capture() != expectedAfter) throw new InvalidOperationException(Strings.Repair_Drift);
        Write(JsonSerializer.Deserialize<State>(before)!);
    }

    public bool IsRestored(string before) => Capture() == before;

    private void Write(State state)
    {
        using var root = RegistryKey.OpenBaseKey(request.Hive, RegistryView.Registry64);
        if (!state.Exists)
        {
            using var existing = root.OpenSubKey(request.Key, writable: true);
            // A missing key or value is ignored, so removing twice does not fail.
            existing?.DeleteValue(request.Value, throwOnMissingValue: false);
            return;
        }
        using var key = root.CreateSubKey(request.Key) ?? throw new InvalidOperationException(Target);
        key.SetValue(request.Value, Parse(state.Kind, state.Data!), state.Kind);
    }

    /// <summary>
    /// Gives short names for the common hives; any other hive falls back to its enum name.
    /// </summary>
    internal static string Hive(RegistryHive hive) => hive switch
    {
        RegistryHive.LocalMachine => "HKLM",
        RegistryHive.CurrentUser => "HKCU",
        RegistryHive.Users => "HKU",
        RegistryHive.ClassesRoot => "HKCR",
        _ => hive.ToString(),
    };

    // Values are kept as text: numbers invariant, lines joined by NUL, bytes as Base64.
    private static string Format(RegistryValueKind kind, object data) => kind switch
    {
        RegistryValueKind.DWord => Convert.ToInt32(data, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => Convert.ToInt64(data, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        RegistryValueKind.MultiString => string.Join("\0", (string[])data),
        RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => Convert.ToBase64String((byte[])data ?? []),
        _ => Convert.ToString(data, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Inverse of Format. MultiString "a\0b" splits to ["a","b"], and empty text gives an empty
    /// array, matching Format of an empty array, instead of one empty string.
    /// </summary>
    private static object Parse(RegistryValueKind kind, string data) => kind switch
    {
        RegistryValueKind.DWord => int.Parse(data, CultureInfo.InvariantCulture),
        RegistryValueKind.QWord => long.Parse(data, CultureInfo.InvariantCulture),
        RegistryValueKind.MultiString => data.Length == 0 ? Array.Empty<string>() : data.Split('\0'),
        RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => Convert.FromBase64String(data),
        _ => data,
    };

    private sealed record Request(RegistryHive Hive, string Key, string Value, RegistryValueKind ValueKind, string? Data, bool Remove);

    /// <summary>
    /// An absent value keeps the default Kind Unknown and null Data, so every absent capture
    /// serializes the same.
    /// </summary>
    private sealed record State(bool Exists, RegistryValueKind Kind = RegistryValueKind.Unknown, string? Data = null);
}
