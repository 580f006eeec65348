using System.Security.Principal;
using System.ServiceProcess;
using RENDAREN.Contracts;
using RENDAREN.Core;
using RENDAREN.Management;

namespace RENDAREN.App;

// The built-in providers a policy can target: processes, files and folders,
// threads and services.
internal static class BuiltInObjectProviders
{
    internal static IReadOnlyList<IRendarenObjectProvider> All { get; } =
        [
            new ProcessObjectProvider(), new FileObjectProvider(),
            new ThreadObjectProvider(), new ServiceObjectProvider(),
        ];
}
