/*
 * Builds and loads a copy of System.Management.Automation.dll whose default initial session states
 * define an Import-Module function; when a module fails to load, that function retries the import
 * with -UseWindowsPowerShell. Load returns an automation assembly that is already loaded if there
 * is one, and otherwise loads the copy named by PatchedPath. PatchedPath runs CreatePatchedCopy at
 * most once per process. CreatePatchedCopy hashes the inbox assembly to pick a per-user cache
 * directory, has Patch write a temp file, and moves that file into place unless an identical copy
 * already exists. Patch uses Mono.Cecil to add a private helper to InitialSessionState and routes
 * every return of CreateDefault and CreateDefault2 through it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RENDAREN.MMC.Native;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MethodAttributes = Mono.Cecil.MethodAttributes;
using ParameterAttributes = Mono.Cecil.ParameterAttributes;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Makes Import-Module fall back to a module's bundled
/// Windows PowerShell implicit-remoting proxy when a binary
/// module cannot be loaded here.
/// </summary>
/// <remarks>
/// <para>
/// The fallback is patched into a copy of
/// System.Management.Automation.dll: the default initial session
/// states get an Import-Module function which, on a module-load
/// failure, retries with -UseWindowsPowerShell.
/// </para>
/// <para>
/// The failures that trigger it are load failures: a
/// TypeLoadException, FileLoadException, BadImageFormatException,
/// MissingMemberException or a FileNotFoundException naming a file,
/// also inside a ReflectionTypeLoadException or as an inner
/// exception. Everything else propagates untouched.
/// </para>
/// </remarks>
static class PowerShellCompatibility
{
    // Part of the cache key: raising it invalidates earlier
    // patched copies.
    private const int PatchVersion = 10;

    /// <summary>
    /// The file name of both the inbox and the patched assembly; without ".dll" it is also the
    /// simple assembly name that Load looks for.
    /// </summary>
    private const string AutomationFileName = "System.Management.Automation.dll";
    /// <summary>
    /// Copied from the application directory into the cache directory so that the patched copy has
    /// the same config file beside it as the inbox copy has.
    /// </summary>
    private const string ConfigFileName = "powershell.config.json";

    /// <summary>
    /// Returns null only when no automation assembly is loaded yet and CreatePatchedCopy failed. If
    /// an unpatched copy was loaded earlier, that copy is returned and the fallback is absent for
    /// the rest of the process.
    /// </summary>
    public static System.Reflection.Assembly Load()
    {
        // The Replace yields "System.Management.Automation", which is compared with each loaded
        // assembly's simple name; the first match wins.
        var loaded = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == AutomationFileName.Replace(".dll", ""));
        if (loaded is not null)
            return loaded;

        // Lazy caches whatever CreatePatchedCopy returned, null included, so a failed patch is not
        // retried in this process, and concurrent first callers wait for the single run.
        var path = PatchedPath.Value;
        // The path points into the per-user cache, never at the inbox file, so a non-null result
        // is always the patched copy.
        return path is null ? null :
            System.Reflection.Assembly.LoadFrom(path);
    }

    // A copy in the user cache with the Import-Module
    // compatibility fallback, keyed by a hash of the inbox
    // assembly and the patch version; written to a temp file
    // and moved into place. null on errors.
    private static string CreatePatchedCopy()
    {
        // The unpatched input is expected in a "PowerShell" folder under the application's base
        // directory.
        var source = Path.Combine(AppContext.BaseDirectory, "PowerShell", AutomationFileName);
        // This check sits outside the try, so a missing source is traced and yields null without
        // touching the cache.
        if (!File.Exists(source))
        {
            SnapInDiagnostics.Trace($"{nameof(PowerShellCompatibility)}: "
                + $"{source} is missing - is the whole build output there?");
            return null;
        }

        // Everything from hashing to the final move is guarded; any exception except
        // OutOfMemoryException becomes a trace line and a null result.
        try
        {
            // The hash covers the whole inbox file, so any change to that file leads to a
            // different cache directory.
            var hash = SHA256.HashData(File.ReadAllBytes(source));
            // The key is the first 16 uppercase hex characters (64 bits) of SHA-256 over "10|"
            // followed by the 64-character hex hash. Changing either PatchVersion or the inbox
            // file therefore selects a fresh directory instead of reusing a stale copy.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8
                    .GetBytes($"{PatchVersion}|{Convert.ToHexString(hash)}")))[..16];
            // Yields LocalApplicationData\RENDAREN\Cache\MMC\pwsh-<key>, so every user gets their
            // own cache.
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDAREN", "Cache", "MMC", $"pwsh-{key}");
            var automation = Path.Combine(directory, AutomationFileName);

            // CreateDirectory does nothing if the directory exists, so a second run reuses it.
            Directory.CreateDirectory(directory);
            var config = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            // The config is overwritten on every run so that it follows the application's current
            // file; if the application has none, an earlier copy is left as it is.
            if (File.Exists(config))
                File.Copy(config, Path.Combine(directory, ConfigFileName), overwrite: true);

            // A random name in the same directory means concurrent runs never write the same temp
            // file, and the later move stays within one directory.
            var temp = Path.Combine(directory, $"{Guid.NewGuid():N}.tmp");
            // The inner finally removes the temp file on every path out of this block: a cache
            // hit, a successful move or an exception.
            try
            {
                // Patch writes the complete modified assembly; if it throws, the outer catch turns
                // that into null.
                Patch(source, temp);

                // An identical patched copy already in place is used as it is.
                var outputHash = SHA256.HashData(File.ReadAllBytes(temp));
                // The hashes of the new output and the existing file are compared. Equal bytes
                // mean the cached copy can be returned without being rewritten, and the unused
                // temp file is then deleted by the finally.
                if (File.Exists(automation) && SHA256.HashData(File.ReadAllBytes(automation))
                    .AsSpan().SequenceEqual(outputHash))
                {
                    // Traced so that the diagnostics show whether the cached copy was reused or a
                    // new one was written.
                    SnapInDiagnostics.Trace(
                        $"{nameof(PowerShellCompatibility)}: verified cached patched {AutomationFileName} in {directory}");
                    // No move happens here, so a file that is already in place is never rewritten
                    // when its content matches.
                    return automation;
                }

                // Reached when no copy exists or its bytes differ; overwrite replaces the old
                // content, and any failure goes to the outer catch.
                File.Move(temp, automation, overwrite: true);
                // Records which directory now holds the new copy.
                SnapInDiagnostics.Trace($"{nameof(PowerShellCompatibility)}: patched and verified {AutomationFileName} "
                    + $"into {directory} (Import-Module falls back to -UseWindowsPowerShell)");
                // After the move the temp file no longer exists, so the finally's delete is
                // skipped.
                return automation;
            }
            finally
            {
                // Guarded by File.Exists because a successful move has already consumed the temp
                // file.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The full exception text, stack included, goes to the trace; callers see only null.
            SnapInDiagnostics.Trace(
                $"{nameof(PowerShellCompatibility)}: patching failed: {ex}");
            // Load then returns null as well, and this result stays cached in PatchedPath.
            return null;
        }
    }

    // Writes a copy of source to target in which the default
    // initial session states define Import-Module as
    // ImportModuleFunction.
    internal static void Patch(string source, string target)
    {
        // The resolver lets Cecil resolve types referenced by the automation assembly, such as the
        // Commands collection's generic definition used by Resolve below. It searches the
        // application directory, the source's directory and the runtime directory that holds
        // System.Object's assembly.
        using var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(AppContext.BaseDirectory);
        resolver.AddSearchDirectory(Path.GetDirectoryName(source));
        resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));

        // Immediate mode reads all metadata and method bodies now. The using disposes the
        // definition after Write, releasing the source file.
        using var assembly = AssemblyDefinition.ReadAssembly(source,
            new ReaderParameters { AssemblyResolver = resolver, ReadingMode = ReadingMode.Immediate });
        // All types and methods edited below live in the main module, and its TypeSystem supplies
        // the void return type for the helper.
        var module = assembly.MainModule;

        // A missing type throws InvalidOperationException with a localized message;
        // CreatePatchedCopy catches it and reports null.
        var initialSessionState = module.GetType("System.Management.Automation.Runspaces.InitialSessionState")
            ?? throw new InvalidOperationException(Strings.PowerShellCompatibility_InitialsessionstateNotFound);
        // The function entry type is the object that gets added to the Commands collection.
        var functionEntry = module.GetType("System.Management.Automation.Runspaces.SessionStateFunctionEntry")
            ?? throw new InvalidOperationException(Strings.PowerShellCompatibility_SessionstatefunctionentryNotFound);
        // Chooses the instance constructor taking exactly two strings; the helper passes the name
        // first and the script second. First throws if no such constructor exists.
        var constructor = functionEntry.Methods.First(m => m.IsConstructor && !m.IsStatic
            && m.Parameters.Count == 2 && m.Parameters.All(p => p.ParameterType.MetadataType == MetadataType.String));
        // The Commands getter is called on the session state inside the helper.
        var commandsGetter = initialSessionState.Properties.First(p => p.Name == "Commands").GetMethod;
        // The cast requires Commands to return a closed generic type; otherwise
        // InvalidCastException reaches the caller's catch.
        var functions = (GenericInstanceType)commandsGetter.ReturnType;
        // Resolve gives the open generic definition, whose Add(T) has a generic parameter as its
        // single parameter type; that parameter type separates it from other one-argument Add
        // overloads.
        var add = functions.Resolve().Methods.First(m => m.Name == "Add" && m.Parameters.Count == 1 && m.Parameters[0].ParameterType is GenericParameter);
        // The reference is declared on the closed instance type but keeps T as its parameter type,
        // which is the form IL needs for calling a member of a generic instantiation; HasThis
        // marks it as an instance call.
        var addInstance = new MethodReference(add.Name, add.ReturnType, functions)
            { HasThis = true, Parameters = { new ParameterDefinition(add.Parameters[0].ParameterType) } };

        // The script that becomes the function's definition. On a load failure, as judged by
        // LoadFailureTest, it imports again with -UseWindowsPowerShell in the caller's module
        // scope, unless the caller already passed that switch. It then gives the proxy functions'
        // switch parameters NullSwitchIsPresent and adds forwarder modules under the requested
        // names.
        var path = ImportModuleFunction;

        // private static void RendarenAddCompatibilityFunctions(iss)
        //     iss.Commands.Add(new SessionStateFunctionEntry("Import-Module", path));
        // - called on the result of CreateDefault() and CreateDefault2().
        var helper = new MethodDefinition("RendarenAddCompatibilityFunctions",
            MethodAttributes.Private | MethodAttributes.Static | MethodAttributes.HideBySig, module.TypeSystem.Void);
        // The helper receives the session state that CreateDefault or CreateDefault2 is about to
        // return.
        helper.Parameters.Add(new ParameterDefinition("iss", Mono.Cecil.ParameterAttributes.None, initialSessionState));

        // Stack trace of the emitted body: [iss], then [commands], then [commands, name, script],
        // then [commands, entry], and it is empty after Add.
        var generator = helper.Body.GetILProcessor();
        // Argument 0 is the iss parameter; the helper is static, so there is no this.
        generator.Emit(OpCodes.Ldarg_0);
        // Callvirt on the getter leaves the Commands collection on the stack as the receiver for
        // Add.
        generator.Emit(OpCodes.Callvirt, commandsGetter);
        // The function name under which the session state publishes the script; the script then
        // reaches the real command through its Microsoft.PowerShell.Core module-qualified name.
        generator.Emit(OpCodes.Ldstr, "Import-Module");
        // The second constructor argument is the whole script text built from
        // ImportModuleParameters and the body, with LoadFailureTest inlined.
        generator.Emit(OpCodes.Ldstr, path);
        // Newobj consumes the two strings and pushes the new function entry.
        generator.Emit(OpCodes.Newobj, constructor);
        // Add consumes the collection and the entry.
        generator.Emit(OpCodes.Callvirt, addInstance);
        // The helper returns nothing; the caller still has its own copy of the session state, kept
        // there by the dup.
        generator.Emit(OpCodes.Ret);
        // Added to InitialSessionState itself, because a private method can be called only from
        // inside its own type, where CreateDefault and CreateDefault2 are.
        initialSessionState.Methods.Add(helper);

        // CreateDefault() and CreateDefault2(): the fallback is added
        // to the result at every one of their ret instructions.
        foreach (var name in new[] { "CreateDefault", "CreateDefault2" })
        {
            // Single throws unless there is exactly one static parameterless overload with that
            // name, so an unexpected shape stops the patch.
            var method = initialSessionState.Methods.Single(m => m.Name == name && m.IsStatic && m.Parameters.Count == 0);
            // The processor is used to insert the call and the new ret after each rewritten
            // instruction.
            var processor = method.Body.GetILProcessor();
            // ToList snapshots the original rets first, so the ret instructions inserted below are
            // not visited again.
            foreach (var ret in method.Body.Instructions.Where(i => i.OpCode == OpCodes.Ret).ToList())
            {
                // The ret instruction object is reused as dup, so branches that targeted the
                // return now land on the dup. Stack: [iss], then dup gives [iss, iss], the call
                // consumes one, and the new ret returns iss.
                ret.OpCode = OpCodes.Dup;
                // Ret has no operand, and neither does dup, so the operand is cleared to keep the
                // instruction well formed.
                ret.Operand = null;
                // A plain call is enough because the helper is static and defined in the same
                // type.
                var call = processor.Create(OpCodes.Call, helper);
                // The call goes directly after the dup, before the new ret is inserted after it.
                processor.InsertAfter(ret, call);
                // The new ret returns the remaining copy of the session state, which now includes
                // the Import-Module function.
                processor.InsertAfter(call, processor.Create(OpCodes.Ret));
            }
        }

        // Writes the modified module to the target, which CreatePatchedCopy passes as the temp
        // file; the source is only read.
        assembly.Write(target);
    }

    // Import-Module as a function: on a load failure
    // (LoadFailureTest) it imports again with -UseWindowsPowerShell,
    // in the caller's scope; if that fails too, it is traced and
    // the original error is thrown.
    internal static readonly string ImportModuleFunction =
        ImportModuleParameters + """
        
        begin {
            $callerModule = $PSCmdlet.SessionState.Module
            $loadFailureTest = [scriptblock]::Create(@'
        {LOAD_FAILURE_TEST}
        '@)
            $import = {
                param($__controlPanelParameters, $__controlPanelCompatibility)
                if ($__controlPanelCompatibility) {
                    Microsoft.PowerShell.Core\Import-Module @__controlPanelParameters -UseWindowsPowerShell
                }
                else {
                    Microsoft.PowerShell.Core\Import-Module @__controlPanelParameters
                }
            }

            function Invoke-RendarenImport($parameters, [bool] $compatibility) {
                if ($null -ne $callerModule) {
                    & $callerModule $import $parameters $compatibility
                }
                else {
                    & $import $parameters $compatibility
                }
            }
        }

        process {
            try {
                Invoke-RendarenImport $PSBoundParameters $false
            }
            catch {
                if ($PSBoundParameters.ContainsKey('UseWindowsPowerShell') -or -not (& $loadFailureTest $_)) {
                    throw
                }

                $failure = $_
                $trace = 'RENDAREN.MMC.Hosting.PowerShellTrace' -as [type]
                if ($null -ne $trace) {
                    $trace::Write("Import-Module $(@($PSBoundParameters['Name']) + @($PSBoundParameters['FullyQualifiedName']) -join ', ') failed to load ($($failure.Exception.Message)) - importing with -UseWindowsPowerShell")
                }

                $before = @(Get-Module -All)
                try {
                    Invoke-RendarenImport $PSBoundParameters $true
                }
                catch {
                    if ($null -ne $trace) {
                        $trace::Write("compatibility import failed too: $($_.Exception.Message)")
                    }

                    throw $failure
                }

                # The compatibility (implicit remoting) modules are script
                # modules; modules auto-loaded meanwhile (built-in ones for
                # the commands used here) are not, and aren't the import's.
                $proxies = @(Get-Module -All | Where-Object { $before -notcontains $_ -and $_.ModuleType -eq 'Script' })
                if ($null -ne $trace) {
                    $trace::Write("compatibility module(s): $(@($proxies | ForEach-Object { "$($_.Name) ($($_.ExportedCommands.Count) command(s))" }) -join ', ')")
                }

                if ($proxies.Count -eq 0) {
                    return
                }

                $inModule = $null -ne $callerModule

            # A function definition whose switch parameters take $null as present (see below).
            function Add-NullSwitchIsPresent([string] $definition) {
                $ast = [System.Management.Automation.Language.Parser]::ParseInput($definition, [ref]$null, [ref]$null)
                $switches = @($ast.ParamBlock.Parameters | Where-Object { $_.StaticType -eq [System.Management.Automation.SwitchParameter] })
                foreach ($parameter in ($switches | Sort-Object { $_.Extent.StartOffset } -Descending)) {
                    $definition = $definition.Insert($parameter.Extent.StartOffset, '[RENDAREN.MMC.Hosting.NullSwitchIsPresent()]')
                }

                $definition
            }

            # A host's AddParameter('Switch', $null) sets a cmdlet's switch
            # but leaves a function's at $false - and the compatibility
            # module's commands are functions (Dynamics NAV asks for
            # Get-NAVServerConfiguration -AsXml that way and got no XML).
            # So their switch parameters take $null as present, as the
            # cmdlets they stand for did; the patched functions replace the
            # module's own, and the module is imported again to publish them.
            foreach ($proxy in $proxies) {
                $patched = 0
                foreach ($proxyFunction in @($proxy.ExportedFunctions.Values)) {
                    $definition = Add-NullSwitchIsPresent $proxyFunction.Definition
                    if ($definition -eq $proxyFunction.Definition) {
                        continue
                    }

                    # Bound to the module, so the function stays its own (Get-Command -Module).
                    $body = $proxy.NewBoundScriptBlock([scriptblock]::Create($definition))
                    & $proxy { param($name, $body) Set-Item -Path "function:script:$name" -Value $body } $proxyFunction.Name $body
                    $patched++
                }

                if ($patched -gt 0) {
                    $proxy | Microsoft.PowerShell.Core\Import-Module -Global:(-not $inModule)
                }

                if ($null -ne $trace) {
                    $trace::Write("$($proxy.Name): $patched command(s) take a null switch as present")
                }
            }

            # The compatibility proxy module has a generated name
            # (remoteIpMoProxy_…), so module-qualified calls such as
            # Microsoft.Dynamics.Nav.Management\Get-NAVServerConfiguration
            # found nothing. A module under the requested name forwards
            # each of its commands to the proxy's.
            $commands = @($proxies | ForEach-Object { $_.ExportedCommands.Values })
            foreach ($requested in @($PSBoundParameters['Name'])) {
                if ($requested -isnot [string]) {
                    continue
                }

                # A path's file name without extension, else the name as is.
                $moduleName = ($requested -split '[\\/]')[-1] -replace '\.(dll|psd1|psm1)$', ''

                # Nothing to do if the proxy already has the name (or a real
                # module of that name is loaded) - and a forwarder named like
                # its own target would call itself.
                if ([string]::IsNullOrEmpty($moduleName) -or @($proxies.Name) -contains $moduleName -or (Get-Module -Name $moduleName)) {
                    continue
                }

                # Each forwarder is a proxy command (same parameters, bound
                # the same way) for the module-qualified original. Functions
                # defined with Set-Item inside a module's script block don't
                # count as its own - so the module's body is generated.
                # (ProxyCommand looks its target up by the bare name - that
                # would be the forwarder itself - so it gets the proxy's.)
                $definitions = foreach ($command in $commands) {
                    $proxyCommand = [System.Management.Automation.ProxyCommand]::Create([System.Management.Automation.CommandMetadata]::new($command))
                    $target = "(Microsoft.PowerShell.Core\Get-Module -Name '$($command.Module.Name -replace "'", "''")').ExportedCommands['$($command.Name -replace "'", "''")']"
                    $proxyCommand = $proxyCommand -replace '\$ExecutionContext\.InvokeCommand\.GetCommand\([^)]*\)', $target.Replace('$', '$$')
                    "function $($command.Name) {`n$(Add-NullSwitchIsPresent $proxyCommand)`n}"
                }
                $exports = "Export-ModuleMember -Function '$(@($commands | ForEach-Object { $_.Name -replace "'", "''" }) -join "','")'"
                $body = [scriptblock]::Create((@($definitions) + $exports) -join "`n")
                New-Module -Name $moduleName -ScriptBlock $body | Microsoft.PowerShell.Core\Import-Module -Global:(-not $inModule)
                if ($null -ne $trace) {
                    $trace::Write("module $moduleName forwards $($commands.Count) command(s) to $(@($proxies.Name) -join ', ')")
                }
            }
            }
        }
        """
            .Replace("{LOAD_FAILURE_TEST}", LoadFailureTest);

    // Whether an error record comes from a failure to load a
    // module's assemblies or types, looked up through loader and
    // inner exceptions.
    internal const string LoadFailureTest = """
        param($record)
        if ($record.Exception -is [System.Management.Automation.ActionPreferenceStopException] -and $null -ne $record.Exception.ErrorRecord) {
            $record = $record.Exception.ErrorRecord
        }

        $pending = [System.Collections.Generic.Queue[System.Exception]]::new()
        if ($null -ne $record.Exception) {
            $pending.Enqueue($record.Exception)
        }

        while ($pending.Count -gt 0) {
            $exception = $pending.Dequeue()
            if ($exception -is [System.TypeLoadException] -or
                $exception -is [System.IO.FileLoadException] -or
                $exception -is [System.BadImageFormatException] -or
                $exception -is [System.MissingMemberException] -or
                ($exception -is [System.IO.FileNotFoundException] -and -not [string]::IsNullOrEmpty($exception.FileName))) {
                return $true
            }

            if ($exception -is [System.Reflection.ReflectionTypeLoadException]) {
                foreach ($loaderException in $exception.LoaderExceptions) {
                    if ($null -ne $loaderException) {
                        $pending.Enqueue($loaderException)
                    }
                }
            }

            if ($null -ne $exception.InnerException) {
                $pending.Enqueue($exception.InnerException)
            }
        }

        return $false
        """;

    // Import-Module's own parameters; switches take $null as present.
    internal const string ImportModuleParameters = """
        [CmdletBinding(DefaultParameterSetName='Name', HelpUri='https://go.microsoft.com/fwlink/?LinkID=2096585')]
        param(
            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${Global},

            [ValidateNotNull()]
            [string]
            ${Prefix},

            [Parameter(ParameterSetName='Name', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Parameter(ParameterSetName='PSSession', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Parameter(ParameterSetName='CimSession', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Parameter(ParameterSetName='WinCompat', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [string[]]
            ${Name},

            [Parameter(ParameterSetName='FullyQualifiedName', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Parameter(ParameterSetName='FullyQualifiedNameAndPSSession', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Parameter(ParameterSetName='FullyQualifiedNameAndWinCompat', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [Microsoft.PowerShell.Commands.ModuleSpecification[]]
            ${FullyQualifiedName},

            [Parameter(ParameterSetName='Assembly', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [System.Reflection.Assembly[]]
            ${Assembly},

            [ValidateNotNull()]
            [string[]]
            ${Function},

            [ValidateNotNull()]
            [string[]]
            ${Cmdlet},

            [ValidateNotNull()]
            [string[]]
            ${Variable},

            [ValidateNotNull()]
            [string[]]
            ${Alias},

            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${Force},

            [Parameter(ParameterSetName='Name')]
            [Parameter(ParameterSetName='FullyQualifiedName')]
            [Parameter(ParameterSetName='ModuleInfo')]
            [Parameter(ParameterSetName='Assembly')]
            [Parameter(ParameterSetName='PSSession')]
            [Parameter(ParameterSetName='CimSession')]
            [Parameter(ParameterSetName='FullyQualifiedNameAndPSSession')]
            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${SkipEditionCheck},

            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${PassThru},

            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${AsCustomObject},

            [Parameter(ParameterSetName='Name')]
            [Parameter(ParameterSetName='PSSession')]
            [Parameter(ParameterSetName='CimSession')]
            [Parameter(ParameterSetName='WinCompat')]
            [Alias('Version')]
            [version]
            ${MinimumVersion},

            [Parameter(ParameterSetName='Name')]
            [Parameter(ParameterSetName='PSSession')]
            [Parameter(ParameterSetName='CimSession')]
            [Parameter(ParameterSetName='WinCompat')]
            [string]
            ${MaximumVersion},

            [Parameter(ParameterSetName='Name')]
            [Parameter(ParameterSetName='PSSession')]
            [Parameter(ParameterSetName='CimSession')]
            [Parameter(ParameterSetName='WinCompat')]
            [version]
            ${RequiredVersion},

            [Parameter(ParameterSetName='ModuleInfo', Mandatory=$true, Position=0, ValueFromPipeline=$true)]
            [psmoduleinfo[]]
            ${ModuleInfo},

            [Alias('Args')]
            [System.Object[]]
            ${ArgumentList},

            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${DisableNameChecking},

            [Alias('NoOverwrite')]
            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${NoClobber},

            [ValidateSet('Local','Global')]
            [string]
            ${Scope},

            [Parameter(ParameterSetName='PSSession', Mandatory=$true)]
            [Parameter(ParameterSetName='FullyQualifiedNameAndPSSession', Mandatory=$true)]
            [ValidateNotNull()]
            [System.Management.Automation.Runspaces.PSSession]
            ${PSSession},

            [Parameter(ParameterSetName='CimSession', Mandatory=$true)]
            [ValidateNotNull()]
            [CimSession]
            ${CimSession},

            [Parameter(ParameterSetName='CimSession')]
            [ValidateNotNull()]
            [uri]
            ${CimResourceUri},

            [Parameter(ParameterSetName='CimSession')]
            [ValidateNotNullOrEmpty()]
            [string]
            ${CimNamespace},

            [Parameter(ParameterSetName='WinCompat', Mandatory=$true)]
            [Parameter(ParameterSetName='FullyQualifiedNameAndWinCompat', Mandatory=$true)]
            [Alias('UseWinPS')]
            [RENDAREN.MMC.Hosting.NullSwitchIsPresent()]
            [switch]
            ${UseWindowsPowerShell})
        """;

    // The patched copy's path, created once.
    private static readonly System.Lazy<string> PatchedPath =
        new(CreatePatchedCopy, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
}
