/*
 * Exposes threads of local processes as inspectable objects. Search treats the query as a process
 * id and lists that process's threads from the diagnostic data. Inspect expects an id in the form
 * "pid/tid": it finds that thread among the process's live threads and returns its state,
 * priority, CPU time and start address, with a relation to the owning process. Expected lookup
 * failures give an empty result or null instead of an exception.
 */
using RENDAREN.Contracts;
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using System.ComponentModel;
using System.Diagnostics;

namespace RENDAREN.App;

internal sealed class ThreadObjectProvider : IRendarenObjectProvider
{
    public string TypeId => "thread";
    public string TypeName => "Threads";

    public IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50)
    {
        // A non-numeric, zero or negative query such as "abc" or "0", or a non-positive
        // maxResults, returns an empty list before any process is touched.
        if (maxResults <= 0 || !int.TryParse(query, out var pid) || pid <= 0)
            return Array.Empty<RendarenObjectReference>();
        try
        {
            // Rows without a subject are dropped before Take, so up to maxResults usable
            // references come back.
            return WindowsDiagnosticData.ProcessThreads(pid).Records
                .Where(row => row.Subject is not null)
                .Take(maxResults)
                .Select(row => new RendarenObjectReference(TypeId, row.Subject!.Id, row.Subject.Name,
                    Environment.MachineName))
                .ToArray();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
            or Win32Exception)
        {
            // Argument, invalid-operation and Win32 failures during the lookup are turned into an
            // empty result.
            return Array.Empty<RendarenObjectReference>();
        }
    }

    public RendarenObjectSnapshot? Inspect(RendarenObjectReference reference)
    {
        // "1234/5678" gives pid 1234 and tid 5678; "1234" or "1234/5678/9" has the wrong number of
        // parts and yields null.
        var parts = reference.Id.Split('/');
        if (reference.Type != TypeId || parts.Length != 2
            || !int.TryParse(parts[0], out var pid) || !int.TryParse(parts[1], out var tid))
            return null;
        try
        {
        using var process = Process.GetProcessById(pid);
        foreach (ProcessThread thread in process.Threads)
        {
            // Every enumerated thread is disposed, including those that don't match.
            using (thread)
            {
                if (thread.Id != tid) continue;
                return new RendarenObjectSnapshot(reference, new[]
                {
                    new RendarenObjectProperty("PID", pid.ToString()),
                    new RendarenObjectProperty("TID", tid.ToString()),
                    new RendarenObjectProperty(RendarenDiagnosticResults.Label("state", "State"),
                        thread.ThreadState.ToString()),
                    new RendarenObjectProperty(RendarenDiagnosticResults.Label("priority", "Priority"),
                        thread.CurrentPriority.ToString()),
                    new RendarenObjectProperty(RendarenDiagnosticResults.Label("cputime", "CPU time (ms)"),
                        thread.TotalProcessorTime.TotalMilliseconds.ToString("N3")),
                    new RendarenObjectProperty(RendarenDiagnosticResults.Label("startaddress", "Start address"),
                        $"0x{thread.StartAddress:X}")
                }, new[]
                {
                    new RendarenObjectRelation("Process", new RendarenObjectReference("process", pid.ToString(),
                        process.ProcessName, Environment.MachineName))
                });
            }
        }
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException
            or Win32Exception)
        {
            // Lookup failures such as a process id with no running process give null rather than
            // an exception.
            return null;
        }
        // Reached when the process exists but has no thread with this tid.
        return null;
    }
}
