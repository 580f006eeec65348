/*
 * Finds and inspects Windows services through ServiceController. Search reads all services, keeps
 * those whose service name (ordinal) or display name (current culture) contains the trimmed query,
 * caps the count and disposes every controller. Inspect opens the service named by the reference
 * Id and returns its properties plus DependsOn and Dependent relations. The relations are built
 * with the same Reference helper, so each can be inspected again through this provider.
 */
using System.ComponentModel;
using System.Globalization;
using System.ServiceProcess;
using RENDAREN.Contracts;

namespace RENDAREN.App;

// The service control manager exists only on Windows; elsewhere the provider finds nothing.
internal sealed class ServiceObjectProvider : IRendarenObjectProvider
{
    public string TypeId => RendarenObjectKinds.Service;
    public string TypeName => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Dienste" : "Services";

    public IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50)
    {
        if (maxResults <= 0 || !OperatingSystem.IsWindows()) return [];
        ServiceController[] services = ServiceController.GetServices();
        try
        {
            // An empty query matches every service, since IndexOf of an empty string is 0. Results
            // are not sorted.
            return services.Where(s => s.ServiceName.IndexOf(query.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                    || s.DisplayName.IndexOf(query.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)
                .Take(maxResults).Select(Reference).ToArray();
        }
        finally { foreach (ServiceController service in services) service.Dispose(); }
    }

    public RendarenObjectSnapshot? Inspect(RendarenObjectReference reference)
    {
        // Like the process provider, this compares the type exactly.
        if (reference.Type != TypeId || !OperatingSystem.IsWindows()) return null;
        using ServiceController service = new(reference.Id);
        bool de = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        // Reading the properties of an unknown or refused service throws one of the caught types,
        // and this provider then returns null.
        try
        {
            return new(
                reference with { Name = service.DisplayName },
                [new(de ? "Dienstname" : "Service name", service.ServiceName),
                 new(de ? "Anzeigename" : "Display name", service.DisplayName),
                 new("Status", service.Status.ToString()),
                 new(de ? "Starttyp" : "Start type", service.StartType.ToString()),
                 new(de ? "Diensttyp" : "Service type", service.ServiceType.ToString())],
                [.. service.ServicesDependedOn.Select(s => new RendarenObjectRelation("DependsOn", Reference(s))),
                 .. service.DependentServices.Select(s => new RendarenObjectRelation("Dependent", Reference(s)))]);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The Id is the service name, which Inspect hands back to the ServiceController constructor.
    /// </summary>
    RendarenObjectReference Reference(ServiceController service) =>
        new(TypeId, service.ServiceName, service.DisplayName, Environment.MachineName);
}
