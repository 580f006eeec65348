/*
 * Hosts the update job service. A background worker marks interrupted jobs, then runs due jobs
 * every minute while answering list, schedule and cancel requests on a named pipe. Each connection
 * carries one request and one response within 30 seconds. Both loops use the store and engine from
 * dependency injection and end when the host stops.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RENDAREN.WindowsUpdate.ServiceApi;

namespace RENDAREN.WindowsUpdate.Service;

/// <summary>RENDAREN.WindowsUpdate.Service: a Windows service on Windows, a console process elsewhere.</summary>
internal static class Program
{
    /// <summary>
    /// UseWindowsService runs the host as a service when the service manager starts it and as a
    /// console process otherwise.
    /// </summary>
    static Task Main(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = "RENDAREN.WindowsUpdate.Service")
            .ConfigureServices(services => services.AddWindowsUpdateJobs())
            .Build()
            .RunAsync();
}

/// <summary>Runs the due jobs every minute and answers the clients on the service pipe.</summary>
internal sealed class UpdateServiceWorker(UpdateJobStore store, UpdateJobEngine engine, ILogger<UpdateServiceWorker> log) : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stop)
    {
        // Interrupted jobs are marked once, before the job loop and the pipe loop start.
        engine.MarkInterruptedJobs();
        return Task.WhenAll(RunAsync(stop), ListenAsync(stop));
    }

    async Task RunAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await engine.RunDueAsync(stop);
                // The one-minute wait follows each run, so runs are at least a minute apart from
                // end to start; cancellation during the run or the wait ends the loop without an
                // error.
                await Task.Delay(TimeSpan.FromMinutes(1), stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        }
    }

    // Callers: SYSTEM and administrators (the pipe's access list on Windows).
    static PipeSecurity PipeAcl()
    {
        var acl = new PipeSecurity();
        // Protection with no inherited rules means only the three rules below apply.
        acl.SetAccessRuleProtection(true, false);
        // Network logons are denied even when the caller belongs to an allowed group.
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        // Administrators get read and write only, while SYSTEM has full control.
        acl.AddAccessRule(new(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return acl;
    }

    // A new pipe instance waits while the last caller is answered, so that a caller never meets a closing pipe.
    async Task ListenAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // The access list is applied only on Windows; elsewhere the pipe keeps the
                // platform's default access.
                pipe = OperatingSystem.IsWindows()
                    ? new NamedPipeServerStream(UpdateServiceProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeAcl())
                    : new NamedPipeServerStream(UpdateServiceProtocol.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // On stop, the waiting pipe is disposed so the wait ends; the registration is
                // removed as soon as a caller connects.
                using (stop.Register(pipe.Dispose))
                    await pipe.WaitForConnectionAsync(stop);
                // The answer is not awaited, so the loop creates the next pipe instance at once;
                // AnswerAsync takes ownership of the pipe and disposes it.
                _ = AnswerAsync(pipe, stop);
            }
            catch (Exception) when (stop.IsCancellationRequested) { pipe?.Dispose(); return; }
            catch (Exception exception) { pipe?.Dispose(); log.LogWarning("Update service pipe failed ({Type}).", exception.GetType().Name); }
        }
    }

    async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken stop)
    {
        using (pipe)
        {
            try
            {
                // Receive and send share one 30-second limit that service stop also cancels; a
                // timeout or any other failure is logged only by its type, and the pipe is closed.
                using var call = CancellationTokenSource.CreateLinkedTokenSource(stop);
                call.CancelAfter(TimeSpan.FromSeconds(30));
                var request = await UpdateServiceProtocol.ReceiveAsync<UpdateServiceRequest>(pipe, call.Token);
                await UpdateServiceProtocol.SendAsync(pipe, Handle(request), call.Token);
            }
            catch (Exception exception) { log.LogWarning("Update service pipe request failed ({Type}).", exception.GetType().Name); }
        }
    }

    /// <summary>
    /// "list" returns all jobs; "schedule" requires a due time, treats missing updates as empty and
    /// returns the new job; "cancel" uses Guid.Empty when no ID is given, then returns the list;
    /// anything else is an error. Only InvalidOperationException and UnauthorizedAccessException
    /// become error responses.
    /// </summary>
    UpdateServiceResponse Handle(UpdateServiceRequest request)
    {
        try
        {
            switch (request.Operation)
            {
                case "list":
                    return new(store.List());
                case "schedule":
                    return new([store.Create(request.DueUtc ?? throw new InvalidOperationException("A due time is required."), request.Updates ?? [])]);
                case "cancel":
                    store.Cancel(request.Id ?? Guid.Empty);
                    return new(store.List());
                default:
                    return new(Error: "Unknown request.");
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            return new(Error: exception.Message);
        }
    }
}
