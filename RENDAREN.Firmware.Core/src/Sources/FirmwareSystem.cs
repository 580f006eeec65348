/*
 * Reads this machine's firmware identity through the Windows firmware table functions, and outside
 * Windows returns snapshots with every field null. WindowsFirmwareDataSource asks GetFirmwareType
 * for the firmware type, then has Smbios.Decode walk the raw SMBIOS table for the BIOS and system
 * strings. WindowsFirmwareTables wraps the native calls, each of which is made once to learn the
 * size and once to fill a buffer. WindowsFirmwareSurvey combines identity, the ACPI table list,
 * FIRM and RSMB sizes and a fixed set of UEFI global variables into one result on a worker thread.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>SMBIOS type 0 and 1 identity and the firmware type; null where the source could not tell.</summary>
public sealed record FirmwareSystemSnapshot(string? FirmwareType, string? BiosVendor, string? BiosVersion, string? BiosReleaseDate,
    string? SystemManufacturer, string? SystemProductName)
{
    /// <summary>
    /// Every field is null; callers fill in what they learn with "with" expressions.
    /// </summary>
    public static readonly FirmwareSystemSnapshot NotAvailable = new(null, null, null, null, null, null);
}

public interface IFirmwareDataSource
{
    string Name { get; }
    Task<FirmwareSystemSnapshot> ReadSystemSnapshotAsync();
}

/// <summary>GetFirmwareType and the raw SMBIOS table (RSMB) of Windows; off Windows nothing is available.</summary>
public class WindowsFirmwareDataSource : IFirmwareDataSource
{
    public virtual string Name => OperatingSystem.IsWindows() ? "Windows firmware tables" : "Windows firmware tables (not available on this system)";

    public Task<FirmwareSystemSnapshot> ReadSystemSnapshotAsync() => Task.FromResult(Read());

    internal static FirmwareSystemSnapshot Read()
    {
        if (!OperatingSystem.IsWindows()) return FirmwareSystemSnapshot.NotAvailable;
        // GetFirmwareType reports 1 for BIOS and 2 for UEFI, and any other value becomes
        // "Unknown". A failed call leaves the type null.
        string? type = WindowsFirmwareTables.Native.GetFirmwareType(out var value) ? value switch { 1 => "BIOS", 2 => "UEFI", _ => "Unknown" } : null;
        var table = WindowsFirmwareTables.Read("RSMB", 0);
        // The firmware type is kept even when the SMBIOS table cannot be read.
        return table.Available ? Smbios.Decode(table.Data) with { FirmwareType = type } : FirmwareSystemSnapshot.NotAvailable with { FirmwareType = type };
    }
}

/// <summary>The firmware of the machine this runs on (the Windows tables; not available elsewhere).</summary>
public sealed class LocalFirmwareDataSource : WindowsFirmwareDataSource
{
    public override string Name => OperatingSystem.IsWindows() ? "Local firmware" : "Local firmware (not available on this system)";
}

internal static class Smbios
{
    /// <summary>RawSMBIOSData (8-byte header) then structures: type, length, handle, formatted area, strings ending in a double NUL.</summary>
    public static FirmwareSystemSnapshot Decode(byte[] raw)
    {
        var result = FirmwareSystemSnapshot.NotAvailable;
        // Parsing starts at offset 8, past the RawSMBIOSData header, and needs at least the 4-byte
        // structure header at each step.
        for (var o = 8; o + 4 <= raw.Length;)
        {
            int type = raw[o], length = raw[o + 1];
            // A formatted area shorter than its own 4-byte header, or one running past the buffer,
            // ends decoding and keeps what was found so far.
            if (length < 4 || o + length > raw.Length) break;
            var strings = new List<string>();
            // Strings start right after the formatted area, and each runs to its NUL. An empty
            // string, that is a NUL at s, ends the set, leaving s on the final NUL of the
            // terminating pair.
            var s = o + length;
            while (s < raw.Length && raw[s] != 0)
            {
                var end = Array.IndexOf(raw, (byte)0, s);
                if (end < 0) end = raw.Length;
                strings.Add(Encoding.ASCII.GetString(raw, s, end - s).Trim());
                s = end + 1;
            }
            // A string field holds a 1-based index into the strings. Zero, an index past the
            // strings, or an offset past this structure's length gives null, so an index byte of 2
            // with strings ["A", "B"] yields "B".
            string? Text(int at) => at < length && raw[o + at] is > 0 and var i && i <= strings.Count ? strings[i - 1] : null;
            // A later structure of the same type overwrites the earlier values.
            if (type == 0) result = result with { BiosVendor = Text(4), BiosVersion = Text(5), BiosReleaseDate = Text(8) };
            if (type == 1) result = result with { SystemManufacturer = Text(4), SystemProductName = Text(5) };
            if (type == 127) break;
            // With strings, s sits on the terminating NUL, so +1 moves past it. Without strings,
            // the set is two NULs at o+length, so +2. For example, length 24 followed by 10 bytes
            // of strings moves o to o+35.
            o = Math.Max(s, o + length) + (strings.Count == 0 ? 2 : 1);
        }
        return result;
    }
}

public sealed record FirmwareTableList(IReadOnlyList<uint> TableIds, int NativeError);

public sealed record FirmwareTableData(bool Available, int NativeError, byte[] Data);

public sealed record AcpiTableHeader(string Signature, int Length, byte Revision, string OemId, string OemTableId);

/// <summary>EnumSystemFirmwareTables / GetSystemFirmwareTable for the ACPI, RSMB and FIRM providers; off Windows ERROR_NOT_SUPPORTED.</summary>
public static class WindowsFirmwareTables
{
    /// <summary>
    /// Packs the provider name's characters big-endian into an integer, so "RSMB" becomes
    /// 0x52534D42.
    /// </summary>
    private static uint Provider(string name) => (uint)name.Aggregate(0, (value, c) => value << 8 | c);

    /// <summary>
    /// The id's bytes in memory order become four ASCII characters, which is how ACPI ids are
    /// compared with signatures such as "TPM2" in the survey.
    /// </summary>
    public static string FormatTableId(uint id) => Encoding.ASCII.GetString(BitConverter.GetBytes(id));

    public static string DescribeError(int error) => WindowsUefiRuntime.DescribeError(error);

    public static FirmwareTableList Enumerate(string provider)
    {
        if (!OperatingSystem.IsWindows()) return new([], WindowsUefiRuntime.ErrorNotSupported);
        // A call with no buffer returns the required size. Zero means failure, and the last Win32
        // error is captured right away.
        var size = Native.EnumSystemFirmwareTables(Provider(provider), null, 0);
        if (size == 0) return new([], Marshal.GetLastWin32Error());
        var buffer = new byte[size];
        size = Native.EnumSystemFirmwareTables(Provider(provider), buffer, size);
        // Each table id takes 4 bytes of the buffer, so a 12-byte result yields three ids.
        return size == 0 ? new([], Marshal.GetLastWin32Error())
            : new([.. Enumerable.Range(0, (int)size / 4).Select(i => BitConverter.ToUInt32(buffer, i * 4))], 0);
    }

    public static FirmwareTableData Read(string provider, uint id)
    {
        if (!OperatingSystem.IsWindows()) return new(false, WindowsUefiRuntime.ErrorNotSupported, []);
        var size = Native.GetSystemFirmwareTable(Provider(provider), id, null, 0);
        if (size == 0) return new(false, Marshal.GetLastWin32Error(), []);
        var buffer = new byte[size];
        size = Native.GetSystemFirmwareTable(Provider(provider), id, buffer, size);
        // Only the byte count returned by the second call is kept.
        return size == 0 ? new(false, Marshal.GetLastWin32Error(), []) : new(true, 0, buffer.AsSpan(0, (int)size).ToArray());
    }

    /// <summary>The 36-byte ACPI description header.</summary>
    public static AcpiTableHeader DecodeAcpiHeader(byte[] data) => data.Length < 36
        ? throw new InvalidDataException($"ACPI table of {data.Length} bytes is shorter than its header.")
        : new(Encoding.ASCII.GetString(data, 0, 4), BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)), data[8],
            Encoding.ASCII.GetString(data, 10, 6).TrimEnd('\0', ' '), Encoding.ASCII.GetString(data, 16, 8).TrimEnd('\0', ' '));

    internal static class Native
    {
        /// <summary>
        /// SetLastError makes the native error available to Marshal.GetLastWin32Error right after
        /// each call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint EnumSystemFirmwareTables(uint provider, byte[]? buffer, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFirmwareType(out int type);
    }
}

public sealed record WindowsFirmwareSurveyResult(FirmwareSystemSnapshot System, bool UefiRuntimeAvailable, int RawSmbiosBytes, int LegacyFirmwareTableCount,
    bool HasTpm2AcpiTable, IReadOnlyList<UefiVariableReadResult> UefiVariables, IReadOnlyList<string> AcpiTables);

/// <summary>Identity, SMBIOS, ACPI and the UEFI global variables of this machine in one pass (not available off Windows).</summary>
public static class WindowsFirmwareSurvey
{
    /// <summary>
    /// Names of the UEFI global variables the survey tries to read.
    /// </summary>
    private static readonly string[] GlobalVariables = ["SecureBoot", "SetupMode", "BootCurrent", "BootNext", "BootOrder", "Timeout", "OsIndicationsSupported"];

    public static Task<WindowsFirmwareSurveyResult> CaptureAsync(CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var system = WindowsFirmwareDataSource.Read();
        // The privilege has to be enabled before variables are read; without it no variables are
        // attempted.
        var runtime = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege().Enabled;
        var acpi = WindowsFirmwareTables.Enumerate("ACPI").TableIds.Select(WindowsFirmwareTables.FormatTableId).ToArray();
        // Cancellation is checked once here, before the variable reads; the token passed to
        // Task.Run only prevents a start that has not yet happened.
        cancellationToken.ThrowIfCancellationRequested();
        var variables = runtime
            ? GlobalVariables.Select(x => WindowsUefiRuntime.TryReadVariable(x, UefiBootManagerOwnership.GlobalVariable, 65536)).ToArray()
            : [];
        // The UEFI runtime counts as available only when the privilege was enabled and at least
        // one variable was read. An unreadable SMBIOS table reports 0 bytes, because Read returns
        // an empty array on failure.
        return new WindowsFirmwareSurveyResult(system, runtime && variables.Any(x => x.Available), WindowsFirmwareTables.Read("RSMB", 0).Data.Length,
            WindowsFirmwareTables.Enumerate("FIRM").TableIds.Count, acpi.Contains("TPM2"), variables, acpi);
    }, cancellationToken);
}
