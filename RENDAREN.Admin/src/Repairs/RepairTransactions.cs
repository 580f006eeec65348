/*
 * Keeps the repair journal as one indented JSON file per transaction, named by its id, and
 * serializes all journal work behind one static lock. Execute saves the transaction before any
 * change, before each Apply and after each step, so a file left in Prepared marks a run that was
 * cut off. Each step stores Before and After snapshots from its IRepairOperation, and these
 * strings drive verification, rollback on failure and later Undo. For Undo, Operation rebuilds
 * each operation from the stored Kind, Target and Request. SafePath rejects store and quarantine
 * paths that pass through reparse points.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace RENDAREN.Admin.Repairs;

/// <summary>
/// The repair journal: runs a group of repair operations as one transaction (capture, apply, verify,
/// roll back on failure), keeps one JSON file per transaction and undoes or purges them later.
/// </summary>
public sealed class RepairTransactions
{
    /// <summary>
    /// Static, so separate instances over the same directory also serialize within one process.
    /// </summary>
    private static readonly object gate = new();
    /// <summary>
    /// Enums are written as names, so statuses in the files read as text.
    /// </summary>
    private static readonly JsonSerializerOptions json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// The environment variable, when set, replaces the machine-wide application data location.
    /// </summary>
    public static RepairTransactions Default { get; } = new(Environment.GetEnvironmentVariable("RENDAREN_REPAIR_HISTORY_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Repairs"));

    internal RepairTransactions(string directory) => DirectoryPath = Path.GetFullPath(directory);

    public string DirectoryPath { get; }

    /// <summary>How long undo data is kept before it may be purged.</summary>
    public TimeSpan Retention { get; } = TimeSpan.FromDays(30);

    /// <summary>A per-user journal of older versions: any user could have written it, so it is reported, never read.</summary>
    public string? UntrustedLegacyDirectory
    {
        get
        {
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENDAREN", "Repairs");
            // Reported only when the folder exists and, compared as a full path ignoring case, is
            // not the store itself.
            return Directory.Exists(legacy) && !string.Equals(Path.GetFullPath(legacy), DirectoryPath, StringComparison.OrdinalIgnoreCase) ? legacy : null;
        }
    }

    /// <summary>A fresh path in the store's quarantine folder.</summary>
    public string QuarantinePath()
    {
        var directory = Path.Combine(DirectoryPath, "Quarantine");
        Directory.CreateDirectory(directory);
        // Checked after creation, so the quarantine folder itself is tested along with its
        // parents.
        SafePath(directory);
        return Path.Combine(directory, Guid.NewGuid().ToString("N"));
    }

    public RepairTransaction Execute(string finding, string reason, IRepairOperation[] operations,
        CancellationToken cancellationToken, string? evidence = null)
    {
        lock (gate)
        {
            var transaction = new RepairTransaction
            {
                Finding = finding, Reason = reason, Evidence = evidence ?? "", Status = RepairStatus.Prepared,
                Steps = [.. operations.Select(o => new RepairStep { Kind = o.Kind, Target = o.Target, Request = o.Request, Reversible = o.Reversible, Status = RepairStatus.Prepared })],
            };
            // Saved with every step Prepared before anything is changed.
            Save(transaction);
            var done = 0;
            for (; done < operations.Length; done++)
            {
                var step = transaction.Steps[done];
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Saving Before ahead of Apply lets an interrupted run still show what the
                    // step started from.
                    step.Before = operations[done].Capture();
                    Save(transaction);
                    operations[done].Apply();
                    step.After = operations[done].Capture();
                    if (!operations[done].IsApplied(step.Before, step.After))
                        throw new InvalidOperationException(Strings.Repair_NotApplied);
                    step.Status = RepairStatus.Succeeded;
                    Save(transaction);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    step.Status = RepairStatus.Failed;
                    step.Error = e.Message;
                    // After a failure past Capture, the current state is captured if possible, so
                    // the rollback loop can tell whether the step changed anything.
                    if (step.Before is not null && step.After is null) step.After = TryCapture(operations[done]);
                    break;
                }
            }
            if (done == operations.Length)
            {
                transaction.Status = RepairStatus.Succeeded;
            }
            else
            {
                // Roll back what was changed, the failed step included, newest first.
                var restored = true;
                // Starts at the failed step, which may have partly applied; the steps after it
                // were never touched.
                for (var i = done; i >= 0; i--)
                {
                    var step = transaction.Steps[i];
                    // A step without both snapshots, or with After equal to Before, changed
                    // nothing and is skipped.
                    if (step.Before is null || step.After is null || step.After == step.Before) continue;
                    restored &= Rollback(operations[i], step);
                }
                // Failed means every change was confirmed rolled back; Partial means at least one
                // rollback did not confirm.
                transaction.Status = restored ? RepairStatus.Failed : RepairStatus.Partial;
            }
            Save(transaction);
            return transaction;
        }
    }

    /// <summary>The journal, newest first. A transaction left in Prepared was cut off while it ran.</summary>
    public IReadOnlyList<RepairTransaction> Read()
    {
        lock (gate)
        {
            if (!Directory.Exists(DirectoryPath)) return [];
            SafePath(DirectoryPath);
            var entries = new List<RepairTransaction>();
            foreach (var file in Directory.GetFiles(DirectoryPath, "*.json"))
            {
                var entry = Load(file);
                // Only the returned object is marked Interrupted; the file keeps Prepared.
                if (entry.Status == RepairStatus.Prepared) entry.Status = RepairStatus.Interrupted;
                entries.Add(entry);
            }
            return [.. entries.OrderByDescending(e => e.At)];
        }
    }

    /// <summary>Restores every reversible step that is not yet restored, newest first.</summary>
    public RepairTransaction Undo(Guid id)
    {
        lock (gate)
        {
            var transaction = Find(id);
            if (transaction.Purged) throw new InvalidOperationException(Strings.Repair_Purged);
            // Prepared or Interrupted transactions get nothing undone. Otherwise the reversible
            // steps with both snapshots and no successful last rollback are undone, in reverse
            // order.
            var steps = transaction.Status is RepairStatus.Prepared or RepairStatus.Interrupted ? [] : transaction.Steps
                .Where(s => s.Reversible && s.Before is not null && s.After is not null && s.Rollbacks.LastOrDefault()?.Succeeded != true)
                .Reverse().ToArray();
            if (steps.Length == 0) throw new InvalidOperationException(Strings.Repair_NotReversible);
            // Each outcome is recorded on its step and then saved; a failed rollback does not stop
            // the others or throw here.
            foreach (var step in steps) Rollback(Operation(step), step);
            Save(transaction);
            return transaction;
        }
    }

    /// <summary>Drops the undo data of a transaction older than the retention time.</summary>
    public void Purge(Guid id)
    {
        lock (gate)
        {
            var transaction = Find(id);
            if (transaction.Purged) throw new InvalidOperationException(Strings.Repair_Purged);
            // Refused until Retention (30 days) has passed since the transaction's At.
            if (DateTimeOffset.UtcNow - transaction.At < Retention) throw new InvalidOperationException(Strings.Repair_Retention);
            // Only steps that changed something and were not rolled back still hold backups; for
            // file-quarantine the Request is the quarantine path.
            foreach (var step in transaction.Steps.Where(s => s.After is not null && s.Rollbacks.LastOrDefault()?.Succeeded != true))
            {
                switch (step.Kind)
                {
                    case "file-quarantine": DeleteQuarantine(step.Request); break;
                    case "print-queue": foreach (var path in PrintQueueRepair.QuarantinePaths(step)) DeleteQuarantine(path); break;
                    case "registry-key-quarantine": RegistryKeyQuarantineRepair.From(step).DeleteBackup(); break;
                }
            }
            transaction.Purged = true;
            Save(transaction);
        }
    }

    /// <summary>Refuses a path of which any existing part is a link or other reparse point.</summary>
    public static void SafePath(string path)
    {
        // Walks from the full path up to the root; for C:\a\b it checks C:\a\b, C:\a and C:\, and
        // skips parts that do not exist.
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current is not null; current = current.Parent)
        {
            // A file at the leaf is checked as a file, since a DirectoryInfo for it would not
            // exist.
            FileSystemInfo item = File.Exists(current.FullName) ? new FileInfo(current.FullName) : current;
            if (item.Exists && item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new UnauthorizedAccessException(Strings.Repair_StoreUnsafe + " " + item.FullName);
        }
    }

    private static bool Rollback(IRepairOperation operation, RepairStep step)
    {
        try
        {
            // Restore throws on drift; the catch records the error with a fresh capture.
            operation.Restore(step.Before, step.After);
            var restored = operation.IsRestored(step.Before);
            step.Rollbacks.Add(new(DateTimeOffset.UtcNow, restored, restored ? null : Strings.Repair_Drift, TryCapture(operation),
                restored ? RepairStatus.Succeeded : RepairStatus.Failed));
            return restored;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            step.Rollbacks.Add(new(DateTimeOffset.UtcNow, false, e.Message, TryCapture(operation)));
            return false;
        }
    }

    /// <summary>
    /// Swallows capture errors so that failure handling adds no new exception.
    /// </summary>
    private static string? TryCapture(IRepairOperation operation)
    {
        try { return operation.Capture(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Maps each stored kind back to an operation; an unknown kind throws as not reversible.
    /// </summary>
    private static IRepairOperation Operation(RepairStep step) => step.Kind switch
    {
        "registry-value" => RegistryValueRepair.From(step),
        "registry-key-quarantine" => RegistryKeyQuarantineRepair.From(step),
        "service-start" => new ServiceStartRepair(step.Target),
        "file-quarantine" => new FileQuarantineRepair(step.Target, step.Request),
        "print-queue" => PrintQueueRepair.From(step, DiagnosticRunner.IsElevated),
        _ => throw new InvalidOperationException(Strings.Repair_NotReversible + " " + step.Kind),
    };

    private static void DeleteQuarantine(string path)
    {
        SafePath(path);
        if (File.Exists(path)) File.Delete(path);
    }

    private RepairTransaction Find(Guid id)
    {
        var file = Path.Combine(DirectoryPath, id.ToString("N") + ".json");
        SafePath(DirectoryPath);
        return File.Exists(file) ? Load(file) : throw new InvalidOperationException(Strings.Repair_Empty + " " + id);
    }

    private static RepairTransaction Load(string file)
    {
        // Read, parse and access errors are all rethrown as InvalidDataException naming the file.
        try { return JsonSerializer.Deserialize<RepairTransaction>(File.ReadAllText(file), json) ?? throw new InvalidDataException(file); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(string.Format(Strings.Repair_StorageError, file) + " " + e.Message, e);
        }
    }

    private void Save(RepairTransaction transaction)
    {
        var file = Path.Combine(DirectoryPath, transaction.Id.ToString("N") + ".json");
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            SafePath(DirectoryPath);
            // Writing to .tmp first and then moving over the target means the journal file is only
            // replaced by a fully written one.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(transaction, json));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new IOException(string.Format(Strings.Repair_StorageError, file) + " " + e.Message, e);
        }
    }
}
