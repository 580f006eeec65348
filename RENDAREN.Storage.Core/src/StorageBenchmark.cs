/*
 * Benchmarks a volume by writing a temporary file in a fresh folder under the chosen directory,
 * then timing sequential write, sequential read, random 4 KiB reads and random 4 KiB writes
 * against it, in that order. Each phase reopens the same file, so the write phase must succeed
 * first. The phases report progress as fractions with either MiB/s or operations per second. The
 * file and folder are deleted afterwards, whether the run succeeds, fails or is cancelled.
 */
using RENDAREN.Volumes; using System.ComponentModel; using System.Diagnostics;
using System.Runtime.InteropServices; using System.Security.Cryptography;

namespace RENDAREN.Storage;

/// <summary>Measures sequential and random I/O performance of the volume holding a directory.</summary>
public static class StorageBenchmark
{
    /// <summary>
    /// Sequential phases report progress at 64 MiB steps.
    /// </summary>
    private const long ReportEvery = 64 * 1024 * 1024;

    /// <summary>
    /// Returns the full temporary directory path when it shares a path root with any of the given
    /// volumes, otherwise null.
    /// </summary>
    internal static string? TemporaryDirectoryFor(IEnumerable<string> volumeRoots, string? temporaryPath = null)
    {
        var directory = Path.GetFullPath(temporaryPath ?? Path.GetTempPath());
        return volumeRoots.Any(root => IsOnVolume(directory, root)) ? directory : null;
    }

