// Stand-in for Lextm.SharpSnmpLib.Security (not served by NuGet): the SNMPv3 user-based security model
// (RFC 3414 key localisation, HMAC-SHA-96 / HMAC-SHA-256-192, DES-CBC, AES-CFB), only what RENDAREN calls.
using System.Security.Cryptography;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    int DigestLength { get; }
    byte[] LocalKey(byte[] engineId);
    byte[] Sign(byte[] key, byte[] message);
}

public abstract class HashAuthenticationProvider(OctetString phrase, int digestLength) : IAuthenticationProvider
{
    private readonly Dictionary<string, byte[]> keys = [];

    public int DigestLength => digestLength;
    protected abstract HashAlgorithm CreateHash();
    protected abstract HMAC CreateHmac(byte[] key);

    /// <summary>RFC 3414 A.2: the password stretched to one megabyte, hashed, then localised to the engine.</summary>
    public byte[] LocalKey(byte[] engineId)
    {
        string id = Convert.ToBase64String(engineId);
        lock (keys)
        {
            if (keys.TryGetValue(id, out byte[]? cached)) return cached;
        }
        byte[] password = phrase.GetRaw();
        using HashAlgorithm hash = CreateHash();
        byte[] stretched = new byte[1048576];
        for (int i = 0; password.Length > 0 && i < stretched.Length; i++) stretched[i] = password[i % password.Length];
        byte[] ku = hash.ComputeHash(stretched);
        byte[] local = hash.ComputeHash([.. ku, .. engineId, .. ku]);
        lock (keys)
        {
            keys[id] = local;
        }
        return local;
    }

    public byte[] Sign(byte[] key, byte[] message)
    {
        using HMAC hmac = CreateHmac(key);
        return [.. hmac.ComputeHash(message).Take(digestLength)];
    }

    /// <summary>Lengthens a localised key by chained hashing (for AES-256 keys from shorter digests).</summary>
    internal byte[] Extend(byte[] key, int length)
    {
        using HashAlgorithm hash = CreateHash();
        List<byte> result = [.. key];
        while (result.Count < length) result.AddRange(hash.ComputeHash([.. result]));
        return [.. result.Take(length)];
    }
}

public sealed class SHA1AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, 12)
{
    protected override HashAlgorithm CreateHash() => SHA1.Create();
    protected override HMAC CreateHmac(byte[] key) => new HMACSHA1(key);
}

public sealed class SHA256AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, 24)
{
    protected override HashAlgorithm CreateHash() => SHA256.Create();
    protected override HMAC CreateHmac(byte[] key) => new HMACSHA256(key);
}

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }
    byte[] Encrypt(byte[] data, EngineParameters engine, out byte[] salt);
    byte[] Decrypt(byte[] data, EngineParameters engine, byte[] salt);
}

/// <summary>authNoPriv: authenticated, not encrypted.</summary>
public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider
{
    public IAuthenticationProvider AuthenticationProvider => auth;
    public byte[] Encrypt(byte[] data, EngineParameters engine, out byte[] salt)
    {
        salt = [];
        return data;
    }
    public byte[] Decrypt(byte[] data, EngineParameters engine, byte[] salt) => data;
}

/// <summary>Privacy keys are localised from the privacy password with the authentication hash.</summary>
public abstract class PrivacyProviderBase(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    private static long salt = DateTime.UtcNow.Ticks;

    public IAuthenticationProvider AuthenticationProvider => auth;
    protected static long NextSalt => Interlocked.Increment(ref salt);

    /// <summary>
    /// Keys are localised with SHA-256 only when the authentication provider is the SHA-256 one,
    /// and with SHA-1 for any other provider, whereas the library localises the privacy password
    /// with the given provider's own hash.
    /// </summary>
    protected byte[] Key(byte[] engineId, int length)
    {
        HashAuthenticationProvider keys = auth is SHA256AuthenticationProvider
            ? new SHA256AuthenticationProvider(phrase) : new SHA1AuthenticationProvider(phrase);
        byte[] local = keys.LocalKey(engineId);
        return local.Length >= length ? [.. local.Take(length)] : keys.Extend(local, length);
    }

    public abstract byte[] Encrypt(byte[] data, EngineParameters engine, out byte[] salt);
    public abstract byte[] Decrypt(byte[] data, EngineParameters engine, byte[] salt);
}

/// <summary>RFC 3414 8.1: CBC-DES, IV = pre-IV xor (engine boots, counter).</summary>
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : PrivacyProviderBase(phrase, auth)
{
    public override byte[] Encrypt(byte[] data, EngineParameters engine, out byte[] salt)
    {
        salt = [.. Be(engine.Boots), .. Be((int)NextSalt)];
        byte[] padded = new byte[(data.Length + 7) / 8 * 8];
        data.CopyTo(padded, 0);
        using ICryptoTransform transform = Des(engine, salt).CreateEncryptor();
        return transform.TransformFinalBlock(padded, 0, padded.Length);
    }

    public override byte[] Decrypt(byte[] data, EngineParameters engine, byte[] salt)
    {
        using ICryptoTransform transform = Des(engine, salt).CreateDecryptor();
        return transform.TransformFinalBlock(data, 0, data.Length / 8 * 8);
    }

    private DES Des(EngineParameters engine, byte[] salt)
    {
        byte[] key = Key(engine.Id, 16);
        DES des = DES.Create();
        des.Mode = CipherMode.CBC;
        des.Padding = PaddingMode.None;
        des.Key = [.. key.Take(8)];
        des.IV = [.. key.Skip(8).Select((b, i) => (byte)(b ^ salt[i]))];
        return des;
    }

    internal static byte[] Be(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

/// <summary>RFC 3826: AES in 128-bit CFB mode, IV = engine boots, engine time, 64-bit salt.</summary>
public class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : PrivacyProviderBase(phrase, auth)
{
    protected virtual int KeyLength => 16;

    public override byte[] Encrypt(byte[] data, EngineParameters engine, out byte[] salt)
    {
        long next = NextSalt;
        salt = [.. DESPrivacyProvider.Be((int)(next >> 32)), .. DESPrivacyProvider.Be((int)next)];
        return Cfb(data, engine, salt, encrypt: true);
    }

    public override byte[] Decrypt(byte[] data, EngineParameters engine, byte[] salt) =>
        Cfb(data, engine, salt, encrypt: false);

    private byte[] Cfb(byte[] data, EngineParameters engine, byte[] salt, bool encrypt)
    {
        using Aes aes = Aes.Create();
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        aes.Key = Key(engine.Id, KeyLength);
        using ICryptoTransform block = aes.CreateEncryptor();
        byte[] feedback = [.. DESPrivacyProvider.Be(engine.Boots), .. DESPrivacyProvider.Be(engine.Time), .. salt];
        byte[] output = new byte[data.Length];
        for (int offset = 0; offset < data.Length; offset += 16)
        {
            byte[] stream = block.TransformFinalBlock(feedback, 0, 16);
            int count = Math.Min(16, data.Length - offset);
            for (int i = 0; i < count; i++) output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
            feedback = [.. (encrypt ? output : data).Skip(offset).Take(16)];
        }
        return output;
    }
}

public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AESPrivacyProvider(phrase, auth)
{
    protected override int KeyLength => 32;
}
