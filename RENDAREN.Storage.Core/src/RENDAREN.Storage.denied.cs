/*
 * Reads a physical drive's predictive-failure flag and SMART attribute page through one device
 * control call, and picks a folder where a drive benchmark can write. TryRead opens the drive,
 * issues the request, and hands the 512-byte page to Parse. Parse decodes fixed twelve-byte
 * records and labels them through Name. Resolve tries the temporary folder chosen for the volumes
 * first and then each volume root, proving each candidate with a real write through CanWrite or an
 * injected check. The two halves share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

/// <summary>Drive health lookups go straight to the storage driver.</summary>
internal static class AtaSmartReader
{
  private const uint IoctlStoragePredictFailure = 0x002D_1100;
  private const uint ShareRead = 1, ShareWrite = 2;
  private const int OpenExisting = 3;

  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
    int creation, uint flags, nint template);

  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, EntryPoint = "DeviceIoControl")]
  private static extern bool DeviceIoControl(SafeFileHandle device, uint controlCode, byte[]? input,
    int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);

  /// <summary>Returns the drive-wide predictive-failure flag and one-byte SMART attributes, without inventing temperatures.</summary>
  public static (bool? Failing, IReadOnlyList<SmartAttribute> Attributes) TryRead(int number)
  {
    try {
      // Access zero opens the device for queries without data access, and shared read and write
      // lets others keep using the drive while it is asked; a drive that does not exist gives an
      // invalid handle rather than an exception.
      using var device = CreateFile($@"\\.\PhysicalDrive{number}", 0, ShareRead | ShareWrite, nint.Zero, OpenExisting, 0, nint.Zero);
      if (device.IsInvalid)
        return (null, Array.Empty<SmartAttribute>());

      var output = new byte[4 + 512]; // DWORD predict-fail flag followed by one 512-byte SMART page
      // Anything short of the full 516 bytes counts as no answer, so Parse never sees a partial
      // page; a nonzero first DWORD reports that the drive predicts failure.
      return DeviceIoControl(device, IoctlStoragePredictFailure, null, 0, output, output.Length, out var returned, nint.Zero)
          && returned == output.Length
        ? (BitConverter.ToUInt32(output, 0) != 0,
          Parse(output.AsSpan(4).ToArray()))
        : (null, Array.Empty<SmartAttribute>());
    } catch { return (null, Array.Empty<SmartAttribute>()); }
  }

  /// <summary>Twelve-byte SMART records after the two-byte version.</summary>
  private static IReadOnlyList<SmartAttribute> Parse(byte[] raw)
  {
    var list = new List<SmartAttribute>();
    // A page too short for thirty records gives an empty list instead of reading past its end; the
    // 512-byte page from TryRead always passes.
    if (raw.Length < 2 + 12 * 30)
      return list;

    // Thirty records start at offsets 2, 14, and so on up to 350, and the last one ends at byte
    // 361.
    for (int offset = 2; offset + 11 < 2 + 12 * 30; offset += 12) {
      var id = raw[offset];
      // Id zero marks an unused slot and is skipped, so the list may hold fewer than thirty
      // entries.
      if (id == 0) continue;
      var flags = raw[offset + 1];
      var value = raw[offset + 3];
      var worst = raw[offset + 4];
      ulong raw48 = 0;
      // The six raw bytes are little-endian, so bytes 28 00 00 00 00 00 give 40.
      for (int i = 0; i < 6; i++) raw48 |= (ulong)raw[offset + 5 + i] << (8 * i);
      // Bit 0 of the flags byte is passed as the boolean. For ids 190 and 194 the text shows the
      // low raw byte as degrees with the full raw value beside it, so raw 40 reads "40 °C (40)".
      // Every other id shows the raw number.
      list.Add(new SmartAttribute(id, Name(id), value, worst, 0, raw48,
        (flags & 1) != 0,
        id == 190 || id == 194
          ? $"{raw48 & 0xFF} °C ({raw48})"
          : raw48.ToString()));
    }
    return list;
  }

  private static string Name(byte id)
  {
    // Unknown ids still get a label, "Attribute 200" for id 200, so every parsed record can be
    // shown.
    return id switch {
      1 => "Raw Read Error Rate",
      3 => "Spin-Up Time",
      4 => "Start/Stop Count",
      5 => "Reallocated Sectors",
      7 => "Seek Error Rate",
      9 => "Power-On Hours",
      10 => "Spin Retry Count",
      12 => "Power Cycle Count",
      173 => "Wear Leveling",
      174 => "Unexpected Power Loss",
      177 => "Wear Leveling Count",
      179 => "Used Reserved Blocks",
      181 => "Program Fail Count",
      182 => "Erase Fail Count",
      183 => "Runtime Bad Blocks",
      184 => "End-to-End Error",
      187 => "Reported Uncorrectable Errors",
      188 => "Command Timeout",
      190 => "Temperature",
      194 => "Temperature",
      196 => "Reallocation Event Count",
      197 => "Current Pending Sector",
      198 => "Offline Uncorrectable Sector",
      199 => "UltraDMA CRC Error Count",
      202 => "Percentage Lifetime Used",
      231 => "SSD Life Left",
      233 => "Media Wearout Indicator",
      241 => "Total LBAs Written",
      242 => "Total LBAs Read",
      _ => $"Attribute {id}"
    };
  }
}

/// <summary>
/// Outcome of Resolve; Directory is set only together with Ready.
/// </summary>
internal sealed record BenchmarkDestination(BenchmarkAccessState State, string? Directory = null);

internal static class BenchmarkAccess
{
  internal static BenchmarkDestination Resolve(IEnumerable<string> volumes, bool elevated,
    string? temporaryPath = null, Func<string, bool>? canWrite = null)
  {
    // Volumes are materialized once because they are read twice, by TemporaryDirectoryFor and by
    // the fallback loop.
    var all = volumes.ToArray();
    canWrite ??= CanWrite;
    // The temporary folder is preferred, and a null result simply skips it.
    var target = StorageBenchmark.TemporaryDirectoryFor(all, temporaryPath);
    if (target != null && canWrite(target))
      return new(BenchmarkAccessState.Ready, target);
    // Volume roots are tried in the order given, and the first writable one wins.
    foreach (var volume in all)
      if (canWrite(volume)) return new(BenchmarkAccessState.Ready, volume);
    // With no writable place, an elevated caller gets NoWritableVolume, while an unelevated one
    // gets NeedsElevation.
    return new(elevated
      ? BenchmarkAccessState.NoWritableVolume
      : BenchmarkAccessState.NeedsElevation);
  }

  internal static bool CanWrite(string directory)
  {
    // A fresh GUID name keeps the probe from colliding with existing entries or with concurrent
    // probes.
    var probe = Path.Combine(directory, $"RENDAREN.Storage-probe-{Guid.NewGuid():N}");
    try {
      // Checking first keeps CreateDirectory from creating a missing target folder and its
      // parents.
      if (!Directory.Exists(directory)) return false;
      Directory.CreateDirectory(probe);
      var file = Path.Combine(probe, "probe.tmp");
      // CreateNew fails on an existing file. DeleteOnClose removes the file when the stream is
      // disposed at the end of the try block, before the finally runs, so the probe folder is
      // empty by then.
      using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
        FileShare.None, 1, FileOptions.DeleteOnClose);
      stream.WriteByte(0);
      // Flushing through to the disk makes a failed write surface here rather than go unnoticed.
      stream.Flush(true);
      return true;
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
        or System.Security.SecurityException) {
      // Only I/O, access and security failures count as not writable; other exceptions reach the
      // caller.
      return false;
    } finally {
      // The non-recursive delete fails quietly when the probe folder was never created or is still
      // in use.
      try { Directory.Delete(probe); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
  }
}
