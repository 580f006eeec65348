using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RENDAREN.Management;

/// <summary>Time-based one-time codes (RFC 6238) as authenticator apps make them: HMAC-SHA1,
/// 30-second steps, six digits, one step of clock drift either way. A step at or before the last
/// one used is refused, so each code unlocks once.</summary>
public static class Totp
{
    const int Digits = 6;
    const int Period = 30;
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>The step <paramref name="code"/> belongs to, or null when it matches none.</summary>
    public static long? Match(byte[] secret, string code, DateTimeOffset now, long lastStep)
    {
        if (code is not { Length: Digits } || !code.All(char.IsAsciiDigit)) return null;
        var current = now.ToUnixTimeSeconds() / Period;
        for (var step = Math.Max(current - 1, lastStep + 1); step <= current + 1; step++)
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secret, step)), Encoding.ASCII.GetBytes(code)))
                return step;
        return null;
    }

    static string Code(byte[] secret, long step)
    {
        var counter = new byte[8];
        BinaryPrimitives.WriteInt64BigEndian(counter, step);
        using var hmac = new HMACSHA1(secret);
        var hash = hmac.ComputeHash(counter);
        var value = BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF;
        return (value % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
    }

    /// <summary>The secret as an authenticator app takes it typed in: RFC 4648 Base32, no padding.</summary>
    public static string Base32(byte[] secret)
    {
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var value in secret)
        {
            buffer = (buffer << 8 | value) & 0xFFFF;
            for (bits += 8; bits >= 5; bits -= 5) text.Append(Alphabet[buffer >> (bits - 5) & 31]);
        }
        if (bits > 0) text.Append(Alphabet[buffer << (5 - bits) & 31]);
        return text.ToString();
    }

    /// <summary>The otpauth:// link an authenticator app reads from a QR code.</summary>
    public static string EnrollmentUri(byte[] secret, string issuer, string account) =>
        $"otpauth://totp/{Uri.EscapeDataString(issuer)}:{Uri.EscapeDataString(account)}?secret={Base32(secret)}"
        + $"&issuer={Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={Period}";
}
