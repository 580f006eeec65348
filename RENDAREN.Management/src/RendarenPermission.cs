using System.Collections.Generic;
using System.Linq;

namespace RENDAREN.Management
{
    /// <summary>
    /// The permission names the program uses: the locks a management policy restricts.
    /// </summary>
    public static class RendarenPermission
    {
        public const string FirmwareWrite = "firmware.write";
        public const string BootWrite = "boot.write";
        public const string StorageWrite = "storage.write";
        public const string StorageBitLocker = "storage.bitlocker";
        public const string NetworkWrite = "network.write";
        public const string WindowsWrite = "windows.write";
        public const string WinGetWrite = "winget.write";
        public const string UpdateWrite = "windowsupdate.write";
        public const string AdminWrite = "admin.write";
        public const string UsbWrite = "usb.write";
        public const string BluetoothWrite = "bluetooth.write";
        public const string MmcWrite = "mmc.write";
        public const string ShellWrite = "shell.write";

        public static string Module(string moduleId) => "module:" + moduleId;

        public static string Tool(string toolId) => "tool:" + toolId;

        public static IReadOnlyList<string> Writes { get; } = new[]
        {
            FirmwareWrite, BootWrite, StorageWrite, StorageBitLocker, NetworkWrite, WindowsWrite,
            WinGetWrite, UpdateWrite, AdminWrite, UsbWrite, BluetoothWrite, MmcWrite, ShellWrite,
        };

        /// <summary>
        /// Whether a permission is locked by a status: nothing is while unmanaged, everything is
        /// while the service is unavailable; modules and tools follow their locked lists, and any
        /// other name is locked unless a free grant covers it.
        /// </summary>
        public static bool IsLocked(this ManagementStatus status, string permission)
        {
            if (!status.Managed)
                return false;
            if (status.Unavailable)
                return true;
            if (permission.StartsWith("module:", System.StringComparison.OrdinalIgnoreCase))
                return status.LockedModules.Contains(permission["module:".Length..], System.StringComparer.OrdinalIgnoreCase);
            if (permission.StartsWith("tool:", System.StringComparison.OrdinalIgnoreCase))
                return status.LockedTools.Contains(permission["tool:".Length..], System.StringComparer.OrdinalIgnoreCase);
            return !status.FreeWrites.Any(free => Covers(free, permission));
        }

        /// <summary>Whether a free grant's name reaches a permission: the name itself, or - with
        /// a trailing ".*" - every name that starts with the part before the "*".</summary>
        private static bool Covers(string free, string permission)
        {
            if (!free.EndsWith(".*", System.StringComparison.Ordinal))
                return string.Equals(free, permission, System.StringComparison.OrdinalIgnoreCase);
            return permission.StartsWith(free[..^1], System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
