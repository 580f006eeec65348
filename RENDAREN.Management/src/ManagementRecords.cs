namespace RENDAREN.Management;

/// <summary>How the holders reach whoever manages the machine.</summary>
public sealed record ManagementContact(string? Phone, string? Mail, string? Web);

/// <summary>A policy's secret list, sealed with AES-GCM under a key derived from the activation password.
/// All byte values are Base64.</summary>
public sealed record SealedSecrets(string Salt, int Iterations, string KeyId, string Nonce, string Ciphertext, string Tag);

/// <summary>One role's TOTP secret.</summary>
public sealed record ManagementSecret(ManagementRole Role, byte[] Secret);

internal static class CryptoSetup
{
    // net48 and Mono cannot check RSA-PSS signatures; the replacement is registered before any code here runs.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => System.Security.Cryptography.CryptoCompat.Register();
}
