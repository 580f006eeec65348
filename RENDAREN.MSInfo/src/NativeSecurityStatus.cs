/*
 * Reads the kernel DMA protection state through a native system-information query. It turns the
 * raw status, returned length and single result byte into a display value plus optional error
 * text.
 */
using System;
using System.Runtime.InteropServices;

namespace RENDAREN.MSInfo;

internal static class NativeSecurityStatus
{
    [DllImport("ntdll.dll", ExactSpelling = true)]
    private static extern int NtQuerySystemInformation(
        uint informationClass, [Out] byte[] information, uint informationLength,
        out uint returnLength);

    internal static (string Value, string Error) ReadKernelDmaProtection()
    {
        try
        {
            // The buffer is prefilled with 255 so that if the call leaves it unwritten, the
            // decoder reports an unknown format rather than Off.
            var information = new byte[1] { byte.MaxValue };
            int status = NtQuerySystemInformation(
                202u, information, 1u, out uint length);
            return DecodeDmaProtection(status, length, information[0]);
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
            // Only a missing library or export is caught here, reported as not available with the
            // exception message; other exceptions propagate.
            return (Strings.NotAvailable, Strings.KernelDMAProtection + ": " + exception.Message);
        }
    }

    internal static (string Value, string Error) DecodeDmaProtection(
        int status, uint length, byte enabled)
    {
        // Negative NTSTATUS values are failures. After that, only a one-byte reply of 0 or 1 is
        // accepted; for example, length 1 with byte 1 gives On with a null error.
        if (status < 0)
            return (Strings.NotAvailable, Strings.KernelDMAProtection + ": " +
                string.Format(Strings.NativeQueryFailed, status));
        if (length != 1u || enabled > 1)
            return (Strings.NotAvailable, Strings.KernelDMAProtection + ": " +
                Strings.NativeQueryUnknownFormat);
        return (enabled == 1 ? Strings.On : Strings.Off, null);
    }
}
