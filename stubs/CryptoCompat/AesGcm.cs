// Stands in for System.Security.Cryptography.AesGcm (.NET Core 3.0+), which net48 and Mono lack.
// BouncyCastle's GCM mode over AES does the work.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AesGcm : IDisposable
{
    readonly byte[] key;
    readonly int tagSize;

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        this.key = (byte[])key.Clone();
        tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (tag.Length != tagSize) throw new CryptographicException("The tag has the wrong size.");
        try { Run(false, nonce, [.. ciphertext, .. tag], associatedData).CopyTo(plaintext); }
        catch (InvalidCipherTextException e) { plaintext.Clear(); throw new CryptographicException(e.Message, e); }
    }

    byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
        return output;
    }

    public void Dispose() => Array.Clear(key, 0, key.Length);
}
