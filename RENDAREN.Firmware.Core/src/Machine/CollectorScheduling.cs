/*
 * Arranges a one-time boot into the HII collector and later gathers what it wrote. Schedule reads
 * BootCurrent and its Boot#### option to find the partition the machine boots from. It copies the
 * collector and optional companion files to the EFI system partition, writes a new Boot#### on
 * that partition and points BootNext at it. CollectLatest mounts the same partition and copies the
 * collector's out folder into a capture directory. Between the two calls, the state store keeps
 * the boot number and a timestamp in a JSON file.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

public sealed record CollectorBootScheduleRequest(string CollectorPath, string? RouteAgentPath = null, string? PlanJsonPath = null,
    string? PlanBinaryPath = null, bool ResumeFastBoot = true);

public sealed record CollectorBootScheduleResult(ushort BootNumber, IReadOnlyList<string> Steps);

public sealed record CollectorCaptureResult(bool Complete, string? ExportPath, string? Status, string OutputDirectory);

/// <summary>
/// Schedules the HII collector (and the route agent with its plan) for one boot: copies them to \EFI\RENDAREN on the EFI system partition,
/// adds a Boot#### on the partition the current boot option uses, and sets BootNext. Windows only (mountvol and the firmware-variable API).
/// </summary>
public static class WindowsCollectorBootScheduler
{
    private const string Folder = @"EFI\RENDAREN";

    public static CollectorBootScheduleResult Schedule(CollectorBootScheduleRequest request)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Scheduling the collector needs the Windows UEFI runtime.");
        if (!File.Exists(request.CollectorPath)) throw new FileNotFoundException("Collector not found.", request.CollectorPath);
        // Reading and writing firmware variables on Windows needs the system-environment
        // privilege. It is enabled first so that a refusal stops the call before anything is read
        // or copied.
        var privilege = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
        if (!privilege.Enabled) throw new UnauthorizedAccessException($"{privilege.Name}: {WindowsUefiRuntime.DescribeError(privilege.NativeError)}");
        var access = new WindowsUefiVariableAccess();
        var global = UefiGlobalSettings.GlobalVariable;
        byte[] Read(string name) => access.Read(name, global) is { Available: true, Data: { } d } ? d : throw new InvalidOperationException($"{name} is not readable.");
        var current = UefiBootVariableDecoder.DecodeUInt16(Read("BootCurrent"), "BootCurrent");
        var option = UefiBootVariableDecoder.DecodeBootOption(current, Read($"Boot{current:X4}"));
        // Only the device path up to the HD() node is reused, so the new option points at the same
        // partition as the current boot.
        var partition = PartitionPrefix(option.DevicePath) ?? throw new InvalidDataException($"Boot{current:X4} does not start on a hard-disk partition.");
        var steps = new List<string>();

        WithEsp(esp =>
        {
            var target = Path.Combine(esp, Folder);
            Directory.CreateDirectory(target);
            // Null optional paths are dropped and existing copies are overwritten. The files are
            // copied before any variable is written, so the new option is created only after its
            // file is in place.
            foreach (var file in new[] { request.CollectorPath, request.RouteAgentPath, request.PlanJsonPath, request.PlanBinaryPath }.OfType<string>())
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                steps.Add($"Copied {Path.GetFileName(file)} to \\{Folder}.");
            }
        });

        var order = UefiBootVariableDecoder.DecodeBootOrder(Read("BootOrder"));
        // Takes the first number from 0x2000 to 0x2FFF that is neither in BootOrder nor already
        // defined. If none is free, First throws.
        var number = Enumerable.Range(0x2000, 0x1000).Select(x => (ushort)x)
            .First(x => !order.Contains(x) && !access.Read($"Boot{x:X4}", global).Available);
        var file = Encoding.Unicode.GetBytes($@"\{Folder}\{Path.GetFileName(request.CollectorPath)}" + "\0");
        // Builds a media file-path node (type 4, subtype 4) whose length is its 4-byte header plus
        // the NUL-terminated UTF-16 path, followed by the end node (0x7F, 0xFF, length 4). A
        // 19-character path plus its NUL gives 40 bytes of text and a node length of 44.
        byte[] path = [.. partition, 4, 4, .. BitConverter.GetBytes((ushort)(file.Length + 4)), .. file, 0x7F, 0xFF, 4, 0];
        var description = Encoding.Unicode.GetBytes("RENDAREN HII collector\0");
        // This is the EFI_LOAD_OPTION layout: attributes 1 (active), the file-path list length,
        // the NUL-terminated UTF-16 description, then the path.
        byte[] load = [.. BitConverter.GetBytes(1u), .. BitConverter.GetBytes((ushort)path.Length), .. description, .. path];
        // Attributes 7 make the variable non-volatile with boot-service and runtime access. The
        // option is not added to BootOrder; BootNext makes the firmware take it on the next boot
        // only.
        Check(access.Write($"Boot{number:X4}", global, load, 7), $"Boot{number:X4}");
        steps.Add($"Created Boot{number:X4} for {Path.GetFileName(request.CollectorPath)}.");
        Check(access.Write("BootNext", global, BitConverter.GetBytes(number), 7), "BootNext");
        steps.Add($"BootNext = Boot{number:X4} (one boot).");
        return new CollectorBootScheduleResult(number, steps);
    }

    /// <summary>Copies the newest complete collector output (\EFI\RENDAREN\out) into <paramref name="captureDirectory"/>; null when none is there.</summary>
    public static CollectorCaptureResult? CollectLatest(string captureDirectory)
    {
        if (!OperatingSystem.IsWindows()) return null;
        CollectorCaptureResult? result = null;
        WithEsp(esp =>
        {
            var output = Path.Combine(esp, Folder, "out");
            if (!Directory.Exists(output)) return;
            Directory.CreateDirectory(captureDirectory);
            foreach (var file in Directory.GetFiles(output)) File.Copy(file, Path.Combine(captureDirectory, Path.GetFileName(file)), true);
            var status = Path.Combine(captureDirectory, "status.txt");
            var export = Path.Combine(captureDirectory, "hii-export.bin");
            var text = File.Exists(status) ? File.ReadAllText(status).Trim() : null;
            // Complete needs hii-export.bin, and if status.txt is present it must start with OK in
            // any letter case.
            result = new CollectorCaptureResult(File.Exists(export) && (text is null || text.StartsWith("OK", StringComparison.OrdinalIgnoreCase)),
                File.Exists(export) ? export : null, text, captureDirectory);
        });
        return result;
    }

    /// <summary>The device-path nodes up to and including the first HD() node.</summary>
    private static byte[]? PartitionPrefix(byte[] path)
    {
        for (var offset = 0; offset + 4 <= path.Length;)
        {
            var length = BinaryPrimitives.ReadUInt16LittleEndian(path.AsSpan(offset + 2));
            // A node shorter than its own 4-byte header, or the end node, ends the search with no
            // partition.
            if (length < 4 || path[offset] == 0x7F) return null;
            offset += length;
            // Type 4 subtype 1 is the hard-drive media node, and the returned prefix includes it.
            if (path[offset - length] == 4 && path[offset - length + 1] == 1) return path.AsSpan(0, offset).ToArray();
        }
        return null;
    }

    private static void Check(UefiVariableWriteResult result, string name)
    {
        if (!result.Success) throw new IOException($"{name}: {WindowsUefiRuntime.DescribeError(result.NativeError)}");
    }

    private static void WithEsp(Action<string> action)
    {
        // Tries Z: down to P: and takes the first letter with no root directory. If all of them
        // are in use, First throws.
        var letter = "ZYXWVUTSRQP".Select(x => $"{x}:").First(x => !Directory.Exists(x + "\\"));
        Run("mountvol", $"{letter} /S");
        // Unmounting in finally frees the letter even when the action throws.
        try { action(letter + "\\"); }
        finally { Run("mountvol", $"{letter} /D"); }
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true })
            ?? throw new IOException($"{file} did not start.");
        process.WaitForExit();
        // A non-zero exit from mountvol becomes an IOException; on mount, that stops WithEsp
        // before the action runs.
        if (process.ExitCode != 0) throw new IOException($"{file} {arguments} failed ({process.ExitCode}).");
    }
}

public sealed record CollectorDiscoveryReturnState(ushort BootNumber, DateTimeOffset CreatedUtc);

/// <summary>Remembers across the restart that a live discovery was scheduled, and where its capture goes.</summary>
public static class CollectorDiscoveryReturnStateStore
{
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Firmware");
    private static string StatePath => Path.Combine(Root, "collector-return.json");

    /// <summary>
    /// The Unix-seconds round trip drops sub-second precision, leaving the same whole-second time
    /// the capture folder name shows.
    /// </summary>
    public static CollectorDiscoveryReturnState Create(ushort bootNumber) =>
        new(bootNumber, DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()));

    public static CollectorDiscoveryReturnState? TryRead()
    {
        // A missing file or unparsable JSON means no pending discovery. Other I/O errors
        // propagate.
        try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<CollectorDiscoveryReturnState>(File.ReadAllText(StatePath)) : null; }
        catch (JsonException) { return null; }
    }

    public static void Remember(CollectorDiscoveryReturnState state)
    {
        Directory.CreateDirectory(Root);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
    }

    public static void Clear()
    {
        if (File.Exists(StatePath)) File.Delete(StatePath);
    }

    /// <summary>
    /// The name combines the creation time and the boot number. The time is UTC because Create
    /// builds it from Unix seconds. Boot number 0x2000 gives a name ending in -Boot2000.
    /// </summary>
    public static string GetCaptureDirectory(CollectorDiscoveryReturnState state) =>
        Path.Combine(Root, "captures", $"{state.CreatedUtc:yyyyMMdd-HHmmss}-Boot{state.BootNumber:X4}");
}
