/*
 * Reads two yes/no properties of a numbered physical disk by opening its device path and sending
 * one storage property query per value. A failed open, a thrown exception or a too-short reply
 * becomes null instead of an error, so callers must treat null as unknown.
 */
using System.ComponentModel; using System.Diagnostics; using System.IO.Pipes;
using System.Management; using System.Runtime.InteropServices; using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

internal static class StorageDeviceProperties
{
    private const uint IoctlStorageQueryProperty = 0x002D1400;
    private const uint GenericRead = 0;
    private const uint ShareRead = 1;
    private const uint ShareWrite = 2;
    private const int OpenExisting = 3;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security,
                                                    int creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, byte[] input, int inputSize,
                                               byte[] output, int outputSize, out int returned, IntPtr overlapped);

    public static (bool? HardwareSeekPenalty, bool? TrimEnabled) TryRead(int number)
    {
        try
        {
            // Number 2 opens \\.\PhysicalDrive2; read and write sharing avoid blocking other users
            // of the disk, and the handle is disposed on return.
            using var device = CreateFile(@"\\.\PhysicalDrive" + number, GenericRead, ShareRead | ShareWrite,
                                          IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
            if (device.IsInvalid) return (null, null);
            // The first query fills HardwareSeekPenalty and the second fills TrimEnabled; each can
            // be null independently.
            return (QueryBoolDescriptor(device, 7), QueryBoolDescriptor(device, 8));
        }
        catch { return (null, null); }
    }

    private static bool? QueryBoolDescriptor(SafeFileHandle handle, int propertyId)
    {
        // The property id occupies the first four bytes; the remaining eight bytes stay zero.
        var query = new byte[12];
        BitConverter.GetBytes(propertyId).CopyTo(query, 0);
        var output = new byte[32];
        // The flag is read at offset 8, so fewer than nine returned bytes gives null rather than
        // reading stale zeros.
        if (!DeviceIoControl(handle, IoctlStorageQueryProperty, query, query.Length,
                             output, output.Length, out int returned, IntPtr.Zero) || returned < 9)
            return null;
        return output[8] != 0;
    }
}
