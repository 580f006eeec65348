/*
 * Starts a named Windows service and waits up to 30 seconds for Running; the captured state is the
 * service status name. Apply counts as done when the status afterwards is Running. Restore checks
 * for drift, then stops the service and waits up to 30 seconds only if it was Stopped before; any
 * other earlier status is left as it is. Off Windows, every call that opens the controller throws
 * PlatformNotSupportedException.
 */
using System.ServiceProcess;

namespace RENDAREN.Admin.Repairs;

/// <summary>Starts a Windows service; the undo stops it again if it was stopped before. Off Windows there is no service manager.</summary>
public sealed class ServiceStartRepair(string name) : IRepairOperation
{
    public string Kind => "service-start";
    public string Target => name;
    public string Request => name;
    public bool Reversible => true;

    public string Capture()
    {
        using var service = Controller();
        return service.Status.ToString();
    }

    public void Apply()
    {
        using var service = Controller();
        service.Start();
        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
    }

    public bool IsApplied(string before, string actualAfter) => actualAfter == nameof(ServiceControllerStatus.Running);

    public void Restore(string before, string expectedAfter)
    {
        if (Capture() != expectedAfter) throw new InvalidOperationException(Strings.Repair_Drift);
        if (before != nameof(ServiceControllerStatus.Stopped)) return;
        using var service = Controller();
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
    }

    public bool IsRestored(string before) => Capture() == before;

    private ServiceController Controller()
        => OperatingSystem.IsWindows() ? new ServiceController(name) : throw new PlatformNotSupportedException();
}
