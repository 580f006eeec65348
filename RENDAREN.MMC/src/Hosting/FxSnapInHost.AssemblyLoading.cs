/*
 * Finds, checks and loads managed assemblies for hosted snap-ins, and builds IL-patched copies of
 * two system assemblies with Mono.Cecil. The probes look under a snap-in's application base, under
 * WinSxS and under the GAC roots. The WinSxS and GAC probes only gather candidate paths and leave
 * the choice to TryLoadBestMatch, which reads each candidate's identity before loading one. Every
 * probe load goes through FxFontCompatibility.Load with FindWinSxsSatellitePath as its callback,
 * and a failed load returns null so the caller can try its next probe. The patch builders rewrite
 * method bodies or P/Invoke data in memory, and only then write and load the result.
 */
using System.IO;
using System.Reflection;
using RENDAREN.MMC.Native;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RENDAREN.MMC.Hosting;

internal static partial class FxSnapInHost
{
    /// <summary>
    /// Loads the module DLL registered under a snap-in's own <c>ApplicationBase</c>. When a
    /// <paramref name="requestedIdentity"/> is given, the candidate's name and public key token are checked from its
    /// metadata first, and a mismatching file is rejected.
    /// </summary>
    private static Assembly? TryLoadFromApplicationBase(
        AssemblyLoadContext context, FxSnapInInfo info, string moduleDllName, AssemblyName? requestedIdentity = null)
    {
        // Without a registered ApplicationBase there is nothing to probe, so the caller's other
        // probes take over.
        if (string.IsNullOrEmpty(info.ApplicationBase))
            return null;

        // The file probed is info.ModuleName under ApplicationBase; moduleDllName only appears in
        // the trace message below.
        var candidatePath = Path.Combine(info.ApplicationBase, info.ModuleName);
        if (!File.Exists(candidatePath))
            return null;

        // The identity pre-check runs only when the caller names an identity; otherwise the file
        // at candidatePath is loaded as it stands.
        if (requestedIdentity is not null)
        {
            try
            {
                // Cecil reads the metadata without loading the file, so a mismatching candidate is
                // turned away before anything enters the load context.
                using var def = AssemblyDefinition.ReadAssembly(candidatePath);
                var candidateName = def.Name;
                // An empty requested name skips this check, and names compare case-insensitively,
                // so a candidate named "foo" passes a request for "Foo".
                if (!string.IsNullOrEmpty(requestedIdentity.Name)
                    && !string.Equals(candidateName.Name, requestedIdentity.Name, StringComparison.OrdinalIgnoreCase))
                {
                    SnapInDiagnostics.Trace(
                        $"FxSnapInHost: ApplicationBase candidate {candidatePath} has a mismatched Name " +
                        $"('{candidateName.Name}' vs requested '{requestedIdentity.Name}') - rejected.");
                    // This return, like the one below, leaves the method from inside the try and
                    // is not caught; only exceptions from reading the metadata reach the catch.
                    return null;
                }

                var requestedToken = requestedIdentity.GetPublicKeyToken();
                // An unsigned request (null or empty token) accepts any candidate token; a signed
                // request rejects a candidate with no token or a different one.
                if (requestedToken is { Length: > 0 })
                {
                    var candidateToken = candidateName.PublicKeyToken;
                    if (candidateToken is null || !candidateToken.AsSpan().SequenceEqual(requestedToken))
                    {
                        SnapInDiagnostics.Trace(
                            $"FxSnapInHost: ApplicationBase candidate {candidatePath} has a mismatched PublicKeyToken - rejected.");
                        return null;
                    }
                }
            }
            catch
            {
                // Not a readable PE/no CLI metadata at all - ignore the pre-check and let the actual load below decide.
            }
        }

        try
        {
            SnapInDiagnostics.Trace(
                $"FxSnapInHost: loading '{moduleDllName}' from registered ApplicationBase {candidatePath}");
            // Any exception from the load is swallowed below and turned into null.
            return FxFontCompatibility.Load(context, candidatePath, FindWinSxsSatellitePath);
        }
        catch
        {
            // One unreadable candidate must not block the rest of this method's fallback path.
            return null;
        }
    }

