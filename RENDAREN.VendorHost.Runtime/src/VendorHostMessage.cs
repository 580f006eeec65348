/*
 * Splits one protocol line into a kind and a case-insensitive key/value map, and reads typed
 * values such as handle and device identity from it.
 */
using System.Globalization;
using RENDAREN.Devices;

namespace RENDAREN.VendorHost.Runtime;

/// <summary>One line of the vendor helper's protocol: <c>KIND|key=value|…</c> (stdout READY/DEVICE/VISUAL_RENDER, pipe HELLO/NAVIGATE).</summary>
public sealed record VendorHostMessage(string Kind, IReadOnlyDictionary<string, string> Values)
{
    public string? this[string key] => Values.TryGetValue(key, out var value) ? value : null;
    /// <summary>
    /// Prefers the 'device' key and falls back to 'key'.
    /// </summary>
    public string? DeviceKey => this["device"] ?? this["key"];
    /// <summary>
    /// The hwnd value is bare hex with no 0x prefix; a missing or malformed value gives 0.
    /// </summary>
    public nint Handle => long.TryParse(this["hwnd"], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hwnd) ? (nint)hwnd : 0;

    public DeviceIdentity Device => new(
        VendorId: Hex(this["vid"]), ProductId: Hex(this["pid"]),
        SerialNumber: string.IsNullOrWhiteSpace(this["serial"]) ? null : this["serial"],
        ProductName: string.IsNullOrWhiteSpace(this["name"]) ? null : this["name"]);

    public static VendorHostMessage? Parse(string? line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // For example, "NAVIGATE|target=a%7Cb|vid=1532" gives Kind NAVIGATE, target "a|b" and vid
        // "1532". A part with no '=' or a leading '=' is skipped, and a repeated key keeps its
        // last value.
        var parts = line!.Trim().Split('|');
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts.Skip(1))
        {
            var split = part.IndexOf('=');
            if (split > 0) values[part[..split]] = part[(split + 1)..].Replace("%7C", "|");
        }
        return new(parts[0], values);
    }

    private static ushort? Hex(string? value) =>
        ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
}
