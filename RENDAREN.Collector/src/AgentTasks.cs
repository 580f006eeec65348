using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// What the agent remembers about the tasks it ran, since a task may be cut short by a restart
/// before its outcome reaches the server.
///
/// A task is marked as running on disk before it starts, and its id is remembered so it is never
/// started twice. Its outcome is written to disk when it ends; a running mark found after a
/// restart becomes a failed outcome instead.
///
/// An outcome is delivered once: the first exchange the server answers after it is written
/// removes it.
/// </summary>
public static class AgentTasks
{
    /// <summary>How many settled tasks are still remembered, so a restart does not repeat them.</summary>
    private const int KeepKnown = 500;

    /// <summary>The runner of this device, or none where there is nothing to run tasks on.</summary>
    public static ITaskRunner? ForThisPlatform() =>
        OperatingSystem.IsWindows()
            ? new WingetTasks(new SystemCommandRunner(32 * 1024 * 1024), null)
            : null;

    /// <summary>One exchange with the server: report what the device can do, receive tasks, run them.</summary>
    public static async Task<int> ExchangeAsync(
        AgentState state, ITaskRunner runner, CancellationToken stop, TimeProvider? clock = null,
        Action<AgentTask>? starting = null)
    {
        var settings = state.Settings ?? throw new InvalidOperationException("Not enrolled.");
        var now = clock ?? TimeProvider.System;
        var store = new TaskStore(state.TaskDirectory);

        // Recover first: a task that stopped while the collector went away is reported now, before
        // anything is asked for, so it is delivered at the first opportunity rather than when the
        // next task happens along.
        store.Interrupted(now.GetUtcNow());

        using var key = state.Key();
        using var client = new ServerClient(settings.Server, settings.Fingerprint, settings.AgentId, key, clock);

        while (true)
        {
            // Reported on every exchange rather than remembered, so what the policy allows now and
            // what it allowed last week are the same answer without hand-made synchronisation.
            var allowed = state.AllowedTasks;

            // Every outcome still on disk goes out with this exchange.
            var waiting = store.Waiting();

            var batch = await client.ExchangeAsync(new TaskPoll(
                await runner.AbilitiesAsync(allowed, stop),
                [.. waiting.Select(w => w.Outcome)]), stop);

            // An outcome counts as delivered the moment the server answers: the answer is what
            // confirms it was received.
            store.Delivered(waiting);

            // Only what this agent has not seen already is started.
            var fresh = SelectFresh(batch.Tasks, id => store.Known(id));

            if (fresh.Length == 0)
                return batch.PollSeconds;

            foreach (var task in fresh)
            {
                store.Started(task.Id, now.GetUtcNow());
                starting?.Invoke(task);
                store.Finished(await runner.RunAsync(task, allowed, stop));
            }
        }
    }

    /// <summary>
    /// The tasks in a batch that are new to this agent: those with a well-formed id that was not
    /// seen before, each taken once even where the batch repeats it.
    /// </summary>
    internal static AgentTask[] SelectFresh(
        IEnumerable<AgentTask> tasks, Func<string, bool> known) =>
        [.. tasks
            .Where(t => t is not null
                && Guid.TryParseExact(t.Id, "N", out _)
                && !known(t.Id))
            .DistinctBy(t => t.Id, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// What has happened to the tasks the server handed over: what this agent has seen before, and
    /// the outcomes that have not yet been reported.
    ///
    /// Files are used because the agent restarts between exchanges: the outcomes are the work the
    /// task did, and must not be lost to a timeout or a process recycle before the server hears them.
    /// </summary>
    internal sealed class TaskStore(string directory)
    {
        private string KnownPath => Path.Combine(directory, "known.json");

        /// <summary>The ids of tasks this collector has started.</summary>
        private List<string> KnownIds() =>
            File.Exists(KnownPath)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(KnownPath)) ?? []
                : [];

        public bool Known(string id) =>
            KnownIds().Contains(id, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Marks a task as running since a moment, so a restart can tell it never finished.
        /// The state directory is created on demand, so a collector with nothing to run leaves no
        /// directory behind it.
        /// </summary>
        public void Started(string id, DateTimeOffset at)
        {
            Directory.CreateDirectory(directory);
            Write(Path.Combine(directory, id + ".running"), JsonSerializer.SerializeToUtf8Bytes(at));
            Remember(id);
        }

        private void Remember(string id)
        {
            var ids = KnownIds();
            if (ids.Contains(id, StringComparer.OrdinalIgnoreCase)) return;

            ids.Add(id);
            // Only the most recent identifiers are kept.
            Write(KnownPath, JsonSerializer.SerializeToUtf8Bytes(ids.TakeLast(KeepKnown).ToArray()));
        }

        /// <summary>
        /// Records what happened. The outcome is handed to the next exchange; whatever that exchange
        /// says about it, it is not kept here.
        /// </summary>
        public void Finished(TaskOutcome outcome)
        {
            Write(Path.Combine(directory, outcome.Id + ".outcome"), JsonSerializer.SerializeToUtf8Bytes(outcome, Ingest.Json));
            File.Delete(Path.Combine(directory, outcome.Id + ".running"));
        }

        /// <summary>
        /// What a restart found in the middle of a task: its mark, and no outcome. The task is
        /// reported as failed and remembered, so a server that re-issues it is not run a second time.
        ///
        /// The outcome carries the moment the mark recorded, when the task started, rather than the
        /// moment of this recovery.
        /// </summary>
        public void Interrupted(DateTimeOffset now)
        {
            if (!Directory.Exists(directory)) return;

            foreach (var file in new DirectoryInfo(directory).GetFiles("*.running"))
            {
                var id = Path.GetFileNameWithoutExtension(file.Name);
                var started = now;
                try { started = JsonSerializer.Deserialize<DateTimeOffset>(File.ReadAllText(file.FullName)); }
                catch (JsonException) { }
                Remember(id);
                Finished(new TaskOutcome(id, "failed", started, now,
                    Array.Empty<PackageOutcome>(),
                    "Interrupted: the collector stopped while the task ran. Check the device before running it again."));
            }
        }

        /// <summary>The outcomes still waiting, in the order they were recorded, each with its file.</summary>
        public (FileInfo File, TaskOutcome Outcome)[] Waiting()
        {
            if (!Directory.Exists(directory)) return [];

            var waiting = new List<(FileInfo, TaskOutcome)>();
            foreach (var file in new DirectoryInfo(directory).GetFiles("*.outcome").OrderBy(f => f.LastWriteTimeUtc))
            {
                try
                {
                    if (JsonSerializer.Deserialize<TaskOutcome>(File.ReadAllText(file.FullName), Ingest.Json) is { } outcome)
                        waiting.Add((file, outcome));
                }
                catch (JsonException)
                {
                    // A file that does not read back as an outcome is one this collector did not
                    // write. It would otherwise be reported on every exchange, forever.
                    file.Delete();
                }
            }
            return [.. waiting];
        }

        /// <summary>Marks the given outcomes as reported, by removing their files.</summary>
        public void Delivered(IEnumerable<(FileInfo File, TaskOutcome Outcome)> handedIn)
        {
            foreach (var (file, _) in handedIn)
                file.Delete();
        }

        /// <summary>
        /// Written through a temporary name, so a reader never sees a half-written file; outside
        /// Windows the file is readable and writable by its owner only.
        /// </summary>
        private static void Write(string path, byte[] content)
        {
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, content);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(temp, path, overwrite: true);
        }
    }
}