    /// <summary>
    /// Probes one application base directory for an assembly by file name only; unlike
    /// TryLoadFromApplicationBase, it checks no identity before loading.
    /// </summary>
    private static Assembly? TryLoadFromApplicationBaseDirectory(AssemblyLoadContext context, string applicationBase, AssemblyName name)
    {
        if (string.IsNullOrEmpty(applicationBase) || name.Name is null)
            return null;

        // Candidate order is the probe order, from most specific culture to neutral; the first
        // file that exists wins.
        var candidates = new List<string>();
        if (!string.IsNullOrEmpty(name.CultureName))
        {
            candidates.Add(Path.Combine(applicationBase, name.CultureName, name.Name + ".dll"));
            // For a request named Foo with culture "de-DE" the list is <base>\de-DE\Foo.dll, then
            // <base>\de\Foo.dll, then <base>\Foo.dll; a culture with no dash, such as "de", adds
            // one culture path, and dashIndex > 0 skips a culture that starts with a dash.
            var dashIndex = name.CultureName.IndexOf('-');
            if (dashIndex > 0)
                candidates.Add(Path.Combine(applicationBase, name.CultureName[..dashIndex], name.Name + ".dll"));
        }

        candidates.Add(Path.Combine(applicationBase, name.Name + ".dll"));

        // FirstOrDefault checks the paths in list order and stops at the first existing file, so
        // later candidates are never touched.
        var selectedPath = candidates.FirstOrDefault(File.Exists);
        if (selectedPath is null)
            return null;

        try
        {
            return FxFontCompatibility.Load(context, selectedPath, FindWinSxsSatellitePath);
        }
        catch
        {
            // An unreadable or incompatible candidate DLL must not prevent the remaining resolver probes from running.
            return null;
        }
    }

    /// <summary>
    /// Looks for WinSxS component directories of the requested assembly and leaves the version and
    /// identity choice to TryLoadBestMatch.
    /// </summary>
    private static Assembly? TryLoadFromWinSxs(AssemblyLoadContext context, AssemblyName requested)
    {
        var winSxs = Path.Combine(WindowsDirectory, "WinSxS");
        if (!Directory.Exists(winSxs))
            return null;

        // Directory names are matched in lowercase (msil_foo_* for a request named Foo), while the
        // DLL inside keeps the requested casing; the query is lazy, so the enumeration actually
        // runs inside TryLoadBestMatch.
        var candidatePaths = new[] { "msil", "amd64" }
            .SelectMany(arch => Directory.EnumerateDirectories(winSxs, $"{arch}_{requested.Name!.ToLowerInvariant()}_*"))
            .Select(dir => Path.Combine(dir, requested.Name + ".dll"))
            .Where(File.Exists);

        return TryLoadBestMatch(context, requested, candidatePaths);
    }

    /// <summary>
    /// Collects every version directory of the requested assembly from the classic and .NET 4 GAC roots
    /// (MSIL and 64-bit) and loads the best match among them.
    /// </summary>
    private static Assembly? TryLoadFromGac(AssemblyLoadContext context, AssemblyName requested)
    {
        // Candidates from all four roots go into one list; TryLoadBestMatch orders by version with
        // a stable sort, so where two roots hold the same version, the root listed earlier here
        // wins.
        var candidatePaths = new List<string>();
        foreach (var gacRoot in new[]
        {
            Path.Combine(WindowsDirectory, "assembly", "GAC_MSIL"),
            Path.Combine(WindowsDirectory, "Microsoft.NET", "assembly", "GAC_MSIL"),
            Path.Combine(WindowsDirectory, "assembly", "GAC_64"),
            Path.Combine(WindowsDirectory, "Microsoft.NET", "assembly", "GAC_64"),
        })
        {
            // requested.Name is assumed non-null here; a root without a directory for the name is
            // skipped rather than treated as a failure.
            var nameDirectory = Path.Combine(gacRoot, requested.Name!);
            if (!Directory.Exists(nameDirectory))
                continue;

            // Each version subdirectory contributes at most one path, the DLL named after the
            // assembly, and only if that file exists.
            candidatePaths.AddRange(Directory.EnumerateDirectories(nameDirectory)
                .Select(versionDir => Path.Combine(versionDir, requested.Name + ".dll"))
                .Where(File.Exists));
        }

        return TryLoadBestMatch(context, requested, candidatePaths);
    }

