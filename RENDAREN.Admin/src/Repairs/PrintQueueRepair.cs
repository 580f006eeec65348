/*
 * Quarantines a set of spool files as one unit while the Windows Spooler service is stopped, by
 * building one FileQuarantineRepair per mapping and running them in order. Captured state is a
 * JSON State holding the spooler status name and each file operation's own capture, in mapping
 * order, so every check and restore pairs entries by position. Apply and Restore follow the same
 * pattern: note whether the spooler runs, stop it, work the files, then start it again in finally.
 * Request serializes the mappings so From and QuarantinePaths can rebuild them from a stored
 * RepairStep.
 */
using System.IO;
using System.ServiceProcess;
using System.Text.Json;

namespace RENDAREN.Admin.Repairs;

/// <summary>
/// Print queue repair: quarantines the reported spool files while the spooler
/// is stopped. Construction takes the exact (source, quarantine) pairs rather
/// than re-deriving files from folders: what gets repaired is what was
/// reported, nothing wider. A running spooler is stopped before the renames
/// and restarted once they are done.
/// </summary>
public sealed class PrintQueueRepair : IRepairOperation
{
    /// <summary>
    /// The order is fixed: Apply walks it forward, rollback and Restore walk it backward, and
    /// State.Files is indexed by it.
    /// </summary>
    private readonly Mapping[] mappings;
    /// <summary>
    /// Passed unchanged to every FileQuarantineRepair built by Operations.
    /// </summary>
    private readonly bool trustedSource;

    /// <summary>
    /// Both paths are made absolute here, so a relative pair such as (a.spl, q\a.spl) is stored
    /// resolved against the current directory.
    /// </summary>
    public PrintQueueRepair(IEnumerable<(string Source, string Quarantine)> files)
        : this([.. files.Select(f => new Mapping(Path.GetFullPath(f.Source), Path.GetFullPath(f.Quarantine)))],
            DiagnosticRunner.IsElevated)
    {
    }

    private PrintQueueRepair(Mapping[] mappings, bool trustedSource)
    {
        // An empty set is refused, including when From deserializes an empty JSON array.
        if (mappings.Length == 0) throw new ArgumentException("No print spool files.", nameof(mappings));
        this.mappings = mappings;
        this.trustedSource = trustedSource;
    }

    public string Kind => "print-queue";
    public string Target => Path.Combine(Environment.SystemDirectory, "spool", "PRINTERS");
    public string Request => JsonSerializer.Serialize(mappings);
    public bool Reversible => true;

    /// <summary>
    /// Rebuilds from the serialized mappings as stored; a JSON null payload throws
    /// InvalidDataException.
    /// </summary>
    internal static PrintQueueRepair From(RepairStep step, bool trustedSource)
        => new(JsonSerializer.Deserialize<Mapping[]>(step.Request)
            ?? throw new InvalidDataException("Invalid print queue repair."), trustedSource);

    internal static IEnumerable<string> QuarantinePaths(RepairStep step)
        => (JsonSerializer.Deserialize<Mapping[]>(step.Request)
            ?? throw new InvalidDataException("Invalid print queue repair.")).Select(m => m.Quarantine);

    /// <summary>
    /// File operations are built anew on every call.
    /// </summary>
    private FileQuarantineRepair[] Operations()
        => [.. mappings.Select(m => new FileQuarantineRepair(m.Source, m.Quarantine, trustedSource))];

    public string Capture()
    {
        using var spooler = new ServiceController("Spooler");
        return JsonSerializer.Serialize(new State(spooler.Status.ToString(),
            [.. Operations().Select(o => o.Capture())]));
    }

