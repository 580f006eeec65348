using System.Management;
using System.Security.Principal;

namespace RENDAREN.Storage.BitLocker;

/// <summary>
/// BitLocker through WMI (Win32_EncryptableVolume). Managing needs an administrator on Windows;
/// elsewhere BitLocker is not available: nobody may manage it and no volume is listed.
/// </summary>
public sealed class WmiBitLockerBackend : IBitLockerBackend
{
    const string Scope = @"root\CIMV2\Security\MicrosoftVolumeEncryption";

    public bool CanManage => OperatingSystem.IsWindows() && IsAdministrator();

    static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public IReadOnlyList<BitLockerVolume> Read()
    {
        if (!OperatingSystem.IsWindows()) return [];
        return Volumes().Select(v => { using (v) return ReadVolume(v); }).ToList();
    }

    public ShellBitLockerStatus ReadShellStatus(string driveLetter) => ShellBitLocker.Read(driveLetter);

    public void Enable(string deviceId, string? passphrase)
    {
        using var v = Volume(deviceId);
        var volume = ReadVolume(v);
        if (passphrase is not null)
            Call(v, "ProtectKeyWithPassphrase", ("FriendlyName", null), ("Passphrase", passphrase));
        else if (volume.VolumeType == BitLockerVolumeType.OperatingSystem && !volume.HasTpm)
            Call(v, "ProtectKeyWithTPM", ("FriendlyName", null));
        else if (volume.VolumeType != BitLockerVolumeType.OperatingSystem
                 && !volume.Protectors.Any(p => p.Type is KeyProtectorType.ExternalKey or KeyProtectorType.Passphrase))
            Call(v, "EnableAutoUnlock", ("VolumeKeyProtectorID", Call(v, "ProtectKeyWithExternalKey", ("FriendlyName", null))["VolumeKeyProtectorID"]));
        if (!volume.HasRecoveryPassword) Call(v, "ProtectKeyWithNumericalPassword");
        Call(v, "Encrypt");
    }

    public void Suspend(string deviceId) => Run(deviceId, "DisableKeyProtectors");
    public void Resume(string deviceId) => Run(deviceId, "EnableKeyProtectors");
    public void Decrypt(string deviceId) => Run(deviceId, "Decrypt");
    public void AddTpm(string deviceId) => Run(deviceId, "ProtectKeyWithTPM");
    public void RemoveProtector(string deviceId, string protectorId) => Run(deviceId, "DeleteKeyProtector", ("VolumeKeyProtectorID", protectorId));

    /// <summary>A data volume can unlock itself once the operating system volume is protected.</summary>
    public bool CanAutoUnlock() => Read().Any(v => v.VolumeType == BitLockerVolumeType.OperatingSystem && v.Protection == BitLockerProtection.On);

    public string AddRecoveryPassword(string deviceId) =>
        (string)Run(deviceId, "ProtectKeyWithNumericalPassword")["VolumeKeyProtectorID"];

    public RecoverySecret ReadRecoveryPassword(string deviceId, string protectorId) =>
        new(protectorId, ((string)Run(deviceId, "GetKeyProtectorNumericalPassword", ("VolumeKeyProtectorID", protectorId))["NumericalPassword"]).AsSpan());

    static IEnumerable<ManagementObject> Volumes()
    {
        using var volumes = new ManagementClass(Scope, "Win32_EncryptableVolume", null);
        return volumes.GetInstances().Cast<ManagementObject>().ToList();
    }

    static ManagementObject Volume(string deviceId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var all = Volumes().ToList();
        foreach (var other in all.Where(v => (string)v["DeviceID"] != deviceId)) other.Dispose();
        return all.FirstOrDefault(v => (string)v["DeviceID"] == deviceId) ?? throw new InvalidOperationException(BitLockerTexts.VolumeGone);
    }

    static ManagementBaseObject Run(string deviceId, string method, params (string Name, object? Value)[] arguments)
    {
        using var v = Volume(deviceId);
        return Call(v, method, arguments);
    }

    static BitLockerVolume ReadVolume(ManagementObject v)
    {
        var conversion = Call(v, "GetConversionStatus");
        var type = (BitLockerVolumeType)Convert.ToInt32(v["VolumeType"] ?? 0);
        bool? autoUnlock = null;
        if (type != BitLockerVolumeType.OperatingSystem)
            try { autoUnlock = (bool)Call(v, "IsAutoUnlockEnabled")["IsAutoUnlockEnabled"]; }
            catch (BitLockerException) { }
        var ids = Call(v, "GetKeyProtectors")["VolumeKeyProtectorID"] as string[] ?? [];
        return new((string)v["DeviceID"], v["DriveLetter"] as string,
            (BitLockerConversion)Convert.ToInt32(conversion["ConversionStatus"]),
            (BitLockerProtection)Convert.ToInt32(v["ProtectionStatus"]),
            (BitLockerLock)Convert.ToInt32(Call(v, "GetLockStatus")["LockStatus"]),
            type, Convert.ToInt32(Call(v, "GetEncryptionMethod")["EncryptionMethod"]),
            Convert.ToInt32(conversion["EncryptionPercentage"]), autoUnlock,
            ids.Select(id => new KeyProtector(id, (KeyProtectorType)Convert.ToInt32(
                Call(v, "GetKeyProtectorType", ("VolumeKeyProtectorID", id))["KeyProtectorType"]))).ToList());
    }

    /// <summary>Calls a method of the volume; a nonzero ReturnValue becomes a BitLockerException.</summary>
    static ManagementBaseObject Call(ManagementObject v, string method, params (string Name, object? Value)[] arguments)
    {
        using var input = arguments.Length == 0 ? null : v.GetMethodParameters(method);
        foreach (var (name, value) in arguments) input![name] = value;
        var output = v.InvokeMethod(method, input, null);
        var code = Convert.ToUInt32(output["ReturnValue"]);
        if (code != 0) throw new BitLockerException(method, code, BitLockerTexts.CallFailed(method, code));
        return output;
    }
}
