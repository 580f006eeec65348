using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using RENDAREN.Contracts;
using RENDAREN.Management;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

/// <summary>One plugin found at start-up: either a module, or why it was set aside.
/// The module's load context is kept apart from the application's own, so it can
/// be unloaded again when the module is removed.</summary>
internal sealed record ModulePluginLoad(
    IRendarenModule? Module, ModulePluginLoader.PluginLoadContext? LoadContext, string? Error);

/// <summary>Loads installed product modules, one per subfolder of the given
/// directory. Each module carries its own <c>module.json</c> and its own assemblies,
/// which are loaded in isolation - so two modules can depend on different minor
/// versions of the same library without either of them noticing.</summary>
internal static class ModulePluginLoader
{
    /// <summary>The SDK surface every module compiles against. It is loaded once,
    /// into the default context, so <c>IRendarenModule</c> and the rest are the same
    /// type for the core and every module.</summary>
    private static readonly HashSet<string> Sdk = new(StringComparer.OrdinalIgnoreCase)
    {
        "RENDAREN.Contracts", "RENDAREN.Core", "RENDAREN.DeviceIdentity", "RENDAREN.Management", "RENDAREN.Theming",
        "RENDAREN.UI.WinForms", "RENDAREN.UI.WinForms.Cef",
    };

    /// <summary>A manifest's wire form. Read case-insensitively so a manifest written
    /// by hand or by a different tool still reads.</summary>
    private sealed record Manifest(string Id, string Assembly, string Type);

    /// <summary>Is this one of the SDK's own assemblies - the interface a module
    /// targets, or the host framework its UI sits on - rather than something a
    /// module brought with it?</summary>
    private static bool IsShared(string name) =>
        Sdk.Contains(name) || name.StartsWith("CefSharp", StringComparison.OrdinalIgnoreCase);

    /// <summary>RENDAREN assemblies a module must never bring: the core's own, outside
    /// the SDK. A module that carries its own copy of one of them is refused outright.</summary>
    private static bool IsRendarenOwn(string name) =>
        name.StartsWith("RENDAREN.", StringComparison.OrdinalIgnoreCase)
        && !Sdk.Contains(name)
        && !name.Equals("RENDAREN.SDK", StringComparison.OrdinalIgnoreCase)
        && !name.Equals("RENDAREN.UI.Wpf", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<ModulePluginLoad> Load(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        List<ModulePluginLoad> result = [];
        foreach (string moduleDirectory in Directory.EnumerateDirectories(directory).Order(StringComparer.OrdinalIgnoreCase))
        {
            PluginLoadContext? context = null;
            try
            {
                Manifest manifest = JsonSerializer.Deserialize<Manifest>(
                    File.ReadAllText(Path.Combine(moduleDirectory, "module.json")),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? throw new InvalidDataException(Strings.Plugin_ManifestInvalid);
                if (string.IsNullOrWhiteSpace(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Assembly)
                    || string.IsNullOrWhiteSpace(manifest.Type))
                    throw new InvalidDataException(Strings.Plugin_ManifestIncomplete);
                if (manifest.Id.StartsWith("rendaren.", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(string.Format(Strings.Plugin_ReservedId, manifest.Id));

                // The assembly belongs under its own folder - a manifest that points
                // elsewhere on the disk is refused.
                string root = Path.GetFullPath(moduleDirectory);
                string assemblyPath = Path.GetFullPath(Path.Combine(root, manifest.Assembly));
                if (!assemblyPath.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                                             StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Strings.Plugin_AssemblyOutside);
                if (!File.Exists(assemblyPath))
                    throw new FileNotFoundException(Strings.Plugin_AssemblyMissing, assemblyPath);
                if (AssemblyName.GetAssemblyName(assemblyPath).Name is { } self
                    && (IsRendarenOwn(self) || Sdk.Contains(self)))
                    throw new InvalidDataException(string.Format(Strings.Plugin_RendarenAssembly, self));

                context = new PluginLoadContext(assemblyPath);
                // The module and its dependencies are read from the file; whatever is
                // already loaded is reused, rather than doubled.
                System.Reflection.Assembly loaded;
                loaded = context.Load();
                AssemblyName? reference = loaded.GetReferencedAssemblies()
                    .FirstOrDefault(r => IsRendarenOwn(r.Name ?? ""));
                if (reference is not null)
                    throw new InvalidDataException(string.Format(Strings.Plugin_RendarenAssembly, reference.Name));

                // The type comes from this module's own assembly: the name alone is
                // not enough, since another context may carry one of the same name.
                Type type = loaded.GetType(manifest.Type, throwOnError: true,
                                           ignoreCase: false)!;
                if (type.IsAbstract || !typeof(IRendarenModule).IsAssignableFrom(type))
                    throw new InvalidDataException(string.Format(Strings.Plugin_NotAModule, manifest.Type));
                IRendarenModule module = Activator.CreateInstance(type) as IRendarenModule
                    ?? throw new InvalidDataException(string.Format(Strings.Plugin_NoConstructor, manifest.Type));
                if (!string.Equals(module.Descriptor.Id, manifest.Id, StringComparison.OrdinalIgnoreCase))
                {
                    module.Dispose();
                    throw new InvalidDataException(string.Format(
                        Strings.Plugin_IdMismatch, manifest.Id, module.Descriptor.Id));
                }

                result.Add(new(module, context, null));
                context = null; // kept for the life of the module
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                context?.Unload();
                string message = (exception as TargetInvocationException)?.InnerException?.Message
                    ?? exception.Message;
                result.Add(new(null, null, Path.GetFileName(moduleDirectory) + ": " + message));
            }
        }
        return result;
    }

    /// <summary>net48 has no collectible load context: the module is loaded with
    /// <c>Assembly.LoadFrom</c>, so its dependencies resolve from its own folder and the
    /// shared SDK from the application's. It stays loaded until the process ends.</summary>
    internal sealed class PluginLoadContext(string assemblyPath)
    {
        internal System.Reflection.Assembly Load() => System.Reflection.Assembly.LoadFrom(assemblyPath);

        internal void Unload() { }
    }
}
