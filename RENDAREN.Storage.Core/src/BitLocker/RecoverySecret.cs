namespace RENDAREN.Storage.BitLocker;

/// <summary>
/// The recovery password of an added recovery-password protector, held in memory.
/// Dispose it to clear the buffer again.
/// </summary>
public sealed class RecoverySecret : IDisposable
{
    private char[]? characters;

    public RecoverySecret(string protectorId, ReadOnlySpan<char> password)
    {
        ProtectorId = protectorId;
        characters = password.ToArray();
    }

    /// <summary>The id of the key protector that is returned for the new password.</summary>
    public string ProtectorId { get; }

    public bool IsDisposed => characters is null;

    /// <summary>The password; valid until the object is disposed.</summary>
    public ReadOnlySpan<char> Password =>
        characters ?? throw new ObjectDisposedException(nameof(RecoverySecret));

    public override string ToString() => "***";

    public void Dispose()
    {
        if (characters is null)
        {
            return;
        }

        Array.Clear(characters);
        characters = null;
    }
}
