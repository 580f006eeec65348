namespace RENDAREN.Storage.BitLocker;

/// <summary>Win32_EncryptableVolume ConversionStatus.</summary>
public enum BitLockerConversion { FullyDecrypted, FullyEncrypted, EncryptionInProgress, DecryptionInProgress, EncryptionPaused, DecryptionPaused }

/// <summary>Win32_EncryptableVolume ProtectionStatus (2 = unknown stays unnamed).</summary>
public enum BitLockerProtection { Off, On }

public enum BitLockerLock { Unlocked, Locked }

public enum BitLockerVolumeType { OperatingSystem, FixedData, Removable }

/// <summary>Win32_EncryptableVolume GetKeyProtectorType.</summary>
public enum KeyProtectorType { Tpm = 1, ExternalKey, RecoveryPassword, TpmPin, TpmStartupKey, TpmPinStartupKey, PublicKey, Passphrase, TpmCertificate, Sid }

public enum ShellBitLockerState { On, Off, Encrypting, Decrypting, Locked, Unknown }

public sealed record KeyProtector(string Id, KeyProtectorType Type);

public sealed record BitLockerVolume(string DeviceId, string? DriveLetter, BitLockerConversion Conversion,
    BitLockerProtection Protection, BitLockerLock Lock, BitLockerVolumeType VolumeType, int EncryptionMethod,
    int? EncryptionPercentage, bool? AutoUnlock, IReadOnlyList<KeyProtector> Protectors)
{
    public bool HasTpm => Protectors.Any(p => p.Type is KeyProtectorType.Tpm or KeyProtectorType.TpmPin
        or KeyProtectorType.TpmStartupKey or KeyProtectorType.TpmPinStartupKey);
    public bool HasRecoveryPassword => Protectors.Any(p => p.Type == KeyProtectorType.RecoveryPassword);
    public bool IsConverting => Conversion is BitLockerConversion.EncryptionInProgress or BitLockerConversion.DecryptionInProgress;
    public bool IsDecrypted => Conversion == BitLockerConversion.FullyDecrypted;
    /// <summary>Encrypted, with protectors, but protection switched off.</summary>
    public bool IsSuspended => !IsDecrypted && Protection == BitLockerProtection.Off && Protectors.Count > 0;
}

/// <summary>Reads and changes BitLocker; the BitLocker tab and the recovery dialog work through it.</summary>
public interface IBitLockerBackend
{
    bool CanManage { get; }
    IReadOnlyList<BitLockerVolume> Read();
    ShellBitLockerStatus ReadShellStatus(string driveLetter);
    void Enable(string deviceId, string? passphrase);
    void Suspend(string deviceId);
    void Resume(string deviceId);
    void Decrypt(string deviceId);
    void AddTpm(string deviceId);
    void RemoveProtector(string deviceId, string protectorId);
    bool CanAutoUnlock();
    /// <summary>Adds a recovery password and returns the new protector's id.</summary>
    string AddRecoveryPassword(string deviceId);
    RecoverySecret ReadRecoveryPassword(string deviceId, string protectorId);
}