    /// <summary>
    /// Reads each candidate's identity with Mono.Cecil, keeps those whose name (and, where possible, culture) matches,
    /// and loads the exact requested version and public key token if present - otherwise the highest version found.
    /// </summary>
    internal static Assembly? TryLoadBestMatch(
        AssemblyLoadContext context, AssemblyName requested, IEnumerable<string> candidatePaths)
    {
        // A null or empty token means the request is unsigned, and the exact-match rule below then
        // demands an unsigned candidate as well.
        var requestedToken = requested.GetPublicKeyToken();

        var candidates = new List<(string Path, AssemblyNameDefinition Identity)>();
        // Every candidate is opened and read before any filtering, so a long candidate list costs
        // one metadata read per file.
        foreach (var path in candidatePaths)
        {
            try
            {
                using var def = AssemblyDefinition.ReadAssembly(path);
                candidates.Add((path, def.Name));
            }
            catch
            {
                // Not a readable PE / no CLI metadata at all (e.g. a native DLL) - skip it.
            }
        }

        // Names compare case-insensitively against the metadata name, not the file name, so a
        // renamed file is judged by its real identity.
        var nameMatched = candidates.Where(candidate => string.Equals(candidate.Identity.Name, requested.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // A null culture keeps all name matches, while an empty culture name is not null and keeps
        // only candidates whose Culture equals it.
        var cultureMatched = requested.CultureName is null
            ? nameMatched
            : nameMatched.Where(candidate => string.Equals(candidate.Identity.Culture, requested.CultureName, StringComparison.OrdinalIgnoreCase)).ToList();
        // If no candidate carries the requested culture, the code falls back to all name matches
        // instead of failing.
        var effective = cultureMatched.Count > 0 ? cultureMatched : nameMatched;

        var selected = requested.Version is null
            ? default
            : effective.FirstOrDefault(candidate =>
                candidate.Identity.Version == requested.Version
                && (requestedToken is null || requestedToken.Length == 0
                    ? candidate.Identity.PublicKeyToken is null || candidate.Identity.PublicKeyToken.Length == 0
                    : candidate.Identity.PublicKeyToken is not null && candidate.Identity.PublicKeyToken.AsSpan().SequenceEqual(requestedToken)));
        // The default tuple has a null Path, which marks "nothing found" for both the exact search
        // and this fallback.
        if (selected.Path is null)
            selected = effective.OrderByDescending(s => s.Identity.Version).FirstOrDefault();
        if (selected.Path is null)
            return null;

        try
        {
            return FxFontCompatibility.Load(context, selected.Path, FindWinSxsSatellitePath);
        }
        catch
        {
            // An unreadable or incompatible candidate DLL must not prevent the remaining resolver probes from running.
            return null;
        }
    }

    /// <summary>
    /// Callers get the value of LazyPatchedManagementConsole instead of calling
    /// LoadPatchedManagementConsole themselves.
    /// </summary>
    internal static Assembly GetPatchedManagementConsole()
    {
        return LazyPatchedManagementConsole.Value;
    }

    /// <summary>
    /// Returns an IL-patched copy of the GAC's <c>Microsoft.ManagementConsole.dll</c> in which
    /// <c>Status.RegisterSponsor</c> and <c>Status.Close</c> do nothing.
    /// </summary>
    private static Assembly? LoadPatchedManagementConsole()
    {
        // With no GAC copy there is nothing to patch, so this throws instead of returning null.
        var sourcePath = FindGacPath("Microsoft.ManagementConsole")
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MicrosoftManagementconsoleDllNotFoundInTheGac);
        // The definition stays open until the method ends, which covers the write to the memory
        // stream below.
        using var def = AssemblyDefinition.ReadAssembly(sourcePath);

        // Status's lifetime callbacks are emptied to a bare return.
        foreach (var methodName in new[] { "RegisterSponsor", "Close" })
        {
            // Exception handlers and locals are cleared along with the instructions because they
            // would otherwise describe a body that is gone; the lone ret fits methods that return
            // nothing.
            var method = def.MainModule.GetType("Microsoft.ManagementConsole.Status").Methods.First(m => m.Name == methodName);
            method.Body.Instructions.Clear();
            method.Body.ExceptionHandlers.Clear();
            method.Body.Variables.Clear();
            var il = method.Body.GetILProcessor();
            il.Append(il.Create(OpCodes.Ret));
        }

        using var stream = new MemoryStream();
        // The patched image exists only in memory and is loaded from its bytes, so this assembly
        // has no file path of its own.
        def.Write(stream);
        var loadedAssembly = Assembly.Load(stream.ToArray());
        SnapInDiagnostics.Trace("FxSnapInHost: loaded IL-patched Microsoft.ManagementConsole.dll (Status.RegisterSponsor/Close neutered)");
        return loadedAssembly;
    }

    /// <summary>The highest-sorting GAC copy of an MSIL assembly, the .NET 4 GAC before the classic one.</summary>
    internal static string? FindGacPath(string name)
    {
        // The .NET 4 GAC is searched first, and a hit there ends the search even if the classic
        // GAC has a later version.
        foreach (var root in new[] { Path.Combine(WindowsDirectory, "Microsoft.NET", "assembly", "GAC_MSIL"), Path.Combine(WindowsDirectory, "assembly", "GAC_MSIL") })
        {
            var directory = Path.Combine(root, name);
            // Directories are ordered by name as text, not by version, so a name beginning v4.0_9
            // sorts above one beginning v4.0_10; the first directory that holds the DLL wins.
            var path = Directory.Exists(directory)
                ? Directory.EnumerateDirectories(directory).OrderByDescending(d => d).Select(d => Path.Combine(d, name + ".dll")).FirstOrDefault(File.Exists)
                : null;
            if (path != null)
                return path;
        }
        return null;
    }

    /// <summary>
    /// GradientPanel.OnPaint returns at once for a zero-width or zero-height panel, whose empty rectangle its
    /// gradient brush cannot be made for.
    /// </summary>
    private static void PatchGradientPanelOnPaint(ModuleDefinition module)
    {
        // The type is found by its short name across all types, nested ones included, so the first
        // type named GradientPanel is the one patched.
        var panel = module.GetTypes().FirstOrDefault(t => t.Name == "GradientPanel")
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MiguicontrolsPatchGradientpanelTypeNotFound);
        var onPaint = panel.Methods.FirstOrDefault(m => m.Name == "OnPaint" && m.HasBody)
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MiguicontrolsPatchGradientpanelOnpaintNotFound);
        var il = onPaint.Body.GetILProcessor();
        // The original first instruction is captured before insertion, so the guard's last branch
        // jumps into the untouched body.
        var first = onPaint.Body.Instructions[0];
        // This ldarg.0 is both the start of the height check and the branch target of the width
        // check.
        var height = il.Create(OpCodes.Ldarg_0);
        // The guard reads: if Width > 0 go to the height check, else return; if Height > 0 go to
        // the original body, else return. For a panel 100 wide and 0 high, the width test jumps, 0
        // > 0 fails and the method returns; negative sizes return as well.
        Instruction[] guard =
        [
            il.Create(OpCodes.Ldarg_0), il.Create(OpCodes.Call, module.ImportReference(typeof(System.Windows.Forms.Control).GetProperty("Width")!.GetGetMethod()!)),
            il.Create(OpCodes.Ldc_I4_0), il.Create(OpCodes.Bgt, height), il.Create(OpCodes.Ret),
            height, il.Create(OpCodes.Call, module.ImportReference(typeof(System.Windows.Forms.Control).GetProperty("Height")!.GetGetMethod()!)),
            il.Create(OpCodes.Ldc_I4_0), il.Create(OpCodes.Bgt, first), il.Create(OpCodes.Ret),
        ];
        // Each instruction is inserted before first, which keeps the guard in array order ahead of
        // the original body.
        foreach (var instruction in guard)
            il.InsertBefore(first, instruction);
    }

    /// <summary>
    /// NativeMethods.SecureZeroMemory imports an entry point kernel32 does not export (it is an inline function);
    /// RtlZeroMemory takes the same arguments.
    /// </summary>
    private static void PatchSecureZeroMemoryEntryPoint(ModuleDefinition module)
    {
        // A NativeMethods type that declares SecureZeroMemory is preferred; otherwise the first
        // type named NativeMethods is taken, and it must then carry the method or the next lookup
        // throws.
        var nativeMethods = module.GetTypes().FirstOrDefault(t => t.Name == "NativeMethods" && t.Methods.Any(m => m.Name == "SecureZeroMemory"))
            ?? module.GetTypes().FirstOrDefault(t => t.Name == "NativeMethods")
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MiguicontrolsPatchNativemethodsTypeNotFound);
        var method = nativeMethods.Methods.FirstOrDefault(m => m.Name == "SecureZeroMemory" && m.HasPInvokeInfo)
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MiguicontrolsPatchNativemethodsSecurezeromemoryNotFound);
        // Only the entry point name changes; the DLL name and the managed signature stay as they
        // were.
        method.PInvokeInfo.EntryPoint = "RtlZeroMemory";
    }

    /// <summary>Picks the highest-sorting WinSxS MSIL directory that contains the given DLL.</summary>
    private static string? FindWinSxsPath(string name)
    {
        var winSxs = Path.Combine(WindowsDirectory, "WinSxS");
        if (!Directory.Exists(winSxs))
            return null;

        // Candidates are ordered by directory name as text, and the first one that contains the
        // DLL is returned, so a higher-sorting directory without the file is passed over.
        foreach (var dir in Directory.EnumerateDirectories(winSxs, $"msil_{name.ToLowerInvariant()}_*").OrderByDescending(d => d))
        {
            var path = Path.Combine(dir, name + ".dll");
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Finds a satellite DLL in WinSxS for one exact culture name, taking the highest-sorting directory that contains it.
    /// </summary>
    private static string? FindWinSxsSatellitePath(string name, string cultureName)
    {
        var winSxs = Path.Combine(WindowsDirectory, "WinSxS");
        if (!Directory.Exists(winSxs))
            return null;

        // For name "MIGUIControls.resources" and culture "de-DE" the pattern is
        // msil_miguicontrols.resources_*_de-de_*; only that exact culture is searched, with no
        // fallback to a parent such as "de".
        foreach (var dir in Directory.EnumerateDirectories(winSxs, $"msil_{name.ToLowerInvariant()}_*_{cultureName.ToLowerInvariant()}_*").OrderByDescending(d => d))
        {
            var path = Path.Combine(dir, name + ".dll");
            if (File.Exists(path))
                return path;
        }
        return null;
    }

    /// <summary>
    /// Walks every method body under <paramref name="controlType"/> and retargets a
    /// <c>System.Windows.Forms.MenuItem</c>/<c>System.Windows.Forms.ContextMenu</c> constructor, field, local, cast or
    /// member call to its <c>ContextMenuStrip</c>/<c>ToolStripMenuItem</c> equivalent, then fails if any reference to the
    /// old API is left.
    /// </summary>
    private static void PatchContextMenuAndMenuItemUsage(
        TypeDefinition controlType,
        TypeReference contextMenuStripType,
        MethodReference contextMenuStripCtor,
        MethodReference toolStripMenuItemCtor,
        MethodReference toolStripMenuItemStringCtor,
        MethodReference itemsGetter,
        MethodReference itemsAdd,
        MethodReference itemsClear,
        MethodReference itemsCount,
        MethodReference stripShow,
        MethodReference itemSetText,
        MethodReference itemSetTag,
        MethodReference itemGetTag,
        MethodReference itemAddClick)
    {
        // This wider type set is used only in the final leftover check, so it also catches Menu
        // and MenuItemCollection references the retarget pass below does not rewrite.
        bool IsUnpatchedMenuType(TypeReference type)
        {
            var fullName = type.FullName;
            return fullName is "System.Windows.Forms.ContextMenu" or "System.Windows.Forms.MenuItem"
                or "System.Windows.Forms.Menu" or "System.Windows.Forms.Menu/MenuItemCollection";
        }

        var toolStripMenuItemType = toolStripMenuItemCtor.DeclaringType;

        // Only ContextMenu fields are retyped; a MenuItem field would stay as it is and be
        // reported by the leftover check.
        foreach (var field in controlType.Fields)
        {
            if (field.FieldType.FullName == "System.Windows.Forms.ContextMenu")
                field.FieldType = contextMenuStripType;
        }

        // The count covers only rewritten instruction operands, not retyped fields or locals, and
        // is used only in the closing trace.
        int localsPatched = 0;
        foreach (var method in controlType.Methods)
        {
            if (!method.HasBody)
                continue;

            // Local variables are not members of controlType.Fields and are handled separately.
            foreach (var variable in method.Body.Variables)
            {
                if (variable.VariableType.FullName == "System.Windows.Forms.MenuItem")
                    variable.VariableType = toolStripMenuItemType;
                else if (variable.VariableType.FullName == "System.Windows.Forms.ContextMenu")
                    variable.VariableType = contextMenuStripType;
            }

            foreach (var instruction in method.Body.Instructions)
            {
                switch (instruction.OpCode.Code)
                {
                    // Only the constructor operand changes; the newobj opcode stays, so the new
                    // constructor must take the same arguments as the old one.
                    case Code.Newobj:
                        if (instruction.Operand is MethodReference newObjCtor
                            && newObjCtor.DeclaringType?.FullName == "System.Windows.Forms.MenuItem")
                        {
                            // The parameterless and single-string MenuItem constructors map to
                            // their ToolStripMenuItem twins; any other overload throws because no
                            // replacement is known for it.
                            instruction.Operand = newObjCtor.Parameters.Count switch
                            {
                                0 => toolStripMenuItemCtor,
                                1 when newObjCtor.Parameters[0].ParameterType.FullName == "System.String" => toolStripMenuItemStringCtor,
                                _ => throw new InvalidOperationException(
                                    $"MIGUIControls patch: unexpected MenuItem constructor overload in {controlType.Name} " +
                                    $"({newObjCtor.Parameters.Count} parameter(s), first: {(newObjCtor.Parameters.Count > 0 ? newObjCtor.Parameters[0].ParameterType.FullName : "n/a")}).")
                            };
                            localsPatched++;
                            // This break leaves the switch, so a MenuItem constructor is never
                            // also tested against the ContextMenu case.
                            break;
                        }

                        if (instruction.Operand is MethodReference contextMenuCtor
                            && contextMenuCtor.DeclaringType?.FullName == "System.Windows.Forms.ContextMenu")
                        {
                            instruction.Operand = contextMenuStripCtor;
                            localsPatched++;
                        }
                        break;
                    case Code.Castclass:
                        if (instruction.Operand is TypeReference typeRef && typeRef.FullName == "System.Windows.Forms.MenuItem")
                        {
                            instruction.Operand = toolStripMenuItemType;
                            localsPatched++;
                        }
                        break;
                    // The call or callvirt opcode is kept and only the target changes, so each
                    // replacement must take the same stack arguments as the method it replaces.
                    case Code.Callvirt or Code.Call:
                        if (instruction.Operand is not MethodReference target)
                            break;

                        if (target.DeclaringType.FullName == "System.Windows.Forms.MenuItem" && target.Name == "set_Text")
                        {
                            instruction.Operand = itemSetText;
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.MenuItem" && target.Name == "add_Click")
                        {
                            instruction.Operand = itemAddClick;
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.Menu" && target.Name == "set_Tag")
                        {
                            instruction.Operand = itemSetTag;
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.Menu" && target.Name == "get_Tag")
                        {
                            instruction.Operand = itemGetTag;
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.Menu" && target.Name == "get_MenuItems")
                        {
                            instruction.Operand = itemsGetter;
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.Menu/MenuItemCollection")
                        {
                            instruction.Operand = target.Name switch
                            {
                                "Add" => itemsAdd,
                                "Clear" => itemsClear,
                                "get_Count" => itemsCount,
                                _ => throw new InvalidOperationException(
                                    $"MIGUIControls patch: unexpected MenuItemCollection member '{target.Name}' in {controlType.Name}.{method.Name}.")
                            };
                            localsPatched++;
                        }
                        else if (target.DeclaringType.FullName == "System.Windows.Forms.ContextMenu" && target.Name == "Show")
                        {
                            instruction.Operand = stripShow;
                            localsPatched++;
                        }
                        break;
                }
            }
        }

        // Every instance of the old API should now be gone - anything left behind means this method body contains an
        // IL shape this patcher didn't know to look for.
        var leftovers = new List<string>();
        // The leftover pass runs over fields, locals and every instruction operand again, checking
        // method operands by both declaring type and return type.
        foreach (var field in controlType.Fields)
            if (IsUnpatchedMenuType(field.FieldType))
                leftovers.Add($"field {field.Name}: {field.FieldType.FullName}");
        foreach (var method in controlType.Methods)
        {
            if (!method.HasBody)
                continue;
            foreach (var variable in method.Body.Variables)
                if (IsUnpatchedMenuType(variable.VariableType))
                    leftovers.Add($"{method.Name} local: {variable.VariableType.FullName}");
            foreach (var instruction in method.Body.Instructions)
            {
                if (instruction.Operand is TypeReference typeOperand && IsUnpatchedMenuType(typeOperand))
                    leftovers.Add($"{method.Name}: type operand {typeOperand.FullName}");
                else if (instruction.Operand is MethodReference methodOperand && (IsUnpatchedMenuType(methodOperand.DeclaringType) || IsUnpatchedMenuType(methodOperand.ReturnType)))
                    leftovers.Add($"{method.Name}: member operand {methodOperand.DeclaringType.FullName}::{methodOperand.Name}");
            }
        }

        // Throwing here ends LoadPatchedMiguiControls before its write, so a partly bridged
        // assembly is never saved or loaded.
        if (leftovers.Count > 0)
        {
            throw new InvalidOperationException(
                $"MIGUIControls patch: {controlType.Name} still references the old ContextMenu/MenuItem API after patching - {string.Join("; ", leftovers)}");
        }

        SnapInDiagnostics.Trace($"FxSnapInHost: MIGUIControls patch retargeted {localsPatched} ContextMenu/MenuItem reference(s) in {controlType.Name}.");
    }

    /// <summary>
    /// Callers get the value of LazyPatchedMiguiControls instead of calling
    /// LoadPatchedMiguiControls themselves.
    /// </summary>
    internal static Assembly GetPatchedMiguiControls()
    {
        return LazyPatchedMiguiControls.Value;
    }

    /// <summary>
    /// Returns an IL-patched copy of WinSxS's <c>MIGUIControls.dll</c>: hyperlink opens go through
    /// <see cref="EventCrashRouting"/>, the old ContextMenu/MenuItem usage is bridged to ContextMenuStrip/ToolStripMenuItem,
    /// and the patched file is loaded from a per-process temp folder together with the current UI culture's satellite.
    /// </summary>
    private static Assembly? LoadPatchedMiguiControls()
    {
        // WinSxS is the only source for this file; if it is missing, the method throws.
        var winSxs = FindWinSxsPath("MIGUIControls") ?? throw new InvalidOperationException(Strings.FxSnapInHost_MiguicontrolsDllNotFoundInWinsxs);
        using var def = AssemblyDefinition.ReadAssembly(winSxs);

        var module = def.MainModule;

        // LifecycleEventSource.RegisterLog/UnregisterLog are emptied so no event log source gets registered.
        var maxEventSource = module.GetType("Microsoft.Windows.ManagementUI.CombinedControls.LifecycleEventSource");
        if (maxEventSource is null)
            SnapInDiagnostics.Trace("FxSnapInHost: MIGUIControls - LifecycleEventSource not found, skipping (type not present in this build)");
        else
        {
            var registerLogMethod = maxEventSource.Methods.FirstOrDefault(m => m.Name == "RegisterLog");
            if (registerLogMethod is not null)
            {
                registerLogMethod.Body.Instructions.Clear();
                registerLogMethod.Body.ExceptionHandlers.Clear();
                registerLogMethod.Body.Variables.Clear();
                var il = registerLogMethod.Body.GetILProcessor();
                // RegisterLog's body becomes a bare return of null, so its callers receive null in
                // place of whatever object the old body returned.
                il.Append(il.Create(OpCodes.Ldnull));
                il.Append(il.Create(OpCodes.Ret));
            }

            var unregisterLogMethod = maxEventSource.Methods.FirstOrDefault(m => m.Name == "UnregisterLog");
            if (unregisterLogMethod is not null)
            {
                unregisterLogMethod.Body.Instructions.Clear();
                unregisterLogMethod.Body.ExceptionHandlers.Clear();
                unregisterLogMethod.Body.Variables.Clear();
                var il = unregisterLogMethod.Body.GetILProcessor();
                il.Append(il.Create(OpCodes.Ret));
            }
            SnapInDiagnostics.Trace("FxSnapInHost: MIGUIControls - LifecycleEventSource.RegisterLog/UnregisterLog IL-neutered (no raw Win32 Event Log handles - they block 10s and leave a dangling system handle)");
        }

        // Every Process.Start(string) call in EventPropertiesControl.messageRichTextBox_LinkClicked is redirected
        // to EventCrashRouting.OpenLink.
        var eventPropertiesControl = module.GetType("Microsoft.Windows.ManagementUI.CombinedControls.EventPropertiesControl");
        // The null-conditional lookups let a build without this control or handler skip the
        // redirect silently.
        var messageRichTextBoxLinkClicked = eventPropertiesControl?.Methods.FirstOrDefault(m => m.Name == "messageRichTextBox_LinkClicked");
        if (messageRichTextBoxLinkClicked?.HasBody == true)
        {
            foreach (var instruction in messageRichTextBoxLinkClicked.Body.Instructions)
            {
                // A match needs the Process.Start overload with exactly one string parameter;
                // other Start overloads in the handler are left as they are.
                if (instruction.Operand is MethodReference m
                    && m.DeclaringType.FullName == "System.Diagnostics.Process"
                    && m.Name == "Start"
                    && m.Parameters is [var p]
                    && p.ParameterType.FullName == "System.String")
                {
                    instruction.Operand = module.ImportReference(typeof(EventCrashRouting).GetMethod(nameof(EventCrashRouting.OpenLink))!);
                }
            }
        }

        // ContextMenu/MenuItem -> ContextMenuStrip/ToolStripMenuItem bridge for EventDetailControl and TaskDetailControl.
        var contextMenuStripType = module.ImportReference(typeof(System.Windows.Forms.ContextMenuStrip));
        var contextMenuStripCtor = module.ImportReference(typeof(System.Windows.Forms.ContextMenuStrip).GetConstructor(Type.EmptyTypes)!);
        var toolStripMenuItemCtor = module.ImportReference(typeof(System.Windows.Forms.ToolStripMenuItem).GetConstructor(Type.EmptyTypes)!);
        var toolStripMenuItemStringCtor = module.ImportReference(typeof(System.Windows.Forms.ToolStripMenuItem).GetConstructor(new[] { typeof(string) })!);
        var itemsGetter = module.ImportReference(typeof(System.Windows.Forms.ToolStrip).GetProperty("Items")!.GetGetMethod()!);
        var itemCollectionType = typeof(System.Windows.Forms.ToolStripItemCollection);
        var itemsAdd = module.ImportReference(itemCollectionType.GetMethod("Add", new[] { typeof(System.Windows.Forms.ToolStripItem) })!);
        var itemsClear = module.ImportReference(itemCollectionType.GetMethod("Clear")!);
        var itemsCount = module.ImportReference(itemCollectionType.GetProperty("Count")!.GetGetMethod()!);
        var stripShow = module.ImportReference(typeof(System.Windows.Forms.ContextMenuStrip).GetMethod("Show", new[] { typeof(System.Windows.Forms.Control), typeof(System.Drawing.Point) })!);
        var itemSetText = module.ImportReference(typeof(System.Windows.Forms.ToolStripItem).GetProperty("Text")!.GetSetMethod()!);
        var itemSetTag = module.ImportReference(typeof(System.Windows.Forms.ToolStripItem).GetProperty("Tag")!.GetSetMethod()!);
        var itemGetTag = module.ImportReference(typeof(System.Windows.Forms.ToolStripItem).GetProperty("Tag")!.GetGetMethod()!);
        var itemAddClick = module.ImportReference(typeof(System.Windows.Forms.ToolStripItem).GetEvent("Click")!.GetAddMethod()!);

        // A null type from GetType is passed straight on; PatchContextMenuAndMenuItemUsage throws
        // if either control still uses the old menu API after rewriting.
        PatchContextMenuAndMenuItemUsage(
            module.GetType("Microsoft.Windows.ManagementUI.CombinedControls.EventDetailControl"),
            contextMenuStripType, contextMenuStripCtor, toolStripMenuItemCtor, toolStripMenuItemStringCtor,
            itemsGetter, itemsAdd, itemsClear, itemsCount, stripShow,
            itemSetText, itemSetTag, itemGetTag, itemAddClick);
        PatchContextMenuAndMenuItemUsage(
            module.GetType("Microsoft.Windows.ManagementUI.CombinedControls.TaskDetailControl"),
            contextMenuStripType, contextMenuStripCtor, toolStripMenuItemCtor, toolStripMenuItemStringCtor,
            itemsGetter, itemsAdd, itemsClear, itemsCount, stripShow,
            itemSetText, itemSetTag, itemGetTag, itemAddClick);

        PatchGradientPanelOnPaint(module);

        PatchSecureZeroMemoryEntryPoint(module);

        // The folder is keyed by process id, so processes running side by side do not write over
        // each other's copy, while a later process that gets the same id reuses the folder and
        // File.Create overwrites the DLL.
        var tempDir = Path.Combine(Path.GetTempPath(), "RENDAREN.MMC.Fx", Environment.ProcessId.ToString());
        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, "MIGUIControls.dll");
        using (var fileStream = File.Create(tempPath))
            def.Write(fileStream);
        // This load goes into AssemblyLoadContext.Default from the temp file, unlike the
        // ManagementConsole patch, which is loaded from memory.
        var loadedAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(tempPath);
        SnapInDiagnostics.Trace("FxSnapInHost: loaded IL-patched MIGUIControls.dll (EventDetailControl's and TaskDetailControl's ContextMenu/MenuItem usage bridged to ContextMenuStrip/ToolStripMenuItem, GradientPanel.OnPaint clamped against zero-size rects) from " + tempPath);

        // Copy the current UI culture's satellite from WinSxS next to the patched copy.
        try
        {
            // The invariant culture has an empty name, so no satellite is looked up and the
            // not-found trace is written.
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            var source = string.IsNullOrEmpty(culture.Name)
                ? null
                : FindWinSxsSatellitePath("MIGUIControls.resources", culture.Name);
            if (source != null)
            {
                // The satellite goes into a subfolder named after the culture next to the patched
                // DLL, which is where .NET looks for satellite assemblies.
                var dest = Path.Combine(tempDir, culture.Name);
                Directory.CreateDirectory(dest);
                // The copy comes after the main assembly is loaded, and a failure here is logged
                // below without undoing that load.
                System.IO.File.Copy(source, Path.Combine(dest, "MIGUIControls.resources.dll"), overwrite: true);
                SnapInDiagnostics.Trace($"FxSnapInHost: copied MIGUIControls.resources ({culture.Name}) satellite from {source} to {dest}");
            }
            else
            {
                SnapInDiagnostics.Trace(
                    $"FxSnapInHost: MIGUIControls.resources ({culture.Name}) not found in WinSxS - its own UI chrome will stay in its neutral (likely English) language.");
            }
        }
        catch (Exception ex)
        {
            // A missing or unreadable satellite only leaves the UI in its neutral language.
            SnapInDiagnostics.Trace($"FxSnapInHost: copying MIGUIControls.resources satellite failed: {ex.GetType().Name}: {ex.Message}");
        }

        // The patched assembly is returned whether or not the satellite copy succeeded.
        return loadedAssembly;
    }
}
