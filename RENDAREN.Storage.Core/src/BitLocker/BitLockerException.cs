namespace RENDAREN.Storage.BitLocker;

/// <summary>
/// A BitLocker Win32 call failed with this error code.
/// </summary>
public sealed class BitLockerException : Exception
{
    public BitLockerException(string method, uint code, string message)
        : base(message)
    {
        Method = method;
        Code = code;
    }

    /// <summary>The Win32 function that failed.</summary>
    public string Method { get; }

    /// <summary>The Win32 error code; 0x80070005 is access denied.</summary>
    public uint Code { get; }
}
