/*
 * Builds patched copies of the installed Server Manager executable and its shared Common library,
 * caches them under local application data and returns the patched executable's path. Both
 * assemblies are read with Mono.Cecil. The Common library gets a fixed high version, the
 * executable's Tools menu launch call and Common's LaunchProcess are redirected to a bridge type
 * loaded from the helper assembly, and the notification-dialog check in the Chrome type is
 * replaced. The rewritten bytes are hashed to choose a cache folder, and files there are written
 * only when absent or different.
 */
using System.Security.Cryptography;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RENDAREN.App.Hosting;

internal static class ServerManagerCompatibility
{
    internal static string AssemblyPath(string helper)
    {
        string systemPath = Path.Combine(Environment.SystemDirectory, "ServerManager.exe");
        // Single throws unless exactly one Common library exists anywhere under its GAC folder.
        string commonPath = Directory.EnumerateFiles(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Microsoft.NET", "assembly", "GAC_MSIL",
            "Microsoft.Windows.ServerManager.Common"), "Microsoft.Windows.ServerManager.Common.dll",
            SearchOption.AllDirectories).Single();
        using var _system = AssemblyDefinition.ReadAssembly(systemPath);
        using var common = AssemblyDefinition.ReadAssembly(commonPath);
        // Captured before the version is overwritten, so the attribute below can record the
        // shipped version.
        string version = common.Name.Version.ToString();
        common.Name.Version = new(10, 0, 0, 65000);
        if (!common.CustomAttributes.Any(a => a.AttributeType.FullName == "System.Resources.SatelliteContractVersionAttribute"))
        {
            var type = new TypeReference("System.Resources", "SatelliteContractVersionAttribute", common.MainModule, common.MainModule.TypeSystem.CoreLibrary);
            var constructor = new CustomAttribute(new MethodReference(".ctor", common.MainModule.TypeSystem.Void, type) { HasThis = true, Parameters = { new ParameterDefinition(common.MainModule.TypeSystem.String) } });
            // The attribute makes the resource manager look for satellite assemblies under the
            // recorded version rather than the new 10.0.0.65000.
            constructor.ConstructorArguments.Add(new CustomAttributeArgument(common.MainModule.TypeSystem.String, version));
            common.CustomAttributes.Add(constructor);
        }

        var owner = _system.MainModule.GetType("Microsoft.Windows.ServerManager.Chrome") ?? throw new NotSupportedException(Strings.ServerManager_LoadFailed);
        using var bridgeAssembly = AssemblyDefinition.ReadAssembly(helper);
        var bridge = _system.MainModule.ImportReference(bridgeAssembly.MainModule.GetType("RENDAREN.ServerManager.Host.ToolLaunchBridge")
            .Methods.Single(m => m.Name == "Launch"));
        int replacements = 0;
        // AllTypes also walks nested types, so generated classes for lambdas inside
        // ToolsMenuActions are searched too.
        foreach (var type in AllTypes(_system.MainModule.Types).Where(t => t.FullName.StartsWith("Microsoft.Windows.ServerManager.ViewModel.ToolsMenuActions", StringComparison.Ordinal)))
            foreach (var method in type.Methods.Where(m => m.HasBody))
                foreach (var instruction in method.Body.Instructions)
                    if (instruction.Operand is MethodReference { Name: "LaunchProcess", DeclaringType.FullName: "Microsoft.Windows.ServerManager.Common.GeneralHelper", Parameters.Count: 5 })
                        { instruction.OpCode = OpCodes.Call; instruction.Operand = bridge; replacements++; }
        // Exactly one call site must match; zero or several means an unfamiliar build, and nothing
        // is written.
        if (replacements != 1) throw new NotSupportedException("The installed Server Manager has an unsupported Tools menu launch sequence.");
        var general = common.MainModule.GetType("Microsoft.Windows.ServerManager.Common.GeneralHelper");
        var resolver = general.Methods.Single(m => m.Name == "LaunchProcess" && m.Parameters.Count == 5 && m.HasBody);
        var dependency = common.MainModule.ImportReference(bridgeAssembly.MainModule.GetType("RENDAREN.ServerManager.Host.ToolLaunchBridge")
            .Methods.Single(m => m.Name == "TryLaunch"));
        var il = resolver.Body.GetILProcessor();
        var next = resolver.Body.Instructions[0];
        // The prologue pushes all five arguments, calls TryLaunch, and branches to the original
        // first instruction when it returns false. When it returns true the method returns at
        // once, so the bridge can take over a launch before the stock code runs.
        foreach (var parameter in resolver.Parameters) il.InsertBefore(next, il.Create(OpCodes.Ldarg, parameter));
        il.InsertBefore(next, il.Create(OpCodes.Call, dependency));
        il.InsertBefore(next, il.Create(OpCodes.Brfalse, next));
        il.InsertBefore(next, il.Create(OpCodes.Ret));

        foreach (var method in owner.Methods.Where(m => m.HasBody))
            foreach (var instruction in method.Body.Instructions)
                if (instruction.Operand is MethodReference { Name: "ShouldShow", DeclaringType.Name: "WindowsAdminCenterNotificationDialog" })
                {
                    // Each matching ShouldShow call is replaced in place by a load of the constant
                    // 0.
                    instruction.OpCode = OpCodes.Ldc_I4_0;
                    instruction.Operand = null;
                }

        using var systemOutput = new MemoryStream();
        using var commonOutput = new MemoryStream();
        _system.Write(systemOutput);
        common.Write(commonOutput);
        var assemblies = new Dictionary<string, byte[]>
        {
            ["ServerManager.exe"] = systemOutput.ToArray(),
            ["Microsoft.Windows.ServerManager.Common.dll"] = commonOutput.ToArray()
        };
        // Hashes the two images concatenated in dictionary order, and the first 24 hex digits name
        // the folder, so a different Server Manager build or a different patch lands in a separate
        // folder.
        string key = Convert.ToHexString(SHA256.HashData(assemblies.Values.SelectMany(bytes => bytes).ToArray()));
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENDAREN", "Cache", "ServerManager", key[..24]);
        Directory.CreateDirectory(directory);
        foreach (var item in assemblies)
        {
            string path = Path.Combine(directory, item.Key);
            // A file that already matches the new bytes is left in place.
            if (!File.Exists(path) || !SHA256.HashData(File.ReadAllBytes(path)).SequenceEqual(SHA256.HashData(item.Value)))
            {
                string candidate = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    File.WriteAllBytes(candidate, item.Value);
                    // Writing under a temporary name and then moving it over the target means the
                    // target never holds a partial write; the finally removes the temporary file
                    // if the move did not happen.
                    File.Move(candidate, path, true);
                }
                finally { if (File.Exists(candidate)) File.Delete(candidate); }
            }
        }
        return Path.Combine(directory, "ServerManager.exe");
    }

    private static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
    {
        // Yields each type before its nested types, depth first.
        foreach (var type in types) { yield return type; foreach (var nested in AllTypes(type.NestedTypes)) yield return nested; }
    }
}
