/*
 * Loads plug-in assemblies into a non-default load context and rewrites their reads of
 * SystemFonts.DefaultFont to return the WinForms control default font instead. Load reads the file
 * with Mono.Cecil and hands it to Patch. Only when Patch reports a change does it write the
 * rewritten copy to a fresh temporary folder, copy satellite resource assemblies beside it and
 * load that copy; otherwise it loads the original path. FindSatellite and the caller's callback
 * supply the satellite paths.
 */
using System.Drawing;
using System.Globalization;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Rewrites FX call sites that read the process-wide default UI font.
/// The original assembly and its localized satellites are read unchanged; patches affect only plug-in modules loaded
/// through the non-default context.
/// </summary>
internal static class FxFontCompatibility
{
    internal static Assembly Load(
        AssemblyLoadContext context,
        string path,
        Func<string, string, string?> findSatellite)
    {
        // The default context, and modules without the ILOnly flag, are loaded from the original
        // path with no rewriting.
        if (context == AssemblyLoadContext.Default)
            return context.LoadFromAssemblyPath(path);
        using AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(path);
        if ((assembly.MainModule.Attributes & ModuleAttributes.ILOnly) == 0)
            return context.LoadFromAssemblyPath(path);
        if (!Patch(assembly.MainModule))
            return context.LoadFromAssemblyPath(path);

        // A folder keyed by process id and a new GUID keeps each rewritten copy apart, so the
        // write and the satellite copies never meet an existing file.
        string directory = Path.Combine(Path.GetTempPath(), "RENDAREN.MMC.Fx", Environment.ProcessId.ToString(),
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string destination = Path.Combine(directory, Path.GetFileName(path));
        assembly.Write(destination);
        // Walks the current UI culture up its parent chain and stops at the invariant culture,
        // whose name is empty; for de-DE it tries de-DE and then de. Local and GAC folders are
        // searched before the callback, and a culture with no satellite is skipped.
        for (CultureInfo culture = CultureInfo.CurrentUICulture; !string.IsNullOrEmpty(culture.Name); culture = culture.Parent)
        {
            string resource = $"{assembly.Name.Name}.resources";
            string? satellite = FindSatellite(path, resource, culture.Name) ?? findSatellite(resource, culture.Name);
            if (satellite == null)
                continue;
            // Uses a culture-named subfolder, the same layout FindSatellite checks beside the
            // source assembly.
            string folder = Path.Combine(directory, culture.Name);
            Directory.CreateDirectory(folder);
            File.Copy(satellite, Path.Combine(folder, resource + ".dll"));
        }
        return context.LoadFromAssemblyPath(destination);
    }

    /// <summary>
    /// Replaces SystemFonts.DefaultFont reads with a host-backed property.
    /// </summary>
    internal static bool Patch(ModuleDefinition module)
    {
        bool changed = false;
        // AllTypes yields each top-level type followed by its nested types, recursively, so
        // methods of nested classes are patched too.
        foreach (TypeDefinition type in module.Types.SelectMany(AllTypes))
        foreach (MethodDefinition method in type.Methods.Where(m => m.HasBody))
        foreach (Instruction instruction in method.Body.Instructions)
        {
            // Only the call operand is swapped and the opcode stays. Both getters are static and
            // return Font, so the stack shape is unchanged.
            if (instruction.Operand is MethodReference {Name: "get_DefaultFont"} reference &&
                reference.DeclaringType?.FullName == "System.Drawing.SystemFonts")
            {
                instruction.Operand = module.ImportReference(
                    typeof(FxSystemFonts).GetProperty(nameof(FxSystemFonts.DefaultFont))!.GetMethod!);
                changed = true;
            }
        }
        return changed;
    }

    static IEnumerable<TypeDefinition> AllTypes(TypeDefinition type) =>
        type.NestedTypes.SelectMany(AllTypes).Prepend(type);

    /// <summary>
    /// Searches the assembly's own folder and the .NET Framework GAC folders for a satellite assembly.
    /// </summary>
    static string? FindSatellite(string source, string name, string culture)
    {
        string local = Path.Combine(Path.GetDirectoryName(source)!, culture, name + ".dll");
        if (File.Exists(local))
            return local;
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (string root in new[]
                 {
                     Path.Combine(windows, "assembly", "GAC_MSIL"),
                     Path.Combine(windows, "Microsoft.NET", "assembly", "GAC_MSIL")
                 })
        {
            string folder = Path.Combine(root, name);
            if (!Directory.Exists(folder))
                continue;
            foreach (string directory in Directory.EnumerateDirectories(folder))
            {
                // The underscores around the culture keep "de" from matching a folder named for
                // "de-DE".
                if (Path.GetFileName(directory).Contains("_" + culture + "_", StringComparison.OrdinalIgnoreCase))
                {
                    string candidate = Path.Combine(directory, name + ".dll");
                    if (File.Exists(candidate))
                        return candidate;
                }
            }
        }
        return null;
    }
}

/// <summary>The host's default UI font, read by patched FX modules in place of SystemFonts.DefaultFont.</summary>
public static class FxSystemFonts
{
    public static Font DefaultFont => System.Windows.Forms.Control.DefaultFont;
}
