/*
 * Holds key bytes with salt and iteration count, and derives an identifier by hashing a fixed
 * domain prefix joined with the key alone.
 */
using System;
using System.Security.Cryptography;

namespace RENDAREN.Management;

public sealed record ManagementWrappingKey(byte[] Key, byte[] Salt, int Iterations)
{
    public string Id
    {
        get
        {
            ReadOnlySpan<byte> domain = "rendaren-management-wrapping-key"u8;
            byte[] material = Key;
            byte[] combinedData = [.. domain, .. material];
            byte[] hash = SHA256.HashData(combinedData);
            // The 32-byte hash becomes 64 uppercase hex characters, and keeping 32 of them keeps
            // the first 16 bytes.
            return Convert.ToHexString(hash)[..32];
        }
    }
}
