namespace RENDAREN.Windows.Startup;

/// <summary>
/// Reads and writes the approval value that switches a startup entry on or off. Twelve bytes, the first of which
/// carries the switch.
/// </summary>
public static class StartupApproval
{
    public const int Length = 12;

    /// <summary>True when the bytes carry the disabled flag.</summary>
    public static bool IsDisabled(byte[]? value) => value is { Length: > 0 } && (value[0] & 1) != 0;

    /// <summary>When a disabled entry was disabled, from the eight little-endian bytes at offset four.</summary>
    public static DateTime? DisabledAt(byte[]? value)
    {
        if (!IsDisabled(value) || value!.Length < Length)
        {
            return null;
        }

        var ticks = BitConverter.ToInt64(value, 4);
        return ticks <= 0 ? null : DateTime.FromFileTimeUtc(ticks);
    }

    /// <summary>The bytes that set an entry's state. A disabled entry records when it was disabled.</summary>
    public static byte[] Create(bool enabled, DateTime nowUtc)
    {
        var result = new byte[Length];
        result[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
        {
            BitConverter.GetBytes(nowUtc.ToFileTimeUtc()).CopyTo(result, 4);
        }

        return result;
    }
}
