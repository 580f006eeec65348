/*
 * Lists and inspects local processes for the inspector. Search treats a numeric query as a process
 * id and reads only that process; otherwise it reads all processes, keeps those whose name
 * contains the query, sorts them by name and caps the count. Inspect reads the process again by id
 * and builds properties plus relations to its executable file and its threads. The Process and
 * ProcessThread objects are disposed once read. Fields the system may refuse are read through Try,
 * so one refused field becomes "–" instead of failing the whole call.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using RENDAREN.Contracts;

namespace RENDAREN.App;

internal sealed class ProcessObjectProvider : IRendarenObjectProvider
{
    public string TypeId => "process";
    public string TypeName => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Prozesse" : "Processes";

    public IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50)
    {
        // A zero or negative limit returns nothing without reading any process.
        if (maxResults <= 0) return [];
        query = query.Trim();
        // A failed parse sets pid to 0. Only pid > 0 skips the name filter, so a query of "0" or a
        // negative number is also matched as a name substring.
        Process[] processes = int.TryParse(query, out int pid) ? Find(pid) : Process.GetProcesses();
        try
        {
            // A process that ends while the list is read has no name any more and is left out.
            return processes.Select(p => (p.Id, Name: Try(() => p.ProcessName)))
                .Where(p => p.Name is not null && (query.Length == 0 || pid > 0 || p.Name.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Take(maxResults)
                .Select(p => new RendarenObjectReference(TypeId, p.Id.ToString(CultureInfo.InvariantCulture), p.Name!, Environment.MachineName))
                .ToArray();
        }
        finally { foreach (Process process in processes) process.Dispose(); }
    }

    public RendarenObjectSnapshot? Inspect(RendarenObjectReference reference)
    {
        // The type is compared exactly here, while the view matches providers ignoring case.
        if (reference.Type != TypeId || !int.TryParse(reference.Id, out int pid)) return null;
        Process[] found = Find(pid);
        // A process that has ended yields null, which the view shows as not available.
        if (found.Length == 0) return null;
        using Process process = found[0];
        bool de = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        // A refused or missing main module leaves path null, so it shows as "–" and no File
        // relation is added.
        string? path = Try(() => process.MainModule?.FileName);
        List<RendarenObjectRelation> relations = [];
        // A File relation is added only for a rooted path that exists.
        if (path is not null && Path.IsPathRooted(path) && File.Exists(path))
            relations.Add(new("File", new("file", path, Path.GetFileName(path), reference.Source)));
        // Thread ids are "pid/threadId", for example "4/12". The Threads property counts these
        // relations, so it reads 0 when the thread list was refused.
        foreach (ProcessThread thread in Try(() => process.Threads.OfType<ProcessThread>().ToArray()) ?? [])
            using (thread)
                relations.Add(new("Thread", new("thread", $"{pid}/{thread.Id}", $"{process.ProcessName} #{thread.Id}", reference.Source)));
        return new(
            reference with { Name = process.ProcessName },
            [new("PID", reference.Id),
             new("Name", process.ProcessName),
             new(de ? "Dateipfad" : "File path", path ?? "–"),
             new(de ? "Gestartet" : "Started", Try(() => process.StartTime.ToString("G")) ?? "–"),
             new(de ? "CPU-Zeit (ms)" : "CPU time (ms)", Try(() => process.TotalProcessorTime.TotalMilliseconds.ToString("N0")) ?? "–"),
             new(de ? "Arbeitsspeicher (Bytes)" : "Working set (bytes)", process.WorkingSet64.ToString("N0")),
             new("Threads", relations.Count(r => r.Kind == "Thread").ToString())],
            relations);
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has the id, and that becomes an
    /// empty array.
    /// </summary>
    static Process[] Find(int pid)
    {
        try { return [Process.GetProcessById(pid)]; }
        catch (ArgumentException) { return []; }
    }

    // Access to another user's process (or a process that just ended) is refused per field.
    static T? Try<T>(Func<T> read) where T : class
    {
        // Only these three exception types become null; others propagate. The class constraint is
        // why value fields such as StartTime are formatted to strings inside the lambda.
        try { return read(); }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException) { return null; }
    }
}
