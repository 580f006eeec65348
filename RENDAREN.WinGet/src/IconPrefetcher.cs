namespace RENDAREN.WinGet;

/// <summary>Loads row data (icons, metadata) one row at a time for the rows the grid shows, newest request first.</summary>
internal sealed class IconPrefetcher(Func<PackageRow, Task> load) : IDisposable
{
    private readonly Queue<PackageRow> pending = new();
    private bool pumping, disposed;

    /// <summary>The visible rows plus one screen above and below.</summary>
    internal static IEnumerable<int> Window(int first, int visible, int count)
    {
        for (int i = Math.Max(0, first - visible); i < Math.Min(count, first + 2 * visible); i++) yield return i;
    }

    internal void Request(IEnumerable<PackageRow> rows)
    {
        if (disposed) return;
        pending.Clear();
        foreach (var row in rows.Distinct()) pending.Enqueue(row);
        if (!pumping) Pump();
    }

    private async void Pump()
    {
        pumping = true;
        try
        {
            while (!disposed && pending.Count > 0)
            {
                try { await load(pending.Dequeue()); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { }
            }
        }
        finally { pumping = false; }
    }

    public void Dispose() { disposed = true; pending.Clear(); }
}