    /// <summary>
    /// Compares only path roots, ignoring case, so "D:\\Temp" and "d:\\" count as the same volume.
    /// </summary>
    internal static bool IsOnVolume(string directory, string volumeRoot) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(directory)),
                      Path.GetPathRoot(Path.GetFullPath(volumeRoot)),
                      StringComparison.OrdinalIgnoreCase);

    public static async Task<BenchmarkResult> RunAsync(string rootPath, long bytes = 1024L * 1024 * 1024,
                                                       IProgress<BenchmarkProgress>? progress = null,
                                                       CancellationToken cancellationToken = default)
    {
        // The upper bound keeps bytes plus the 512 MiB reserve from overflowing a long.
        if (bytes is < 4096 or > long.MaxValue - 512L * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(bytes), "Benchmark size must fit at least one 4 KiB sector and the free-space reserve.");
        rootPath = Path.GetFullPath(rootPath);
        if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException(rootPath);
        // The file needs its own size plus 512 MiB of free space to remain afterwards; a 1 GiB run
        // needs 1,536 MiB free.
        var volume = new DriveInfo(Path.GetPathRoot(rootPath)!); long required = bytes + 512L * 1024 * 1024;
        if (volume.AvailableFreeSpace < required) throw new IOException(
            $"At least {required / 1048576:N0} MiB free space is required.");
        cancellationToken.ThrowIfCancellationRequested();
        // A GUID-named folder keeps concurrent runs from colliding, and CreateNew in the write
        // phase fails instead of reusing a file.
        var workspace = Path.Combine(rootPath, $"RENDAREN.Storage-benchmark-{Guid.NewGuid():N}");
        // One 4 MiB random buffer is shared by both sequential phases.
        var path = Path.Combine(workspace, "benchmark.tmp"); var buffer = GC.AllocateUninitializedArray<byte>(4 * 1024 * 1024);
        RandomNumberGenerator.Fill(buffer);
        try
        {
            Directory.CreateDirectory(workspace);
            var write = await SequentialWrite(path, bytes, buffer, progress, cancellationToken).ConfigureAwait(false);
            var read = await SequentialRead(path, bytes, buffer, progress, cancellationToken).ConfigureAwait(false);
            var (randomRead, readLatency) = await RandomIo(path, bytes, false, progress, cancellationToken).ConfigureAwait(false);
            var (randomWrite, writeLatency) = await RandomIo(path, bytes, true, progress, cancellationToken).ConfigureAwait(false);
            return new BenchmarkResult(DateTime.UtcNow, rootPath, bytes, write, read, randomRead, randomWrite, readLatency, writeLatency);
        }
        finally { try { File.Delete(path); } catch { } try { Directory.Delete(workspace); } catch { } }
    }

    private static async Task<double> SequentialWrite(string path, long bytes, byte[] buffer, IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        // WriteThrough asks the OS to write through to the device rather than only to its cache.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, buffer.Length,
                                                FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous);
        var timer = Stopwatch.StartNew(); long written = 0; progress?.Report(new(BenchmarkPhase.SequentialWrite, 0, 0));
        while (written < bytes)
        {
            int count = (int)Math.Min(buffer.Length, bytes - written);
            await stream.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false); written += count;
            // Chunks are 4 MiB, so every full 64 MiB step lands exactly on a multiple; a final
            // partial chunk has no report.
            if (written % ReportEvery == 0)
                progress?.Report(new(BenchmarkPhase.SequentialWrite, (double)written / bytes, MiBs(written, timer.Elapsed)));
        }
        // Flushing before stopping the timer counts buffered data in the measured rate.
        await stream.FlushAsync(ct).ConfigureAwait(false); timer.Stop(); return MiBs(written, timer.Elapsed);
    }

    private static async Task<double> SequentialRead(string path, long bytes, byte[] buffer, IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, buffer.Length,
                                                FileOptions.SequentialScan | FileOptions.Asynchronous);
        var timer = Stopwatch.StartNew(); long read = 0; progress?.Report(new(BenchmarkPhase.SequentialRead, 0, 0));
        while (read < bytes)
        {
            int count = await stream.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytes - read)), ct).ConfigureAwait(false);
            // A short file ends the loop early, and the rate covers only the bytes actually read.
            if (count == 0) break; long old = read; read += count;
            // Reads can return fewer bytes than asked, so a report is sent whenever a 64 MiB
            // boundary is crossed, not only when one is hit exactly.
            if (read / ReportEvery != old / ReportEvery)
                progress?.Report(new(BenchmarkPhase.SequentialRead, (double)read / bytes, MiBs(read, timer.Elapsed)));
        }
        timer.Stop(); return MiBs(read, timer.Elapsed);
    }

    private static async Task<(double Rate, double LatencyMs)> RandomIo(string path, long bytes, bool write,
                                                                        IProgress<BenchmarkProgress>? progress, CancellationToken ct)
    {
        var phase = write ? BenchmarkPhase.RandomWrite : BenchmarkPhase.RandomRead;
        var buffer = GC.AllocateUninitializedArray<byte>(4096); RandomNumberGenerator.Fill(buffer);
        using var stream = new FileStream(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.Read, 4096,
                                                FileOptions.RandomAccess | FileOptions.Asynchronous | (write ? FileOptions.WriteThrough : FileOptions.None));
        // A fixed seed gives the same offset sequence on every run, so the read and write phases
        // hit the same blocks.
        var random = new Random(0x435053); var timer = Stopwatch.StartNew(); double totalLatency = 0;
        progress?.Report(new(phase, 0, 0));
        for (int i = 0; i < 4096; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Offsets are whole 4 KiB blocks that lie entirely within bytes; for 10,000 bytes,
            // slots is 2 and offsets are 0 or 4096.
            long slots = Math.Max(1, bytes / 4096), offset = random.NextInt64(slots) * 4096;
            stream.Position = offset;
            var one = Stopwatch.StartNew();
            if (write) await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
            else await stream.ReadExactlyAsync(buffer, ct).ConfigureAwait(false);
            // Only the I/O call itself is timed for latency; the total time also includes seeking
            // and reporting.
            one.Stop(); totalLatency += one.Elapsed.TotalMilliseconds;
            if ((i + 1) % 256 == 0)
                progress?.Report(new(phase, (i + 1) / 4096.0, (i + 1) / Math.Max(0.001, timer.Elapsed.TotalSeconds)));
        }
        if (write) await stream.FlushAsync(ct).ConfigureAwait(false);
        // Returns operations per second over 4096 operations and their mean latency in
        // milliseconds.
        timer.Stop(); return (4096 / timer.Elapsed.TotalSeconds, totalLatency / 4096);
    }

    /// <summary>
    /// Converts to MiB/s with time floored at 1 ms, so a zero elapsed time cannot divide by zero; 1
    /// GiB in 2 s gives 512.
    /// </summary>
    private static double MiBs(long bytes, TimeSpan time) => bytes / 1048576.0 / Math.Max(0.001, time.TotalSeconds);
}
