// Stands in for the .NET Core 3.0+ members that net48 lacks: static Rfc2898DeriveBytes.Pbkdf2, and
// PKCS#8 / SubjectPublicKeyInfo import and export on ECDsa and RSA. BouncyCastle reads and writes
// the DER; the key travels through the framework's own ECParameters / RSAParameters.
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

public static class CryptoCompatExtensions
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            var generator = new Pkcs5S2ParametersGenerator(DigestUtilities.GetDigest(hashAlgorithm.Name));
            generator.Init(password, salt, iterations);
            return ((KeyParameter)generator.GenerateDerivedMacParameters(outputLength * 8)).GetKey();
        }
    }

    public static void ImportPkcs8PrivateKey(this ECDsa ecdsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = PrivateKeyFactory.CreateKey(source.ToArray()) as ECPrivateKeyParameters
            ?? throw new CryptographicException("Not an EC private key.");
        var q = key.Parameters.G.Multiply(key.D).Normalize();
        ecdsa.ImportParameters(BouncyECDsa.ToParameters(new ECPublicKeyParameters("EC", q, key.PublicKeyParamSet), key));
        bytesRead = source.Length;
    }

    public static byte[] ExportPkcs8PrivateKey(this ECDsa ecdsa)
    {
        var secret = Keys(ecdsa.ExportParameters(true)).Secret ?? throw new CryptographicException("No private key.");
        return PrivateKeyInfoFactory.CreatePrivateKeyInfo(secret).GetDerEncoded();
    }

    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa ecdsa) =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Keys(ecdsa.ExportParameters(false)).Key).GetDerEncoded();

    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = PublicKeyFactory.CreateKey(source.ToArray()) as ECPublicKeyParameters
            ?? throw new CryptographicException("Not an EC public key.");
        ecdsa.ImportParameters(BouncyECDsa.ToParameters(key, null));
        bytesRead = source.Length;
    }

    public static void ImportSubjectPublicKeyInfo(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var key = PublicKeyFactory.CreateKey(source.ToArray()) as RsaKeyParameters
            ?? throw new CryptographicException("Not an RSA public key.");
        rsa.ImportParameters(new RSAParameters { Modulus = key.Modulus.ToByteArrayUnsigned(), Exponent = key.Exponent.ToByteArrayUnsigned() });
        bytesRead = source.Length;
    }

    internal static byte[] Hash(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        var digest = DigestUtilities.GetDigest(hashAlgorithm.Name);
        digest.BlockUpdate(data, offset, count);
        return DigestUtilities.DoFinal(digest);
    }

    static (ECPublicKeyParameters Key, ECPrivateKeyParameters? Secret) Keys(ECParameters parameters)
    {
        using var ecdsa = new BouncyECDsa();
        ecdsa.ImportParameters(parameters);
        return ecdsa.Keys();
    }
}

/// <summary>Makes RSA.Create() return <see cref="BouncyRsa"/>: net48's default RSACryptoServiceProvider
/// (Windows and Mono alike) refuses PSS padding.</summary>
public static class CryptoCompat
{
    public static void Register() => CryptoConfig.AddAlgorithm(typeof(BouncyRsa), "System.Security.Cryptography.RSA");
}
