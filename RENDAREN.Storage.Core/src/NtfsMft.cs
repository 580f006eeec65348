using System.Diagnostics;

namespace RENDAREN.Storage;

internal static partial class NtfsSpaceIndex
{
    /// <summary>NTFS geometry from the boot sector and the $MFT's own record, for images and block devices.</summary>
    internal static NtfsGeometry BootGeometry(RawVolumeReader reader)
    {
        var boot = new byte[512];
        reader.Read(0, boot, 0, boot.Length);
        var scale = (sbyte)boot[64];
        int record = scale < 0 ? 1 << -scale : scale * reader.Cluster;
        long lcn = NtfsRecord.I64(boot, 48);
        var first = new byte[record];
        reader.Read(checked(lcn * reader.Cluster), first, 0, record);
        var mft = NtfsRecord.Parse(first, 0, mappings: true) ?? throw new IOException("The $MFT record is not in use.");
        var geometry = new NtfsGeometry(reader.Sector, reader.Cluster, record, mft.Data.FirstOrDefault()?.Size ?? 0, lcn,
            checked(NtfsRecord.I64(boot, 40) * reader.Sector));
        geometry.Validate();
        return geometry;
    }

    /// <summary>
    /// Reads every MFT record in order along the $MFT's cluster runs and hands each record in use to
    /// <paramref name="keep"/> until it returns false. Records that fail their checks are counted, not kept.
    /// </summary>
    internal static int ReadRecords(IRawVolumeReader reader, NtfsGeometry geometry, IProgress<SpaceScanProgress>? progress,
        CancellationToken token, bool referencesOnly, Func<NtfsRecord, bool> keep)
    {
        var first = new byte[geometry.Record];
        reader.Read(checked(geometry.MftLcn * geometry.Cluster), first, 0, first.Length);
        var mft = NtfsRecord.Parse(first, 0, mappings: true) ?? throw new IOException("The $MFT record is not in use.");
        var runs = mft.Data.SelectMany(d => d.Runs).ToList();
        ValidateRuns(runs, geometry, complete: true);
        long total = geometry.MftLength / geometry.Record;
        var chunk = new byte[Math.Max(1, (1 << 20) / geometry.Record) * geometry.Record];
        var clock = Stopwatch.StartNew();
        int skipped = 0;
        for (long index = 0; index < total;)
        {
            int n = (int)Math.Min(chunk.Length / geometry.Record, total - index);
            ReadLogical(reader, runs, geometry, index * geometry.Record, chunk, 0, n * geometry.Record, token);
            for (int i = 0; i < n; i++, index++)
            {
                NtfsRecord? record;
                try { record = NtfsRecord.Parse(chunk.AsSpan(i * geometry.Record, geometry.Record), (ulong)index, allocations: referencesOnly); }
                catch (IOException) { skipped++; continue; }
                if (record is not null && !keep(record)) return skipped;
            }
            if (clock.ElapsedMilliseconds < 200) continue;
            progress?.Report(new SpaceScanProgress((int)index, "mft", total)); clock.Restart();
        }
        return skipped;
    }
}
