namespace RENDAREN.Collector;

/// <summary>
/// Compressed reports waiting for the server, one file each, sent oldest first. A report
/// leaves the queue only when the server accepted it, so one collected while the server is
/// away is sent later.
/// </summary>
public sealed class ReportQueue(string directory)
{
    /// <summary>Beyond this many, the oldest waiting reports make room.</summary>
    public const int MaxWaiting = 50;

    public int Count => Waiting().Length;

    public void Add(string reportId, byte[] compressed)
    {
        AgentState.Write(Path.Combine(directory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{reportId}.json.gz"), compressed);
        foreach (var old in Waiting().SkipLast(MaxWaiting)) old.Delete();
    }

    /// <summary>Hands each waiting report to <paramref name="send"/>, oldest first; one that was sent is removed.
    /// An exception stops the round and keeps the rest.</summary>
    public async Task<int> SendAsync(Func<byte[], Task> send)
    {
        var sent = 0;
        foreach (var file in Waiting())
        {
            await send(File.ReadAllBytes(file.FullName));
            file.Delete();
            sent++;
        }
        return sent;
    }

    FileInfo[] Waiting() => System.IO.Directory.Exists(directory)
        ? [.. new DirectoryInfo(directory).GetFiles("*.json.gz").OrderBy(f => f.Name, StringComparer.Ordinal)]
        : [];
}
