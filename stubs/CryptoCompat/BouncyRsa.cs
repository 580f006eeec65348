// Stands in for RSA-PSS signature checks, which net48's RSACryptoServiceProvider (and Mono's) refuses.
// Holds a public key and verifies with BouncyCastle. CryptoCompat.Register makes RSA.Create() return it.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography;

public sealed class BouncyRsa : RSA
{
    RSAParameters key;

    public override RSAParameters ExportParameters(bool includePrivateParameters) =>
        includePrivateParameters ? throw new CryptographicException("No private key.") : key;

    public override void ImportParameters(RSAParameters parameters)
    {
        key = new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
        KeySizeValue = parameters.Modulus.Length * 8;
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (padding != RSASignaturePadding.Pss) throw new CryptographicException("Only PSS padding is supported.");
        var signer = PssSigner.CreateRawSigner(new RsaEngine(), DigestUtilities.GetDigest(hashAlgorithm.Name));
        signer.Init(false, new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.Exponent)));
        signer.BlockUpdate(hash, 0, hash.Length);
        // .NET's verifier answers false for a signature that does not fit the key; BouncyCastle throws.
        try { return signer.VerifySignature(signature); }
        catch (DataLengthException) { return false; }
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm) =>
        CryptoCompatExtensions.Hash(data, offset, count, hashAlgorithm);
}