    public void Apply()
    {
        using var spooler = new ServiceController("Spooler");
        // Only a spooler found Running is stopped and later restarted; any other status is left as
        // found.
        var wasRunning = spooler.Status == ServiceControllerStatus.Running;
        var operations = Operations();
        // Per-file baselines, taken before the spooler is stopped.
        var originals = operations.Select(o => o.Capture()).ToArray();
        var repaired = new string?[operations.Length];

        try
        {
            if (wasRunning)
            {
                spooler.Stop();
                spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            for (var i = 0; i < operations.Length; i++)
            {
                // If a file changed between its baseline and this point, for example while the
                // spooler was stopping, the pass aborts before touching that file.
                if (operations[i].Capture() != originals[i])
                    throw new InvalidOperationException(Strings.Repair_Drift);
                operations[i].Apply();
                // repaired[i] is set only after Apply returns, so a file whose Apply threw is not
                // restored by the rollback below.
                repaired[i] = operations[i].Capture();
                if (!operations[i].IsApplied(originals[i], repaired[i]!))
                    throw new InvalidOperationException(Strings.Repair_NotApplied);
            }
        }
        catch
        {
            // Undoes completed files in reverse order; restore errors are swallowed so the rethrow
            // carries the first failure.
            for (var i = operations.Length - 1; i >= 0; i--)
                if (repaired[i] is not null)
                    try { operations[i].Restore(originals[i], repaired[i]!); }
                    catch { /* best-effort; the original cause is the useful one */ }
            throw;
        }
        finally
        {
            // Refresh re-reads the status, which the controller otherwise caches; a 30 second wait
            // that expires throws System.ServiceProcess.TimeoutException.
            spooler.Refresh();
            if (wasRunning && spooler.Status != ServiceControllerStatus.Running)
            {
                spooler.Start();
                spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }

    public bool IsApplied(string before, string actualAfter)
    {
        var original = JsonSerializer.Deserialize<State>(before)!;
        var actual = JsonSerializer.Deserialize<State>(actualAfter)!;
        // Spooler status must match the before capture, since Apply restarts a spooler it stopped;
        // file counts must match before entries are paired by index.
        if (original.ServiceStatus != actual.ServiceStatus || original.Files.Length != actual.Files.Length)
            return false;
        var operations = Operations();
        return operations.Select((o, i) => o.IsApplied(original.Files[i], actual.Files[i])).All(v => v);
    }

    public void Restore(string before, string expectedAfter)
    {
        // The live state, spooler status included, must equal the recorded after state exactly, or
        // nothing is touched.
        if (Capture() != expectedAfter) throw new InvalidOperationException(Strings.Repair_Drift);
        var original = JsonSerializer.Deserialize<State>(before)!;
        var repaired = JsonSerializer.Deserialize<State>(expectedAfter)!;
        using var spooler = new ServiceController("Spooler");
        var wasRunning = spooler.Status == ServiceControllerStatus.Running;
        var operations = Operations();
        try
        {
            if (wasRunning)
            {
                spooler.Stop();
                spooler.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }

            // Walks the reverse of the apply order.
            for (var i = operations.Length - 1; i >= 0; i--)
                operations[i].Restore(original.Files[i], repaired.Files[i]);
        }
        finally
        {
            spooler.Refresh();
            if (wasRunning && spooler.Status != ServiceControllerStatus.Running)
            {
                spooler.Start();
                spooler.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }
    }

    public bool IsRestored(string before)
    {
        var original = JsonSerializer.Deserialize<State>(before)!;
        var actual = JsonSerializer.Deserialize<State>(Capture())!;
        // Restored only if the spooler status and every file match the before capture.
        if (original.ServiceStatus != actual.ServiceStatus || original.Files.Length != actual.Files.Length)
            return false;
        var operations = Operations();
        return operations.Select((o, i) => o.IsRestored(original.Files[i])).All(v => v);
    }

    private sealed record Mapping(string Source, string Quarantine);

    /// <summary>
    /// ServiceStatus holds the ServiceControllerStatus name, such as Running or Stopped.
    /// </summary>
    private sealed record State(string ServiceStatus, string[] Files);
}
