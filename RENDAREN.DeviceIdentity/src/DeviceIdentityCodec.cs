/*
 * Converts a DeviceIdentity to and from one line of text: the scheme marker, then
 * semicolon-separated key=value pairs whose keys and values are percent-escaped, so a ';' or '='
 * inside a value cannot break the split. Encode writes only the fields that are set, with numeric
 * ids as fixed-width uppercase hex and native ids as "native."-prefixed pairs. TryDecode checks
 * the marker and rejects malformed or repeated pairs. It then runs vid, pid, bt and container
 * through typed parsers before building the identity, and returns false on any failure.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RENDAREN.Devices;

/// <summary>
/// Serializes a DeviceIdentity to a semicolon-delimited, percent-encoded string
/// under the <c>rendaren-device:v1</c> scheme and restores it.
/// </summary>
public static class DeviceIdentityCodec
{
    private const string Prefix = "rendaren-device:v1";

    /// <summary>
    /// Serializes <paramref name="identity"/> to a DeviceIdentity string.
    /// </summary>
    /// <param name="identity">The device identity to encode.</param>
    /// <returns>The encoded string.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="identity"/> is <see langword="null"/>.</exception>
    public static string Encode(DeviceIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var parts = new List<string> { Prefix };
        Add("pnp", identity.PnpInstanceId, parts);
        // An empty GUID or a zero Bluetooth address is skipped, as IsEmpty treats them as unset,
        // so encoded text never holds values that TryDecode would reject.
        if (identity.ContainerId is { } c && c != Guid.Empty) Add("container", c.ToString("D"), parts);
        if (identity.VendorId is { } v) Add("vid", v.ToString("X4"), parts);
        if (identity.ProductId is { } p) Add("pid", p.ToString("X4"), parts);
        Add("serial", identity.SerialNumber, parts);
        if (identity.BluetoothAddress is { } b and not 0) Add("bt", b.ToString("X12"), parts);
        Add("manufacturer", identity.Manufacturer, parts);
        Add("product", identity.ProductName, parts);
        // Sorting by key means the same native entries produce the same text whatever order they
        // were added in.
        foreach (var item in identity.NativeIds.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            Add("native." + item.Key, item.Value, parts);
        return string.Join(";", parts);
    }

    /// <summary>
    /// Parses a DeviceIdentity string.
    /// </summary>
    /// <param name="text">The DeviceIdentity string to parse.</param>
    /// <param name="identity">When this method returns, contains the parsed device identity if the operation succeeded.</param>
    /// <returns><see langword="true"/> when <paramref name="text"/> parses successfully; otherwise, <see langword="false"/>.</returns>
    public static bool TryDecode(string? text, out DeviceIdentity identity)
    {
        identity = new DeviceIdentity();
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split(';');
        if (parts.Length == 0 || !string.Equals(parts[0], Prefix, StringComparison.Ordinal)) return false;
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var natives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < parts.Length; i++)
        {
            var assignment = parts[i];
            var separator = assignment.IndexOf('=');
            // A part with no '=' or with an empty key rejects the whole string; so does an empty
            // part left by a trailing ';'.
            if (separator <= 0) return false;
            string key;
            string value;
            try
            {
                // Unescaping happens only after splitting on ';' and '=', so escaped separators
                // inside data survive intact.
                key = Uri.UnescapeDataString(assignment[..separator]);
                value = Uri.UnescapeDataString(assignment[(separator + 1)..]);
            }
            catch (UriFormatException)
            {
                return false;
            }
            if (key.StartsWith("native.", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "native." key, or a native name repeated in any letter case, fails
                // decoding.
                if (key.Length == "native.".Length || !natives.TryAdd(key["native.".Length..], value)) return false;
            }
            else if (!values.TryAdd(key, value)) return false;
        }
        if (!TryHexUInt16(values, "vid", out var vid) ||
            !TryHexUInt16(values, "pid", out var pid) ||
            !TryBluetooth(values, out var bluetooth) ||
            !TryContainer(values, out var container)) return false;
        identity = new DeviceIdentity(
            Value(values, "pnp"), container, vid, pid, Value(values, "serial"), bluetooth,
            Value(values, "manufacturer"), Value(values, "product")) { NativeIds = natives };
        // A string carrying only manufacturer or product names still returns false, because
        // neither counts toward IsEmpty.
        return !identity.IsEmpty;
    }

    private static bool TryHexUInt16(IReadOnlyDictionary<string, string?> values, string key, out ushort? value)
    {
        value = null;
        if (!values.TryGetValue(key, out var raw)) return true;
        // Hex digits only, for example "04B4" gives 0x04B4; more than four significant digits
        // overflow and fail.
        if (!ushort.TryParse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    private static bool TryBluetooth(IReadOnlyDictionary<string, string?> values, out ulong? value)
    {
        value = null;
        if (!values.TryGetValue("bt", out var raw)) return true;
        // Limits the value to 48 bits, so the 13-digit "1000000000000" (2^48) is rejected, as is
        // zero.
        if (!ulong.TryParse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed) || parsed == 0 || parsed > 0xFFFF_FFFF_FFFFUL) return false;
        value = parsed;
        return true;
    }

    private static bool TryContainer(IReadOnlyDictionary<string, string?> values, out Guid? value)
    {
        value = null;
        if (!values.TryGetValue("container", out var raw)) return true;
        if (!Guid.TryParse(raw, out var parsed) || parsed == Guid.Empty) return false;
        value = parsed;
        return true;
    }

    private static void Add(string key, string? value, ICollection<string> parts)
    {
        // The value is trimmed before escaping. Null and whitespace-only values are left out
        // entirely.
        if (!string.IsNullOrWhiteSpace(value)) parts.Add(Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value.Trim()));
    }

    private static string? Value(IReadOnlyDictionary<string, string?> values, string key) =>
        values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}
