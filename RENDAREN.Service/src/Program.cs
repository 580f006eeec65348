using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RENDAREN.Management;

namespace RENDAREN.Service;

/// <summary>RENDAREN.Service: a Windows service on Windows, a console process elsewhere. It hosts the
/// server connection (reports, tasks, the App's pipe) and, on Windows, the management pipe.</summary>
internal static class Program
{
    static Task Main(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .UseWindowsService(options => options.ServiceName = "RENDAREN.Service")
            .ConfigureServices(services => services.AddHostedService<ServerConnectionWorker>().AddHostedService<ManagementWorker>())
            .Build()
            .RunAsync();
}

/// <summary>Answers the management pipe (RENDAREN.Management) for the signed-in sessions. Windows only: the pipe's caller
/// and session come from Windows.</summary>
internal sealed class ManagementWorker : BackgroundService
{
    protected override Task ExecuteAsync(CancellationToken stop)
    {
        if (!OperatingSystem.IsWindows()) return Task.CompletedTask;
        var store = new ManagementMachineStore();
        return new ManagementPipeHost(new ManagementEngine(store, ManagementTrust.VendorKeys, audit: store.Audit)).ListenAsync(stop);
    }
}
