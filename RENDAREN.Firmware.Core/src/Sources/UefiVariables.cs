/*
 * Gives access to EFI variables through IUefiVariableAccess, with a Windows implementation over
 * the kernel32 firmware-environment functions and UefiVariableProbe as a per-name cache in front
 * of it. Failures come back as Win32 error codes in result records instead of exceptions. Off
 * Windows, every runtime call answers ErrorNotSupported. UefiBootManagerOwnership tells which
 * global variables IUefiBootManagerMutation covers.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RENDAREN.Firmware.Core.Sources;

public sealed record UefiVariableReadResult(string Name, Guid VendorGuid, bool Available, int NativeError, byte[]? Data, uint? Attributes)
{
    public string Describe() => Available
        ? $"{Data?.Length ?? 0} bytes, attributes 0x{Attributes.GetValueOrDefault():X8}"
        : $"not available (error {NativeError}: {WindowsUefiRuntime.DescribeError(NativeError)})";
}

public sealed record UefiVariableWriteResult(string Name, Guid VendorGuid, bool Success, int NativeError);

public interface IUefiVariableAccess
{
    UefiVariableReadResult Read(string name, Guid vendorGuid);
    UefiVariableWriteResult Write(string name, Guid vendorGuid, byte[] data, uint attributes);
    UefiVariableWriteResult Delete(string name, Guid vendorGuid, uint attributes);
}

/// <summary>Writes of the variables the OS boot manager owns (BootOrder, BootNext), done through the boot manager instead of the runtime.</summary>
public interface IUefiBootManagerMutation
{
    UefiVariableWriteResult Write(string name, Guid vendorGuid, byte[] data, uint attributes);
    UefiVariableWriteResult Delete(string name, Guid vendorGuid, uint attributes);
}

public static class UefiBootManagerOwnership
{
    public static readonly Guid GlobalVariable = new("8BE4DF61-93CA-11D2-AA0D-00E098032B8C");

    /// <summary>
    /// True only under the global-variable GUID and only for exactly BootOrder or BootNext, matched
    /// case-sensitively.
    /// </summary>
    public static bool Owns(string name, Guid vendorGuid) =>
        vendorGuid == GlobalVariable && name is "BootOrder" or "BootNext";
}

/// <summary>Reads variables once per name and remembers the answer (a missing runtime answers "not available").</summary>
public sealed class UefiVariableProbe(IUefiVariableAccess? access)
{
    /// <summary>
    /// Failed reads are cached too, so a variable reported missing stays missing until Forget.
    /// Names are keyed case-sensitively.
    /// </summary>
    private readonly Dictionary<(string, Guid), UefiVariableReadResult> _cache = [];

    public bool RuntimeAvailable => access is not null;

    public UefiVariableReadResult Get(string name, Guid vendorGuid)
    {
        // With no access, a synthetic not-supported result is built and cached like a real one.
        if (!_cache.TryGetValue((name, vendorGuid), out var result))
            _cache[(name, vendorGuid)] = result = access?.Read(name, vendorGuid)
                ?? new UefiVariableReadResult(name, vendorGuid, false, WindowsUefiRuntime.ErrorNotSupported, null, null);
        return result;
    }

    public void Forget(string name, Guid vendorGuid) => _cache.Remove((name, vendorGuid));
}

public sealed record WindowsPrivilegeResult(string Name, bool Enabled, int NativeError);

/// <summary>The Windows firmware-variable API (Get/SetFirmwareEnvironmentVariableEx). Off Windows every call answers ERROR_NOT_SUPPORTED.</summary>
public static class WindowsUefiRuntime
{
    public const int ErrorNotSupported = 50;
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// 0 reads as "success"; any other code uses the system's message text.
    /// </summary>
    public static string DescribeError(int error) => error == 0 ? "success" : new Win32Exception(error).Message;

    public static WindowsPrivilegeResult EnableSystemEnvironmentPrivilege()
    {
        const string name = "SeSystemEnvironmentPrivilege";
        if (!OperatingSystem.IsWindows()) return new(name, false, ErrorNotSupported);
        // The token is opened before the try, so the finally block closes only a handle that was
        // actually obtained.
        if (!Native.OpenProcessToken(Native.GetCurrentProcess(), 0x28, out var token)) return new(name, false, Marshal.GetLastWin32Error());
        try
        {
            var privileges = new Native.TokenPrivileges { Count = 1, Attributes = 2 };
            if (!Native.LookupPrivilegeValue(null, name, out privileges.Luid)
                || !Native.AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                return new(name, false, Marshal.GetLastWin32Error());
            // AdjustTokenPrivileges can return true without granting the privilege, so the last
            // error is read again and only 0 counts as enabled.
            var error = Marshal.GetLastWin32Error();
            return new(name, error == 0, error);
        }
        finally
        {
            Native.CloseHandle(token);
        }
    }

    public static UefiVariableReadResult TryReadVariable(string name, Guid vendorGuid, int maxSize)
    {
        if (!OperatingSystem.IsWindows()) return new(name, vendorGuid, false, ErrorNotSupported, null, null);
        // The buffer starts at the smaller of 4096 and maxSize and grows fourfold, capped at
        // maxSize. With the 1 MiB cap used by WindowsUefiVariableAccess, the sizes are 4096,
        // 16384, 65536, 262144 and 1048576.
        for (var size = Math.Min(4096, maxSize); ; size = Math.Min(size * 4, maxSize))
        {
            var buffer = new byte[size];
            // The GUID is passed in braced form, and a return of 0 means failure.
            var length = Native.GetFirmwareEnvironmentVariableEx(name, vendorGuid.ToString("B"), buffer, (uint)size, out var attributes);
            var error = length == 0 ? Marshal.GetLastWin32Error() : 0;
            // The result is copied down to the returned length.
            if (length != 0) return new(name, vendorGuid, true, 0, buffer.AsSpan(0, (int)length).ToArray(), attributes);
            // Only an insufficient-buffer error retries, and not once maxSize has been tried; any
            // other error ends the read.
            if (error != ErrorInsufficientBuffer || size >= maxSize) return new(name, vendorGuid, false, error, null, null);
        }
    }

    public static UefiVariableWriteResult TryWriteVariable(string name, Guid vendorGuid, byte[] data, uint attributes)
    {
        if (!OperatingSystem.IsWindows()) return new(name, vendorGuid, false, ErrorNotSupported);
        var ok = Native.SetFirmwareEnvironmentVariableEx(name, vendorGuid.ToString("B"), data, (uint)data.Length, attributes);
        return new(name, vendorGuid, ok, ok ? 0 : Marshal.GetLastWin32Error());
    }

    /// <summary>
    /// Deletion is a write of zero bytes.
    /// </summary>
    public static UefiVariableWriteResult TryDeleteVariable(string name, Guid vendorGuid, uint attributes) =>
        TryWriteVariable(name, vendorGuid, [], attributes);

    private static class Native
    {
        /// <summary>
        /// A TOKEN_PRIVILEGES holding one privilege entry, marshaled in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TokenPrivileges
        {
            public uint Count;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetFirmwareEnvironmentVariableExW")]
        public static extern uint GetFirmwareEnvironmentVariableEx(string name, string guid, byte[] buffer, uint size, out uint attributes);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SetFirmwareEnvironmentVariableExW")]
        public static extern bool SetFirmwareEnvironmentVariableEx(string name, string guid, byte[] value, uint size, uint attributes);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
        public static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, uint length, IntPtr previous, IntPtr returnLength);
    }
}

public sealed class WindowsUefiVariableAccess : IUefiVariableAccess
{
    /// <summary>
    /// Reads are capped at 1 MiB.
    /// </summary>
    public UefiVariableReadResult Read(string name, Guid vendorGuid) => WindowsUefiRuntime.TryReadVariable(name, vendorGuid, 1 << 20);

    public UefiVariableWriteResult Write(string name, Guid vendorGuid, byte[] data, uint attributes) =>
        WindowsUefiRuntime.TryWriteVariable(name, vendorGuid, data, attributes);

    public UefiVariableWriteResult Delete(string name, Guid vendorGuid, uint attributes) =>
        WindowsUefiRuntime.TryDeleteVariable(name, vendorGuid, attributes);
}
