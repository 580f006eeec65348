/*
 * Issues and reads signed policy envelopes and reads vendor-signed management certificates. Issue
 * seals a policy's secret list with AES-GCM under a PBKDF2 key from the activation password,
 * serializes the policy, signs those exact bytes with ECDSA and wraps them in an envelope.
 * CreateWrappingKey makes a fresh salt for issuing; DeriveWrappingKey rebuilds the same key from
 * the salt and iteration count stored in the sealed secrets, which Unseal needs. Seal and Unseal
 * must see the same CustomerId and Generation, because both are bound into the encryption.
 * ReadCertificate accepts a certificate only if a known vendor key verifies it and the claims name
 * this product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RENDAREN.Management;

/// <summary>The signed policy container: the policy JSON is signed with ECDSA P-256, and its secret list
/// is sealed with AES-GCM under a key derived from the activation password and bound to the customer
/// and policy generation.</summary>
public static class ManagementFile
{
    /// <summary>Policy file extension.</summary>
    public const string Extension = ".cpsmanaged";

    public const string CertificateProduct = "rendaren-management";
    /// <summary>
    /// Written into every envelope that Issue produces.
    /// </summary>
    private const string Algorithm = "ECDSA-P256-SHA256";
    private const int KeySize = 32;
    private const int TagSize = 16;
    private const int NonceSize = 12;
    private const int SaltSize = 16;
    /// <summary>
    /// Count for new wrapping keys; ValidSealedSecrets accepts stored counts from 100,000 to
    /// 1,000,000.
    /// </summary>
    private const int Iterations = 600_000;
    /// <summary>
    /// Has 31 characters, leaving out 0, 1, I, L and O. Twenty-four picks give about 24 × log2(31)
    /// ≈ 119 bits.
    /// </summary>
    private const string PasswordAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    /// <summary>
    /// Bounds-checks sealed secrets before use. The cheap range and string-length checks run before
    /// any Base64 decoding.
    /// </summary>
    private static bool ValidSealedSecrets(SealedSecrets secrets)
    {
        if (secrets.Iterations is < 100_000 or > 1_000_000)
            return false;
        // The key id must be exactly 32 hex characters (TagSize × 2).
        if (secrets.KeyId is not { Length: TagSize * 2 } || !secrets.KeyId.All(char.IsAsciiHexDigit))
            return false;
        // A 16 KiB decoded limit encodes to about 21,848 Base64 characters, so this 32 KiB string
        // cap admits every valid value while stopping oversized text before decoding.
        if (secrets.Ciphertext is not { Length: <= 32 * 1024 })
            return false;
        return Convert.FromBase64String(secrets.Salt).Length == SaltSize
            && Convert.FromBase64String(secrets.Nonce).Length == NonceSize
            && Convert.FromBase64String(secrets.Tag).Length == TagSize
            && Convert.FromBase64String(secrets.Ciphertext).Length is > 0 and <= 16 * 1024;
    }

    /// <summary>Validates a management certificate signed with a known RSA-PSS vendor key and returns its
    /// claims, or null when it is malformed, not verifiable, or issued for another product.</summary>
    public static ManagementCertificate? ReadCertificate(string certificate, IReadOnlyDictionary<string,string> vendorKeys)
    {
        try
        {
            var env = JsonSerializer.Deserialize<VendorEnvelope>(certificate, ManagementProtocol.Json);
            // The envelope's KeyId selects the vendor key, and an unknown id returns null. The
            // algorithm name is compared case-insensitively.
            if (env is null || env.Schema != 1 || !string.Equals(env.Algorithm, "RSA-PSS-SHA256", StringComparison.OrdinalIgnoreCase)
                || env.KeyId is null || !vendorKeys.TryGetValue(env.KeyId, out var pem)) return null;
            var bytes = Convert.FromBase64String(env.Payload);
            using var rsa = RSA.Create();
            // Dictionary values are decoded as Base64 DER SubjectPublicKeyInfo.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pem), out _);
            // The signature covers the decoded payload bytes. Claims are parsed only after it
            // verifies.
            if (!rsa.VerifyData(bytes, Convert.FromBase64String(env.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) return null;
            var claims = JsonSerializer.Deserialize<CertificateClaims>(bytes, ManagementProtocol.Json);
            if (claims is null || claims.Schema != 1 || !string.Equals(claims.Product, CertificateProduct, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(claims.LicensedTo) || string.IsNullOrWhiteSpace(claims.ManagementKey)
                || !Enum.TryParse<ManagementIssuerKind>(claims.ManagementKind, true, out var kind)) return null;
            // The NotBeforeUtc and ExpiresAtUtc claims are returned without being compared to the
            // current time.
            return new ManagementCertificate(claims.LicensedTo, kind, claims.ManagementKey, claims.LicenseId, claims.NotBeforeUtc, claims.ExpiresAtUtc);
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Checks a policy file: a certificate from a known vendor that holds at <paramref name="now"/>,
    /// the issuer's ECDSA signature over the payload, and sealed secrets within bounds.</summary>
    public static ManagementFileError Verify(byte[] file, IReadOnlyDictionary<string, string> vendorKeys, DateTimeOffset now, out VerifiedManagementFile? verified)
    {
        verified = null;
        try
        {
            var env = JsonSerializer.Deserialize<Envelope>(file, ManagementProtocol.Json);
            if (env is null || env.Schema != 1 || !string.Equals(env.Algorithm, Algorithm, StringComparison.OrdinalIgnoreCase)
                || env.Certificate is null) return ManagementFileError.Invalid;
            if (ReadCertificate(env.Certificate, vendorKeys) is not { } certificate) return ManagementFileError.UntrustedCertificate;
            if (now < certificate.NotBeforeUtc || now >= certificate.ExpiresAtUtc) return ManagementFileError.CertificateExpired;
            var payload = Convert.FromBase64String(env.Payload);
            using var ecdsa = BouncyECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(certificate.PublicKey), out _);
            if (!ecdsa.VerifyData(payload, Convert.FromBase64String(env.Signature), HashAlgorithmName.SHA256)) return ManagementFileError.Invalid;
            var policy = JsonSerializer.Deserialize<ManagementPolicy>(payload, ManagementProtocol.Json);
            if (policy is null || policy.Schema != 1 || !policy.Release && (policy.Secrets is null || !ValidSealedSecrets(policy.Secrets)))
                return ManagementFileError.Invalid;
            verified = new(policy, certificate);
            return ManagementFileError.None;
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            return ManagementFileError.Invalid;
        }
    }

    /// <summary>The envelope: publisher-certificate reference, policy JSON, and its ECDSA signature.</summary>
    private sealed record Envelope(int Schema, string Algorithm, string Certificate, string Payload, string Signature);
    private sealed record VendorEnvelope(int Schema, string KeyId, string Algorithm, string Payload, string Signature);
    private sealed record CertificateClaims(int Schema, string LicenseId, string Product, string LicensedTo, DateTimeOffset NotBeforeUtc, DateTimeOffset? ExpiresAtUtc, string ManagementKey, string ManagementKind);

    /// <summary>Signs a policy whose secret list is sealed (release policies carry none). The caller
    /// supplies the certificate and the matching PKCS#8 ECDSA signing key.</summary>
    public static byte[] Issue(ManagementPolicy policy, IReadOnlyList<ManagementSecret> secrets, ManagementWrappingKey wrappingKey, string certificate, byte[] signingKeyPkcs8)
    {
        // Release policies are signed with no secrets. Otherwise sealing uses this same policy, so
        // the associated data matches the CustomerId and Generation being signed.
        var sealedPolicy = policy.Release ? policy with { Secrets = null } : policy with { Secrets = Seal(policy, secrets, wrappingKey) };
        // These exact bytes are signed and then carried as Base64, so a verifier checks them
        // without re-serializing.
        var payload = JsonSerializer.SerializeToUtf8Bytes(sealedPolicy, ManagementProtocol.Json);
        using var ecdsa = BouncyECDsa.Create();
        // The curve comes from the imported PKCS#8 key.
        ecdsa.ImportPkcs8PrivateKey(signingKeyPkcs8, out _);
        return JsonSerializer.SerializeToUtf8Bytes(
            new Envelope(1, Algorithm, certificate, Convert.ToBase64String(payload), Convert.ToBase64String(ecdsa.SignData(payload, HashAlgorithmName.SHA256))),
            ManagementProtocol.Json);
    }

    /// <summary>
    /// Returns the PKCS#8 private key that Issue expects and the public key as Base64
    /// SubjectPublicKeyInfo.
    /// </summary>
    public static (byte[] Key, string PublicKey) CreateSigningKey()
    {
        using var ecdsa = BouncyECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()));
    }

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(20);

    /// <summary>High-entropy activation password: six hyphen-separated groups of four unambiguous characters.</summary>
    public static string NewActivationPassword()
    {
        var groups = new StringBuilder();
        // Six groups of four, joined by five hyphens, give 29 characters.
        for (var group = 0; group < 6; group++)
        {
            if (group > 0) groups.Append('-');
            // GetInt32 picks each index uniformly from 0 to 30.
            for (var i = 0; i < 4; i++) groups.Append(PasswordAlphabet[RandomNumberGenerator.GetInt32(PasswordAlphabet.Length)]);
        }
        return groups.ToString();
    }

    public static ManagementWrappingKey CreateWrappingKey(string activationPassword)
    {
        // A fresh salt means the same password yields a different key for each wrapping key
        // created.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return new(Derive(activationPassword, salt, Iterations), salt, Iterations);
    }

    internal static ManagementWrappingKey DeriveWrappingKey(string activationPassword, SealedSecrets secrets)
    {
        var salt = Convert.FromBase64String(secrets.Salt);
        // Reuses the stored salt and iteration count so the key matches the one Seal used.
        return new(Derive(activationPassword, salt, secrets.Iterations), salt, secrets.Iterations);
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        // Human-transcriptable hyphenated text is a natural input. Only ASCII letters and digits
        // count, case-insensitively.
        var stable = new string(password.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // For example, "ab2c-def3" and "AB2CDEF3" derive the same 32-byte AES key, because both
        // filter to "AB2CDEF3".
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(stable), salt, iterations, HashAlgorithmName.SHA256, KeySize);
    }

    private static SealedSecrets Seal(ManagementPolicy policy, IReadOnlyList<ManagementSecret> secrets, ManagementWrappingKey wrappingKey)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(secrets, ManagementProtocol.Json);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        // GCM ciphertext is exactly as long as the plaintext; the tag is separate.
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using var aesGcm = new AesGcm(wrappingKey.Key, TagSize);
        // Customer and generation are associated data: changing either in the signed policy makes
        // decryption fail.
        aesGcm.Encrypt(nonce, plain, cipher, tag, Binding(policy));
        CryptographicOperations.ZeroMemory(plain);
        // Salt, iteration count and key id are stored so a reader can re-derive the key from the
        // password.
        return new(Convert.ToBase64String(wrappingKey.Salt), wrappingKey.Iterations, wrappingKey.Id, Convert.ToBase64String(nonce), Convert.ToBase64String(cipher), Convert.ToBase64String(tag));
    }

    internal static IReadOnlyList<ManagementSecret>? Unseal(ManagementPolicy policy, ManagementWrappingKey wrappingKey)
    {
        // Null when the policy carries no sealed secrets, as for release policies.
        var sealed_ = policy.Secrets; if (sealed_ is null) return null;
        try
        {
            var cipher = Convert.FromBase64String(sealed_.Ciphertext);
            var plain = new byte[cipher.Length];
            try
            {
                using var aesGcm = new AesGcm(wrappingKey.Key, TagSize);
                // A wrong password, altered ciphertext or a changed customer or generation fails
                // the tag check with CryptographicException, which becomes null.
                aesGcm.Decrypt(Convert.FromBase64String(sealed_.Nonce), cipher, Convert.FromBase64String(sealed_.Tag), plain, Binding(policy));
                return JsonSerializer.Deserialize<ManagementSecret[]>(plain, ManagementProtocol.Json);
            }
            finally
            {
                // Runs even if deserialization throws, so decrypted bytes never outlive this call.
                CryptographicOperations.ZeroMemory(plain);
            }
        }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException or ArgumentException) { return null; }
    }

    /// <summary>
    /// For example, CustomerId "c1" and Generation 3 bind the UTF-8 bytes of "c1\n3".
    /// </summary>
    private static byte[] Binding(ManagementPolicy policy) => Encoding.UTF8.GetBytes($"{policy.CustomerId}\n{policy.Generation}");
}
