/*
 * Parses the command line, picks the state store and runs one command against it. Once and run
 * take run.lock so two collectors never cycle together, and run also starts the task loop beside
 * its collection loop and waits for it after stopping. Ctrl+C cancels a shared token instead of
 * ending the process, so a cycle or a wait ends through its normal paths.
 */
using Microsoft.Extensions.Logging.Abstractions;
using RENDAREN.Server.Protocol;

namespace RENDAREN.Collector;

/// <summary>
/// The collector program on Linux and macOS (on Windows RENDAREN.Service runs it):
/// <c>join CODE</c> enrols with a server; <c>once</c> runs one cycle; <c>run</c> keeps
/// collecting at the server's interval; <c>status</c>; <c>allow|deny software</c>.
/// <c>--state DIR</c> chooses the store.
/// </summary>
public static class Program
{
    const string Usage = "Usage: RENDAREN.Collector [--state DIR] join CODE | once | run | status | allow software | deny software";

    public static async Task<int> Main(string[] args)
    {
        var list = args.ToList();
        var state = new AgentState(AgentState.DefaultDirectory);
        // Only the first --state is taken, and both words are removed so the switch sees just the
        // command; a --state with nothing after it stays in the list and ends in the usage text.
        if (list.IndexOf("--state") is var at and >= 0 && at + 1 < list.Count)
        {
            state = new AgentState(Path.GetFullPath(list[at + 1]));
            list.RemoveRange(at, 2);
        }
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive; only the token is cancelled.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        try
        {
            switch (list.ToArray())
            {
                case ["join", var code]:
                    // Decode gives null or an endpoint, pin and token; null exits with 2, the same
                    // code as a usage error.
                    if (JoinCode.Decode(code) is not var (endpoint, pin, token))
                    {
                        Console.Error.WriteLine("This is not a join code.");
                        return 2;
                    }
                    var joined = await Enrollment.JoinAsync(state, endpoint, token, pin, Host(), stop.Token);
                    Console.WriteLine($"Enrolled with {joined.Server} as agent {joined.AgentId}.");
                    return 0;
                case ["once"]:
                    return await OnceAsync(state, stop.Token);
                case ["run"]:
                    await RunAsync(state, stop.Token);
                    return 0;
                case ["status"]:
                    var settings = state.Settings;
                    Console.WriteLine(settings is null ? "Not enrolled." : $"Server: {settings.Server}\nAgent: {settings.AgentId}\nInterval: {settings.Policy.IntervalSeconds} s");
                    // The last send is shown in local time, or "never" when none has happened; the
                    // count is the files waiting in the queue directory.
                    Console.WriteLine($"Last report: {state.LastSent?.ToLocalTime().ToString("G") ?? "never"}\nWaiting reports: {new ReportQueue(state.QueueDirectory).Count}");
                    Console.WriteLine($"Software tasks: {(state.AllowedTasks.Contains("winget-install") ? "allowed" : "not allowed")}");
                    return 0;
                // Both verbs store the same "winget-install" entry that status reads back, true
                // for allow and false for deny.
                case [var verb and ("allow" or "deny"), "software"]:
                    state.Allow("winget-install", verb == "allow");
                    Console.WriteLine(verb == "allow" ? "Software tasks are allowed on this device." : "Software tasks are not allowed on this device.");
                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (Exception error) when (error is HttpRequestException or ServerRefused or InvalidOperationException or IOException
            or UnauthorizedAccessException or TaskCanceledException or ArgumentException)
        {
            // Expected failures from the network, the server, the store or cancellation print only
            // their message and exit with 1; any other exception is not caught here.
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }

    /// <summary>
    /// On Windows the facts also carry the registry's product name, build and BIOS model.
    /// </summary>
    static HostFacts Host() => OperatingSystem.IsWindows() ? WindowsProvider.Host() : Collection.Host();

    static IPlatformProvider Provider()
    {
        var runner = new SystemCommandRunner();
        return OperatingSystem.IsWindows() ? new WindowsProvider(runner, AppContext.BaseDirectory)
            : OperatingSystem.IsMacOS() ? new MacProvider(runner)
            : new LinuxProvider(runner);
    }

    static async Task<int> OnceAsync(AgentState state, CancellationToken stop)
    {
        // TakeLock gives null when another process holds run.lock; the lock is held through both
        // the cycle and the task exchange.
        using var hold = state.TakeLock("run.lock") ?? throw new InvalidOperationException("Another collector is running.");
        var sent = await CollectorService.CycleAsync(state, new Collection(Provider()), stop, null, phase => Console.WriteLine(phase + " …"));
        Console.WriteLine($"{sent} report(s) sent.");
        // Tasks are exchanged only where AgentTasks has a runner for this platform.
        if (AgentTasks.ForThisPlatform() is { } runner)
            await AgentTasks.ExchangeAsync(state, runner, stop);
        return 0;
    }

    /// <summary>Collects at the server's interval (at least 30 s); a failed cycle is retried with backoff up to an hour.</summary>
    static async Task RunAsync(AgentState state, CancellationToken stop)
    {
        // The task loop runs alongside collection on the same token; its validate callback does
        // nothing.
        var tasks = AgentTasks.ForThisPlatform() is { } runner
            ? TaskService.RunAsync(state, runner, NullLogger.Instance, stop, () => { })
            : Task.CompletedTask;
        var collection = new Collection(Provider());
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            // Read on every pass, so a policy changed by the server's last answer sets the next
            // wait; at least 30 s, also when not enrolled.
            var delay = TimeSpan.FromSeconds(Math.Max(30, state.Settings?.Policy.IntervalSeconds ?? 30));
            try
            {
                // The lock is taken per cycle and released before the wait; a held lock throws and
                // goes down the backoff path.
                using var hold = state.TakeLock("run.lock") ?? throw new InvalidOperationException("Another collector is running.");
                var sent = await CollectorService.CycleAsync(state, collection, stop);
                Console.WriteLine($"{DateTime.Now:G}: {sent} report(s) sent.");
                failures = 0;
            }
            catch (Exception error) when (!stop.IsCancellationRequested && error is HttpRequestException or ServerRefused
                or InvalidOperationException or IOException or TaskCanceledException)
            {
                Console.Error.WriteLine($"{DateTime.Now:G}: {error.Message} The report waits ({new ReportQueue(state.QueueDirectory).Count} queued).");
                // Backoff doubles from 30 s: failure 1 waits 60 s, 3 waits 240 s, 6 waits 1920 s,
                // and from 7 on 3840 s is capped at 3600 s.
                delay = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(++failures, 7))));
            }
            // Cancelling during the wait ends the loop.
            try { await Task.Delay(delay, stop); }
            catch (OperationCanceledException) { break; }
        }
        // Returns only after the task loop has also seen the cancelled token and stopped.
        await tasks;
    }
}
