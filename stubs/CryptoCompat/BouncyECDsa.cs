// Stands in for the ECDSA implementation that Mono lacks (its ECDsa.Create throws
// NotImplementedException). BouncyCastle signs and verifies; signatures are IEEE P1363 (r || s).
// Create() hands out the platform's own ECDsa on Windows.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography;

public sealed class BouncyECDsa : ECDsa
{
    ECPublicKeyParameters? publicKey;
    ECPrivateKeyParameters? privateKey;

    public static new ECDsa Create() => OperatingSystem.IsWindows() ? ECDsa.Create() : new BouncyECDsa();

    public static new ECDsa Create(ECCurve curve)
    {
        if (OperatingSystem.IsWindows()) return ECDsa.Create(curve);
        var ecdsa = new BouncyECDsa();
        ecdsa.GenerateKey(curve);
        return ecdsa;
    }

    public override void GenerateKey(ECCurve curve)
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Oid(curve), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        Use((ECPublicKeyParameters)pair.Public, (ECPrivateKeyParameters)pair.Private);
    }

    public override ECParameters ExportParameters(bool includePrivateParameters)
    {
        var key = publicKey ?? throw new CryptographicException("No key.");
        if (includePrivateParameters && privateKey is null) throw new CryptographicException("No private key.");
        return ToParameters(key, includePrivateParameters ? privateKey : null);
    }

    public override ECParameters ExportExplicitParameters(bool includePrivateParameters) => ExportParameters(includePrivateParameters);

    public override void ImportParameters(ECParameters parameters)
    {
        var oid = Oid(parameters.Curve);
        var domain = ECNamedCurveTable.GetByOid(oid) ?? throw new CryptographicException("Unknown curve.");
        var d = parameters.D is null ? null : new BigInteger(1, parameters.D);
        var q = parameters.Q.X is null
            ? domain.G.Multiply(d).Normalize()
            : domain.Curve.CreatePoint(new BigInteger(1, parameters.Q.X), new BigInteger(1, parameters.Q.Y));
        Use(new ECPublicKeyParameters("EC", q, oid), d is null ? null : new ECPrivateKeyParameters("EC", d, oid));
    }

    public override byte[] SignHash(byte[] hash)
    {
        var signer = new ECDsaSigner();
        signer.Init(true, privateKey ?? throw new CryptographicException("No private key."));
        var rs = signer.GenerateSignature(hash);
        var size = Size();
        return [.. BigIntegers.AsUnsignedByteArray(size, rs[0]), .. BigIntegers.AsUnsignedByteArray(size, rs[1])];
    }

    public override bool VerifyHash(byte[] hash, byte[] signature)
    {
        var size = Size();
        if (publicKey is null || signature.Length != 2 * size) return false;
        var signer = new ECDsaSigner();
        signer.Init(false, publicKey);
        return signer.VerifySignature(hash, new BigInteger(1, signature, 0, size), new BigInteger(1, signature, size, size));
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) =>
        CryptoCompatExtensions.Hash(data, offset, count, hashAlgorithm);

    internal (ECPublicKeyParameters Key, ECPrivateKeyParameters? Secret) Keys() => (publicKey!, privateKey);

    int Size() => (publicKey!.Parameters.N.BitLength + 7) / 8;

    void Use(ECPublicKeyParameters key, ECPrivateKeyParameters? secret)
    {
        publicKey = key;
        privateKey = secret;
        KeySizeValue = key.Parameters.N.BitLength;
    }

    internal static ECParameters ToParameters(ECPublicKeyParameters key, ECPrivateKeyParameters? secret)
    {
        var q = key.Q.Normalize();
        var size = (key.Parameters.Curve.FieldSize + 7) / 8;
        return new ECParameters
        {
            Curve = ECCurve.CreateFromValue(key.PublicKeyParamSet.Id),
            Q = new ECPoint { X = BigIntegers.AsUnsignedByteArray(size, q.AffineXCoord.ToBigInteger()), Y = BigIntegers.AsUnsignedByteArray(size, q.AffineYCoord.ToBigInteger()) },
            D = secret is null ? null : BigIntegers.AsUnsignedByteArray((key.Parameters.N.BitLength + 7) / 8, secret.D),
        };
    }

    static DerObjectIdentifier Oid(ECCurve curve) =>
        curve.Oid?.Value is { Length: > 0 } value ? new DerObjectIdentifier(value)
        : ECNamedCurveTable.GetOid(curve.Oid?.FriendlyName?.Replace("nistP", "P-") ?? "") ?? throw new CryptographicException("Unknown curve.");
}
