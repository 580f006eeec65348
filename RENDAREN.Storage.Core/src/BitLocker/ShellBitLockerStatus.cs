using System.Runtime.InteropServices;

namespace RENDAREN.Storage.BitLocker;

/// <summary>
/// The BitLocker state of a volume as the Shell reports it.
/// </summary>
public readonly record struct ShellBitLockerStatus(ShellBitLockerState State, int? RawValue)
{
    /// <summary>
    /// Builds the status from the raw Shell value: 1 is on, 2 is off, 3 is encrypting,
    /// 4 is decrypting and 6 is locked. Everything else is Unknown.
    /// </summary>
    public static ShellBitLockerStatus FromRaw(int? raw) => raw switch
    {
        1 => new ShellBitLockerStatus(ShellBitLockerState.On, raw),
        2 => new ShellBitLockerStatus(ShellBitLockerState.Off, raw),
        3 => new ShellBitLockerStatus(ShellBitLockerState.Encrypting, raw),
        4 => new ShellBitLockerStatus(ShellBitLockerState.Decrypting, raw),
        6 => new ShellBitLockerStatus(ShellBitLockerState.Locked, raw),
        _ => new ShellBitLockerStatus(ShellBitLockerState.Unknown, raw)
    };
}

/// <summary>
/// Reads the per-volume BitLocker status through the Shell.
///
/// The volume is resolved by its drive letter in the Computer folder and asked for
/// System.Volume.BitLockerProtection.
/// </summary>
internal static class ShellBitLocker
{
    public static ShellBitLockerStatus Read(string driveLetter)
    {
        var path = driveLetter.TrimEnd('\\');
        if (path.Length != 2 || path[1] != ':' || !char.IsAsciiLetter(path[0]))
        {
            return new ShellBitLockerStatus(ShellBitLockerState.Unknown, null);
        }

        object? shell = null;
        try
        {
            shell = Activator.CreateInstance(
                Type.GetTypeFromProgID("Shell.Application") ??
                throw new InvalidOperationException());

            dynamic app = shell!;
            dynamic? folder = app.NameSpace(17);
            dynamic? item = folder?.ParseName(path);
            object? value = item?.ExtendedProperty("System.Volume.BitLockerProtection");

            var raw = value is null ? (int?)null : Convert.ToInt32(value);
            return ShellBitLockerStatus.FromRaw(raw);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or FormatException)
        {
            return new ShellBitLockerStatus(ShellBitLockerState.Unknown, null);
        }
        finally
        {
            if (shell is not null)
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
