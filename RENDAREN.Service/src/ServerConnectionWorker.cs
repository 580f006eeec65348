/*
 * Runs the background side of server reporting and answers a local named-pipe control channel.
 * ExecuteAsync starts three loops at once: ReportAsync runs enrollment and collection cycles on a
 * timer, ListenAsync serves one pipe client at a time through HandleAsync, and an optional task
 * service runs. The loops share the gate semaphore, the run.lock file, the wake signal and the
 * transfer and lastError fields. Commands that change the connection first cancel the running
 * cycle, then take the gate. Every store access first runs ValidateStore, which rejects redirected
 * or weakly protected paths.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using RENDAREN.Collector;
using RENDAREN.Core;
using RENDAREN.Server.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RENDAREN.Service;

/// <summary>
/// Hosted service that owns the report loop and the pipe listener; the two share the state shown
/// below.
/// </summary>
internal sealed class ServerConnectionWorker : BackgroundService
{
    readonly Microsoft.Extensions.Logging.ILogger<ServerConnectionWorker> log;
    readonly AgentState state;
    readonly Collection collection;
    readonly SecurityIdentifier? testOwner;
    readonly ITaskRunner? tasks;
    readonly PendingServerConnection pending;
    /// <summary>
    /// Lets only one report cycle, enrollment or disconnect touch the store at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Holds at most one pending wake-up, so many "send" requests in a row still cause only one
    /// early cycle.
    /// </summary>
    readonly SemaphoreSlim wake = new(0, 1);
    readonly object cycleGate = new();
    /// <summary>
    /// The linked source of the cycle now running, guarded by cycleGate, so HandleAsync can cancel
    /// it from the pipe thread.
    /// </summary>
    CancellationTokenSource? activeCycle;
    ServerTransferState transfer = new("idle", null, 0, 0);
    string? lastError;
    /// <summary>
    /// Chooses the Windows or Linux provider by platform; no test owner, a default pending store
    /// and the platform task runner.
    /// </summary>
    public ServerConnectionWorker(Microsoft.Extensions.Logging.ILogger<ServerConnectionWorker> log) : this(log, new AgentState(AgentState.DefaultDirectory), new Collection(OperatingSystem.IsWindows() ? new WindowsProvider(new SystemCommandRunner(), ToolDirectory()) : new LinuxProvider(new SystemCommandRunner())), null, new PendingServerConnection(), AgentTasks.ForThisPlatform())
    {
    }
    internal ServerConnectionWorker(Microsoft.Extensions.Logging.ILogger<ServerConnectionWorker> log, AgentState state, Collection collection, SecurityIdentifier? testOwner = null, PendingServerConnection? pending = null, ITaskRunner? tasks = null)
    {
        this.log = log;
        this.state = state;
        this.collection = collection;
        this.testOwner = testOwner;
        this.tasks = tasks;
        // By default, pending enrollments live in a "connection" folder inside the agent
        // directory.
        this.pending = pending ?? new(Path.Combine(state.Directory, "connection"), testOwner);
        // Progress is written with Volatile.Write so Status, called on the pipe thread, sees the
        // latest record without a lock.
        collection.Progress = (detail, current, total) => Volatile.Write(ref transfer, new("collecting", detail, current, total));
    }
    void Phase(string phase) => Volatile.Write(ref transfer, new(phase, null, 0, 0));
    static string ToolDirectory()
    {
        // Goes two folders above the service binaries, e.g. base C:\X\svc\bin\ gives C:\X; that
        // prefix is used only if RENDAREN.App.exe sits there.
        var prefix = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
        return File.Exists(Path.Combine(prefix, "RENDAREN.App.exe")) ? prefix : AppContext.BaseDirectory;
    }
    protected override Task ExecuteAsync(CancellationToken stop)
    {
        // ValidateStore is passed to the task service so it applies the same store checks.
        return Task.WhenAll(ListenAsync(stop), ReportAsync(stop), tasks is null ? Task.CompletedTask : TaskService.RunAsync(state, tasks, log, stop, ValidateStore));
    }
    void Wake()
    {
        // The check and Release can race with another caller; the catch absorbs the loss, since a
        // wake is already pending.
        if (wake.CurrentCount is 0) try { wake.Release(); } catch (SemaphoreFullException)
        {
        }
    }
    void CancelCycle()
    {
        lock (cycleGate) activeCycle?.Cancel();
    }
    async Task ReportAsync(CancellationToken stop)
    {
        var failures = 0;
        while (!stop.IsCancellationRequested)
        {
            // Clears a wake left over from before this cycle, so it does not shorten the wait that
            // follows.
            wake.Wait(0);
            var delay = TimeSpan.FromSeconds(30);
            await gate.WaitAsync(stop);
            try
            {
                ValidateStore();
                var saved = pending.ReadPending();
                var configured = state.Settings;
                if (configured is not null || saved is not null)
                {
                    // The policy interval is floored at 30 seconds, e.g. 10 becomes 30.
                    delay = TimeSpan.FromSeconds(Math.Max(30, configured?.Policy.IntervalSeconds ?? 30));
                    // run.lock is also held by other collectors; null means one is running, so
                    // this pass is reported as busy.
                    using var hold = state.TakeLock("run.lock");
                    if (hold is null)
                    {
                        lastError = "collector-busy";
                        Phase("failed");
                    }
                    else
                    {
                        using var cycle = CancellationTokenSource.CreateLinkedTokenSource(stop);
                        // Published so CancelCycle can stop this cycle; cleared in finally before
                        // the source is disposed.
                        lock (cycleGate) activeCycle = cycle;
                        try
                        {
                            if (saved is not null)
                            {
                                Phase("enrolling");
                                // A saved code that no longer decodes throws and takes the failure
                                // path with backoff.
                                var invitation = JoinCode.Decode(saved.Code) ?? throw new InvalidDataException("Invalid saved enrollment.");
                                var enrolled = await Enrollment.JoinAsync(state, invitation.Endpoint, invitation.Token, invitation.Pin, WindowsProvider.Host(), cycle.Token);
                                // Marks the saved enrollment done; the collection in the same pass
                                // then sends the first report.
                                pending.Confirm(saved.Id, enrolled.Server, enrolled.AgentId);
                            }
                            await CollectorService.CycleAsync(state, collection, cycle.Token, null, Phase);
                            lastError = null;
                            failures = 0;
                            Phase("completed");
                        }
                        finally
                        {
                            lock (cycleGate) activeCycle = null;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (!stop.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (!stop.IsCancellationRequested)
            {
                lastError = "report-failed";
                Phase("failed");
                log.LogWarning("RENDAREN server report failed ({Type}); it will be retried.", exception.GetType().Name);
                // Exponential backoff: failure 1 waits 60 s, failure 6 waits 1920 s; failure 7
                // gives 3840 s, capped at 3600, and so does every later failure.
                delay = TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(++failures, 7))));
            }
            finally { gate.Release(); }
            // Returns early when Wake releases the semaphore, e.g. after an enroll or a "send"
            // command.
            await wake.WaitAsync(delay, stop);
        }
    }
    static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        // Protected with no inherited rules: only the three entries added below apply.
        acl.SetAccessRuleProtection(true, false);
        // Deny entries win over allow entries, so network logons are refused even when they are
        // also administrators.
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return acl;
    }
    internal async Task ListenAsync(CancellationToken stop, Func<NamedPipeServerStream>? createPipe = null)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Off Windows the pipe has no access list; the caller is checked below.
                var pipe = createPipe?.Invoke() ?? (OperatingSystem.IsWindows()
                    ? new NamedPipeServerStream(ServerConnection.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous, 65536, 65536, PipeAcl())
                    : new NamedPipeServerStream(ServerConnection.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous));
                // The pipe allows one instance; each connection gets a fresh pipe, disposed before
                // the next loop.
                using (pipe)
                {
                    await pipe.WaitForConnectionAsync(stop);
                    // Clients whose impersonated user name differs from SystemIpc.BoundApp() are
                    // dropped unanswered.
                    if (pipe.GetImpersonationUserName() != SystemIpc.BoundApp())
                    {
                        pipe.Disconnect(); continue;
                    }
                    using var call = CancellationTokenSource.CreateLinkedTokenSource(stop);
                    // The client has 30 seconds to send its request; the limit is then removed so
                    // a slow enrollment is not cut off.
                    call.CancelAfter(TimeSpan.FromSeconds(30));
                    var request = await ServerConnection.ReceiveAsync<ServerConnectionRequest>(pipe, call.Token);
                    call.CancelAfter(Timeout.Infinite);
                    var response = request.Version != ServerConnection.Version ? new(new ServerConnectionStatus(), "unsupported-version") : await HandleAsync(request, call.Token);
                    // The reply gets its own 5-second limit.
                    call.CancelAfter(TimeSpan.FromSeconds(5));
                    await ServerConnection.SendAsync(pipe, response, call.Token);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            catch (Exception exception) { log.LogWarning("RENDAREN server IPC failed ({Type}).", exception.GetType().Name); }
        }
    }
    ServerConnectionStatus Status()
    {
        ValidateStore();
        var configured = state.Settings;
        var saved = pending.ReadPending();
        // The server comes from settings, else from a pending code; the pending flag is true only
        // when a code is saved but no settings exist yet.
        return new(configured?.Server ?? saved?.Server, configured?.AgentId, state.LastSent, new ReportQueue(state.QueueDirectory).Count, lastError, configured is null && saved is not null, Volatile.Read(ref transfer), state.AllowedTasks.Contains("winget-install"));
    }
    internal async Task<ServerConnectionResponse> HandleAsync(ServerConnectionRequest request, CancellationToken stop)
    {
        try
        {
            ValidateStore();
            switch (request.Operation)
            {
                case "status":
                    return new(Status());
                case "enroll":
                    var invitation = JoinCode.Decode(request.Code);
                    if (invitation is null) return new(Status(), "invalid-code");
                    // Cancels any running cycle first so the report loop releases the gate
                    // quickly.
                    CancelCycle();
                    await gate.WaitAsync(stop);
                    try
                    {
                        using var hold = state.TakeLock("run.lock");
                        if (hold is null) return new(Status(), "collector-busy");
                        Phase("enrolling");
                        var enrolled = await Enrollment.JoinAsync(state, invitation.Value.Endpoint, invitation.Value.Token, invitation.Value.Pin, WindowsProvider.Host(), stop);
                        // The App saved the code before asking; it is enrolled now, not pending.
                        if (pending.ReadPending() is { } saved && saved.Code == request.Code?.Trim()) pending.Confirm(saved.Id, enrolled.Server, enrolled.AgentId);
                        lastError = null;
                    }
                    finally { gate.Release(); }
                    // Starts a report cycle at once instead of waiting out the delay.
                    Wake();
                    return new(Status());
                case "send":
                    Wake();
                    return new(Status());
                case "software":
                    // "on" allows installs; any other value, null included, turns them off.
                    state.Allow("winget-install", request.Code == "on");
                    return new(Status());
                case "disconnect":
                    CancelCycle();
                    await gate.WaitAsync(stop);
                    // Removes only the settings; a saved pending code is kept.
                    try { state.DeleteSettings(); }
                    finally { gate.Release(); }
                    return new(Status());
                default:
                    return new(Status(), "unknown-action");
            }
        }
        catch (Exception exception)
        {
            log.LogWarning("RENDAREN server connection request failed ({Type}).", exception.GetType().Name);
            // Every failure, including cancellation and the store checks, gives an empty status
            // with this one error code.
            return new(new ServerConnectionStatus(), "service-access-required");
        }
    }
    void ValidateStore()
    {
        var directory = new DirectoryInfo(state.Directory);
        // Walks from the agent directory up to the root; any existing level that is a reparse
        // point stops all access.
        for (var node = directory; node is not null; node = node.Parent)
            if (node.Exists && (node.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Collector path is redirected.");
        var parent = directory.Parent;
        if (OperatingSystem.IsWindows() && parent is not null && parent.Exists)
        {
            var acl = parent.GetAccessControl();
            // On Windows the parent's owner must be trusted, and no untrusted account may delete,
            // re-permission or take over entries there.
            if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner)) throw new UnauthorizedAccessException("Collector parent owner is not trusted.");
            // Rules that are inherit-only are skipped because they do not apply to the parent
            // itself.
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType is AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) is 0 && (rule.FileSystemRights & (FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) is not 0 && !Trusted((SecurityIdentifier)rule.IdentityReference))
                    throw new UnauthorizedAccessException("Collector parent can be replaced by an unprivileged account.");
        }
        if (!directory.Exists) return;
        // Checks the directory and its direct entries plus direct entries of the queue and task
        // folders; deeper levels are not walked.
        IEnumerable<FileSystemInfo> paths = directory.EnumerateFileSystemInfos().Prepend(directory);
        if (Directory.Exists(state.QueueDirectory)) paths = paths.Concat(new DirectoryInfo(state.QueueDirectory).EnumerateFileSystemInfos());
        if (Directory.Exists(state.TaskDirectory)) paths = paths.Concat(new DirectoryInfo(state.TaskDirectory).EnumerateFileSystemInfos());
        foreach (var path in paths)
        {
            if ((path.Attributes & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException("Collector path is redirected.");
            // Lock files still get the reparse check but skip the ownership and ACL check; off
            // Windows only the reparse check runs.
            if (path is FileInfo { Name: "run.lock" or "tasks.lock" } || !OperatingSystem.IsWindows()) continue;
            FileSystemSecurity acl = path is DirectoryInfo value ? value.GetAccessControl() : ((FileInfo)path).GetAccessControl();
            if (acl.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner || !Trusted(owner)) throw new UnauthorizedAccessException("Collector store owner is not trusted.");
            foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                if (rule.AccessControlType is AccessControlType.Allow && (rule.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) is not 0 && !Trusted((SecurityIdentifier)rule.IdentityReference))
                    throw new UnauthorizedAccessException("Collector store is writable by an unprivileged account.");
        }
    }
    /// <summary>
    /// Trusted means the test owner passed to the constructor, LocalSystem or the built-in
    /// Administrators group.
    /// </summary>
    bool Trusted(SecurityIdentifier sid) => sid == testOwner || sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
}
