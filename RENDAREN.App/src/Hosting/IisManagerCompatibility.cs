using Mono.Cecil;

namespace RENDAREN.App.Hosting;

/// <summary>The IIS Manager library the host (RENDAREN.ServerManager.Host) loads: a copy of inetsrv's Microsoft.Web.Management.dll in the
/// RENDAREN cache, with a version of its own so that no other copy is bound in its place.</summary>
internal static class IisManagerCompatibility
{
    internal static string AssemblyPath(string helper)
    {
        using var management = AssemblyDefinition.ReadAssembly(Path.Combine(Environment.SystemDirectory, "inetsrv", "Microsoft.Web.Management.dll"));
        management.Name.Version = new(10, 0, 0, 65000);
        using var output = new MemoryStream();
        management.Write(output);
        return DsacCompatibility.Cache("IisManager", "Microsoft.Web.Management.dll", output.ToArray());
    }
}
