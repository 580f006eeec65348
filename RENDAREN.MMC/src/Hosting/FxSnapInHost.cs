using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using RENDAREN.MMC.Native;
using System.ComponentModel.Design;
using Microsoft.Win32;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// .NET Framework snap-in support: About information, the scope pane's clipboard operations and the resolution
/// of a snap-in's dependency assemblies, including the host's patched ManagementConsole and MIGUIControls.
/// </summary>
internal static partial class FxSnapInHost
{
    /// <summary>The registry key under which snap-ins are registered.</summary>
    private const string SnapInsKeyPath = @"SOFTWARE\Microsoft\MMC\SnapIns";
    private const string InternalNs = "Microsoft.ManagementConsole.Internal";
    private const byte MscFxStreamHeader = 0;

    private static int s_nextDataObjectId;
    // The scope pane's pending Cut, awaiting the Paste that completes the move.
    private static PendingCut? s_pendingCut;
    private static int _resolverRegistered;
    private static bool _miguiControlsPatchFailed;
    [ThreadStatic]
    private static bool t_inFirstChanceTrace;
    private static int _nextViewInstanceId;

    private const uint LoadAsDataFileAndImageResource = 0x22;
    private const uint ImageIcon = 1;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadLibraryExW(string fileName, nint file, uint flags);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(nint module);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, nint name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    /// <summary>
    /// The snap-in's display name and About information, taken from its About resources, then its settings
    /// attribute, its registration and finally its assembly's attributes.
    /// </summary>
    public static (string? DisplayName, SnapInAboutInfo About) GetAboutInfo(FxLoadedSnapIn snapIn)
    {
        string? displayName = null;
        string? description = null;
        string? vendor = null;
        string? version = null;
        Image? icon = null;
        var type = snapIn.Instance.GetType();

        try
        {
            var about = FindAttribute(type, "Microsoft.ManagementConsole.SnapInAboutAttribute");
            if (about is not null && about.ConstructorArguments.Count > 0 && about.ConstructorArguments[0].Value is string resourceFile)
            {
                var path = resourceFile;
                if (NamedArgument<bool>(about, "ApplicationBaseRelative"))
                {
                    var baseDirectory = snapIn.Info?.ApplicationBase ?? Path.GetDirectoryName(type.Assembly.Location) ?? string.Empty;
                    path = Path.Combine(baseDirectory, resourceFile);
                }

                displayName = LoadResourceString(path, NamedArgument<int>(about, "DisplayNameId"));
                description = LoadResourceString(path, NamedArgument<int>(about, "DescriptionId"));
                vendor = LoadResourceString(path, NamedArgument<int>(about, "VendorId"));
                version = LoadResourceString(path, NamedArgument<int>(about, "VersionId"));
                icon = LoadResourceIcon(path, NamedArgument<int>(about, "IconId"));
            }

            var settings = FindAttribute(type, "Microsoft.ManagementConsole.SnapInSettingsAttribute");
            if (settings is not null)
            {
                displayName ??= NamedArgument<string>(settings, "DisplayName");
                description ??= NamedArgument<string>(settings, "Description");
                vendor ??= NamedArgument<string>(settings, "Vendor");
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: About attributes of {type.FullName} unreadable: {ex.Message}");
        }

        if (snapIn.Info is { } info)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{SnapInsKeyPath}\FX:{{{info.Clsid}}}"))
            {
                description ??= RegistryString(key, "DescriptionString");
                vendor ??= RegistryString(key, "Provider");
                version ??= RegistryString(key, "Version");
                displayName ??= info.Name;
            }
        }

        var assembly = type.Assembly;
        description ??= assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;
        vendor ??= assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
        version ??= assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? assembly.GetName().Version?.ToString();

        return (displayName, new SnapInAboutInfo(Blank(description), Blank(vendor), Blank(version), icon));
    }

    private static CustomAttributeData? FindAttribute(Type type, string attributeTypeName)
    {
        return type.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType.FullName == attributeTypeName);
    }

    private static T? NamedArgument<T>(CustomAttributeData attribute, string name)
    {
        var value = attribute.NamedArguments.FirstOrDefault(a => a.MemberName == name).TypedValue.Value;
        return value is T typed ? typed : default;
    }

    private static string? RegistryString(RegistryKey? key, string name)
    {
        if (key?.GetValue(name) is not string value)
            return null;
        return SnapInRegistry.ResolveIndirectString(value) ?? value;
    }

    private static string? Blank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static string? LoadResourceString(string path, int id)
    {
        if (id <= 0 || !File.Exists(path))
            return null;
        return SnapInRegistry.ResolveIndirectString($"@{path},-{id}");
    }

    private static Image? LoadResourceIcon(string path, int id)
    {
        if (id <= 0 || !File.Exists(path))
            return null;

        var module = LoadLibraryExW(path, IntPtr.Zero, LoadAsDataFileAndImageResource);
        if (module == IntPtr.Zero)
            return null;
        try
        {
            var handle = LoadImageW(module, id, ImageIcon, 32, 32, 0);
            if (handle == IntPtr.Zero)
                return null;
            try
            {
                using var icon = Icon.FromHandle(handle);
                return icon.ToBitmap();
            }
            finally
            {
                DestroyIcon(handle);
            }
        }
        finally
        {
            FreeLibrary(module);
        }
    }

    private static void ReleasePendingCutFor(FxLoadedSnapIn snapIn)
    {
        lock (PendingCutLock)
        {
            if (s_pendingCut is { } p && p.WorkerThread == snapIn.WorkerThread)
                s_pendingCut = null;
        }
    }

    /// <summary>
    /// Drops a <see cref="PendingCut"/> whose clipboard content has since been replaced. The scope pane and the
    /// result pane share one clipboard, so a Cut remembered from the one must not survive a Copy on the other.
    /// </summary>
    private static void InvalidateStalePendingCut()
    {
        lock (PendingCutLock)
        {
            if (s_pendingCut is { } p && p.ClipboardSequence != ClipboardNative.SequenceNumber)
                s_pendingCut = null;
        }
    }

    /// <summary>
    /// Handles the view worker's <c>ReadDataCommand</c>: returns the clipboard data for the named data object and
    /// format. Larger ids are the clipboard formats passed with a Paste; data object 0 without data of its own is
    /// served from the parent node's shared data.
    /// </summary>
    private static bool TryHandleReadData(object command, Func<string, byte[]?>? parentSharedData, out object? result)
    {
        result = null;
        if (command.GetType().FullName != InternalNs + ".ReadDataCommand")
            return false;

        var dataObjectId = (int)command.GetType().GetProperty("DataObjectId")!.GetValue(command)!;
        var formatId = (string)command.GetType().GetProperty("ClipboardFormatId")!.GetValue(command)!;

        var fxCommon = GetFxCommon();
        var resultType = fxCommon.GetType(InternalNs + ".ReadDataCommandResult", throwOnError: true)!;
        result = Activator.CreateInstance(resultType);

        if (PasteDataObjects.TryGetValue(dataObjectId, out var formats)
            && formats.FirstOrDefault(f => string.Equals(f.Key, formatId, StringComparison.OrdinalIgnoreCase)) is { Value: not null } hit)
        {
            var clipboardDataType = fxCommon.GetType(InternalNs + ".ClipboardData", throwOnError: true)!;
            var clipboardData = Activator.CreateInstance(clipboardDataType);
            clipboardDataType.GetProperty("ClipboardFormatId")!.SetValue(clipboardData, formatId);
            clipboardDataType.GetMethod("SetValue")!.Invoke(clipboardData, [hit.Value]);
            resultType.GetProperty("Data")!.SetValue(result, clipboardData);
            return true;
        }

        if (dataObjectId == 0)
        {
            // No data of our own: serve the parent node's shared data for the requested format.
            byte[]? shared = null;
            try { shared = parentSharedData?.Invoke(formatId); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { SnapInDiagnostics.Trace($"FxSnapInHost: reading shared data '{formatId}' from the parent node threw {ex.GetType().Name}: {ex.Message}"); }
            SnapInDiagnostics.Trace($"FxSnapInHost: ReadDataCommand(0, '{formatId}') -> {(shared is null ? "empty" : $"{shared.Length} byte(s) from the parent node")}");
            var clipboardDataType = fxCommon.GetType(InternalNs + ".ClipboardData", throwOnError: true)!;
            var clipboardData = Activator.CreateInstance(clipboardDataType);
            clipboardDataType.GetProperty("ClipboardFormatId")!.SetValue(clipboardData, formatId);
            clipboardDataType.GetMethod("SetValue")!.Invoke(clipboardData, [shared ?? Array.Empty<byte>()]);
            resultType.GetProperty("Data")!.SetValue(result, clipboardData);
        }
        else
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: ReadDataCommand for unknown data object {dataObjectId}, format '{formatId}'.");
        }
        return true;
    }

    /// <summary>An MMC selection/paste request with its <c>SelectionId</c> set.</summary>
    private static object NewViewSelectionRequest(string typeName, int selectionId)
    {
        var type = GetFxCommon().GetType(InternalNs + "." + typeName, throwOnError: true)!;
        var request = Activator.CreateInstance(type)!;
        type.GetProperty("SelectionId")!.SetValue(request, selectionId);
        return request;
    }

    /// <summary>
    /// Asks the view to keep (or stop keeping) the selection alive, with <c>Purpose</c> set to its value 0.
    /// </summary>
    private static void SetKeepAlive(object view, int selectionId, bool keepAlive)
    {
        var request = NewViewSelectionRequest("KeepAliveViewSelectionRequestInfo", selectionId);
        var type = request.GetType();
        type.GetProperty("KeepAlive")!.SetValue(request, keepAlive);
        type.GetProperty("Purpose")!.SetValue(request, Enum.ToObject(type.GetProperty("Purpose")!.PropertyType, 0));
        SendRequest(view, request);
    }

    /// <summary>The items a published selection offers to the clipboard - <c>selectionData.SharedData.GetItems()</c>.</summary>
    private static List<object> GetPublishedItems(object selectionData)
    {
        var sharedData = selectionData.GetType().GetProperty("SharedData", BindingFlags.Public | BindingFlags.Instance)!.GetValue(selectionData);
        return ((Array)FindInstanceMethod(sharedData!.GetType(), "GetItems")!.Invoke(sharedData, null)!).Cast<object>().ToList();
    }

    /// <summary>
    /// Resolves a Copy/Cut selection's clipboard formats and puts them on the shared Windows clipboard. On success
    /// <paramref name="sequence"/> is the clipboard sequence number of our own write, so a later Copy that
    /// replaces the clipboard can drop a stale Cut.
    /// </summary>
    private static bool CopySelectionToClipboard(FxLoadedSnapIn snapIn, object view, object selectionData, int selectionId, string title, out uint sequence)
    {
        sequence = 0;
        var items = GetPublishedItems(selectionData);
        if (items.Count == 0)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: Copy for '{title}' - the selection publishes no clipboard formats.");
            return false;
        }

        // The selection is kept alive while its formats are read.
        SetKeepAlive(view, selectionId, true);
        try
        {
            var formats = new Dictionary<string, byte[]>();
            foreach (var item in items)
            {
                var formatId = (string)item.GetType().GetProperty("ClipboardFormatId")!.GetValue(item)!;
                byte[]? data;
                if ((bool)item.GetType().GetProperty("RequiresCallback")!.GetValue(item)!)
                {
                    var request = NewViewSelectionRequest("ReadSharedDataViewRequestInfo", selectionId);
                    request.GetType().GetProperty("RequestedClipboardFormatId")!.SetValue(request, formatId);
                    var info = SendRequest(view, request);
                    var clipboardData = info?.GetType().GetProperty("RequestedClipboardData")!.GetValue(info);
                    data = clipboardData?.GetType().GetMethod("GetValue")!.Invoke(clipboardData, null) as byte[];
                }
                else
                {
                    data = (byte[]?)item.GetType().GetMethod("GetData")!.Invoke(item, null);
                }

                if (data is null)
                    SnapInDiagnostics.Trace($"FxSnapInHost: Copy for '{title}' - no data returned for format '{formatId}'.");
                else
                    formats[formatId] = data;
            }

            if (formats.Count == 0 || !ClipboardNative.TryWrite(snapIn.WorkerThread.Handle, formats, out sequence))
                return false;
            SnapInDiagnostics.Trace($"FxSnapInHost: Copy for '{title}' put {formats.Count} format(s) on the clipboard: [{string.Join(", ", formats.Select(f => $"{f.Key}={f.Value.Length}B"))}]");
            return true;
        }
        finally
        {
            SetKeepAlive(view, selectionId, false);
        }
    }

    /// <summary>
    /// Copy/Cut in the scope pane: renders the selection's clipboard formats from the snap-in and puts them on the
    /// shared Windows clipboard, remembering a Cut for the Paste that completes it.
    /// </summary>
    private static void CopyOrCutSelection(FxLoadedSnapIn snapIn, object view, int viewInstanceId, object selectionData, int selectionId, string title, bool cut)
    {
        InvalidateStalePendingCut();
        if (!CopySelectionToClipboard(snapIn, view, selectionData, selectionId, title, out var sequence))
        {
            InvalidateStalePendingCut();
            return;
        }

        lock (PendingCutLock)
            s_pendingCut = cut ? new PendingCut(snapIn.WorkerThread, view, selectionId, sequence) : null;
    }

    private static bool CanPaste(ActionMenuState state)
    {
        return state.PasteFormats is { Length: > 0 } f && f.Any(ClipboardNative.IsAvailable);
    }

    /// <summary>
    /// Pastes the shared Windows clipboard into the scope pane's selection. A Cut whose clipboard content is still
    /// up is pasted as a move and its source view is then told to remove the originals; anything else is pasted
    /// with the selection's default verb.
    /// </summary>
    private static void PasteIntoSelection(FxLoadedSnapIn snapIn, object view, ActionMenuState state, int selectionId, string title)
    {
        InvalidateStalePendingCut();
        var formatIds = (state.PasteFormats ?? []).Where(ClipboardNative.IsAvailable).ToArray();
        var formats = new Dictionary<string, byte[]>();
        foreach (var formatId in formatIds)
        {
            var data = ClipboardNative.TryRead(snapIn.WorkerThread.Handle, formatId);
            if (data is not null)
                formats[formatId] = data;
        }

        if (formats.Count == 0)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: Paste into '{title}' - the clipboard holds none of the accepted formats [{string.Join(", ", state.PasteFormats ?? Array.Empty<string>())}].");
            return;
        }

        PendingCut? cut;
        bool isCut;
        lock (PendingCutLock)
        {
            cut = s_pendingCut;
            isCut = cut is not null && cut.ClipboardSequence == ClipboardNative.SequenceNumber;
        }

        var fxCommon = GetFxCommon();
        var dataObjectId = Interlocked.Increment(ref s_nextDataObjectId);
        PasteDataObjects[dataObjectId] = formats;
        try
        {
            var request = NewViewSelectionRequest("PasteViewSelectionRequestInfo", selectionId);
            var type = request.GetType();
            type.GetProperty("DataObjectId")!.SetValue(request, dataObjectId);
            var pasteType = type.GetProperty("PasteType")!.PropertyType;
            type.GetProperty("PasteType")!.SetValue(request, Enum.ToObject(pasteType, isCut ? 1 : state.DefaultPasteVerb));
            SnapInDiagnostics.Trace($"FxSnapInHost: Paste into '{title}' (data object {dataObjectId}, {(isCut ? "move" : "copy")}, formats [{string.Join(", ", formats.Keys)}])...");
            var info = SendRequest(view, request);
            var accepted = info is null || (bool)info.GetType().GetProperty("AcceptPaste")!.GetValue(info)!;
            SnapInDiagnostics.Trace($"FxSnapInHost: Paste into '{title}' AcceptPaste={accepted}.");
            if (accepted && isCut && cut is not null)
            {
                lock (PendingCutLock)
                    if (ReferenceEquals(s_pendingCut, cut))
                        s_pendingCut = null;
                try
                {
                    cut.WorkerThread.Invoke(() => SendRequest(cut.View, NewViewSelectionRequest("CutOrMoveViewSelectionRequestInfo", cut.SelectionId)));
                    SnapInDiagnostics.Trace($"FxSnapInHost: notified the Cut source view (selection {cut.SelectionId}) to remove its originals after pasting into '{title}'.");
                }
                catch (Exception ex) { LogFailure($"notifying the Cut source view (selection {cut.SelectionId}) to remove its originals after pasting into '{title}'", null, ex); }
            }
        }
        finally
        {
            PasteDataObjects.TryRemove(dataObjectId, out _);
        }
    }

    private static bool IsHostReplacementAssembly(AssemblyName name)
    {
        var simple = name.Name;
        if (simple is null || !string.IsNullOrEmpty(name.CultureName))
            return false;

        return simple.Equals("System.Management.Automation", StringComparison.OrdinalIgnoreCase)
            || simple.StartsWith("Microsoft.PowerShell.", StringComparison.OrdinalIgnoreCase)
            || simple.StartsWith("Microsoft.Management.Infrastructure", StringComparison.OrdinalIgnoreCase)
            || IsShippedWcfAssembly(simple);
    }

    /// <summary>
    /// System.ServiceModel exists only on .NET Framework. When the host ships its own ServiceModel-family
    /// assembly, that copy serves every reference to it, whatever the version asked for; when it is absent the
    /// name falls through to the usual resolution.
    /// </summary>
    private static bool IsShippedWcfAssembly(string simple)
    {
        return (simple.Equals("System.ServiceModel", StringComparison.OrdinalIgnoreCase)
                || simple.StartsWith("System.ServiceModel.", StringComparison.OrdinalIgnoreCase))
            && File.Exists(Path.Combine(AppContext.BaseDirectory, simple + ".dll"));
    }

    /// <summary>
    /// Loads the host's own unversioned copy of a well-known assembly everything built against it can share (the
    /// PowerShell namespace, and the System.ServiceModel family).  Returns <c>null</c> if there is none to share.
    /// </summary>
    private static Assembly? TryLoadHostReplacement(AssemblyName name)
    {
        if (string.Equals(name.Name, "System.Management.Automation", StringComparison.OrdinalIgnoreCase))
        {
            var shared = PowerShellCompatibility.Load();
            SnapInDiagnostics.Trace($"FxSnapInHost: resolving {name.FullName} -> host replacement: {shared?.GetName().Version?.ToString() ?? "NOT FOUND"} ({shared?.Location ?? "-"})");
            return shared;
        }

        Assembly? loaded = null;
        try
        {
            // Shared across every snap-in in the process, so a second snap-in finds the first's load here rather
            // than going back to the file and ending up with two copies of the same assembly in two contexts.
            loaded = AssemblyLoadContext.Default.Assemblies.FirstOrDefault(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
            if (loaded is null)
            {
                var file = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                loaded = File.Exists(file)
                    ? AssemblyLoadContext.Default.LoadFromAssemblyPath(file)
                    : AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(name.Name));
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: the host's {name.Name} is not in {AppContext.BaseDirectory} ({ex.Message}) - is the whole build output there?");
        }

        SnapInDiagnostics.Trace($"FxSnapInHost: resolving {name.FullName} -> host replacement: {loaded?.GetName().Version?.ToString() ?? "NOT FOUND"} ({loaded?.Location ?? "-"})");
        return loaded;
    }

    /// <summary>
    /// Finds an assembly of the requested name already loaded into the default context. When the request carries
    /// a public-key token, a loaded assembly with a different token is rejected rather than shared.
    /// </summary>
    internal static Assembly? FindMatchingSharedAssembly(AssemblyName requested)
    {
        var wantedToken = requested.GetPublicKeyToken();
        foreach (var loaded in AssemblyLoadContext.Default.Assemblies)
        {
            var n = loaded.GetName();
            if (!string.Equals(n.Name, requested.Name, StringComparison.OrdinalIgnoreCase))
                continue;
            if (wantedToken is { Length: > 0 })
            {
                var actualToken = n.GetPublicKeyToken();
                if (actualToken is null || !actualToken.AsSpan().SequenceEqual(wantedToken))
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: shared-assembly candidate '{n.FullName}' for requested '{requested.FullName}' has a mismatched PublicKeyToken - rejected, not treated as shared.");
                    continue;
                }
            }
            return loaded;
        }

        return null;
    }

    /// <summary>
    /// Resolves a snap-in's dependency: a shared framework assembly already loaded, then the host's replacements,
    /// then the snap-in's application base, WinSxS and the GAC.
    /// </summary>
    private static Assembly? ResolveForSnapIn(AssemblyLoadContext context, AssemblyName name, string? applicationBase)
    {
        if (name.Name is null)
            return null;

        // Per-thread re-entrancy guard, keyed on the full name, so a different assembly still resolves.
        const string Prefix = "snapin:";
        var key = Prefix + name.FullName;
        var resolving = ResolvingPerThread.Value!;
        if (!resolving.Add(key))
            return null;
        try
        {
            // A shared framework assembly the host already loaded is reused when its public-key token matches.
            if (SharedFrameworkAssemblyNames.Contains(name.Name))
            {
                if (FindMatchingSharedAssembly(name) is { } shared)
                    return shared;
            }

            // The host's replacements win over any copy in the snap-in's own directory.
            if (IsHostReplacementAssembly(name))
                return TryLoadHostReplacement(name);

            var resolved = TryLoadFromApplicationBaseDirectory(context, applicationBase, name)
                ?? TryLoadFromWinSxs(AssemblyLoadContext.Default, name)
                ?? TryLoadFromGac(AssemblyLoadContext.Default, name);

            SnapInDiagnostics.Trace($"FxSnapInHost: resolving (per-snap-in) {name.FullName} -> {resolved?.Location ?? "NOT FOUND"}");
            return resolved;
        }
        finally
        {
            resolving.Remove(key);
        }
    }

    public static event Action<object>? ResultNodesChanged;

    public static event Action<object>? ScopeNodeChildrenChanged;

    internal static void EnsureResolverRegistered()
    {
        if (Interlocked.CompareExchange(ref _resolverRegistered, 1, 0) != 0)
            return;

        // Traces type-load failures always and other first-chance exceptions while tracing is on, once per
        // distinct message and for at most 500 messages.
        var tracedFirstChance = new HashSet<string>(StringComparer.Ordinal);
        AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
        {
            if ((e.Exception is TypeLoadException or MissingMethodException or MissingFieldException
                || SnapInDiagnostics.IsTracing) is false)
                return;
            bool newMessage;
            lock (tracedFirstChance)
            {
                newMessage = tracedFirstChance.Count < 500 && tracedFirstChance.Add(e.Exception.GetType().FullName + "|" + e.Exception.Message);
            }

            if (!newMessage || t_inFirstChanceTrace)
                return;
            t_inFirstChanceTrace = true;
            try { SnapInDiagnostics.Trace($"FxSnapInHost: first-chance {e.Exception.GetType().Name}: {e.Exception.Message}\n{new System.Diagnostics.StackTrace(1)}"); }
            finally { t_inFirstChanceTrace = false; }
        };

        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name is null)
                return null;

            if (name.Name == "Microsoft.Management.UI")
            {
                var legacyManagementUi = LegacyManagedApplicationSupport.LoadManagementUi();
                if (legacyManagementUi is not null)
                    return legacyManagementUi;
            }

            if (name.Name == "Microsoft.ManagementConsole" && LazyPatchedManagementConsole.IsValueCreated)
                return LazyPatchedManagementConsole.Value;

            if (name.Name == "MIGUIControls")
            {
                // Only the patched MIGUIControls is handed out; after a failed patch the unpatched copy is refused.
                if (LazyPatchedMiguiControls.IsValueCreated)
                    return LazyPatchedMiguiControls.Value;
                if (_miguiControlsPatchFailed)
                {
                    SnapInDiagnostics.Trace("FxSnapInHost: refusing to resolve unpatched MIGUIControls.dll after a failed patch attempt (see earlier 'MIGUIControls patch failed' trace line).");
                    return null;
                }
                try { return LazyPatchedMiguiControls.Value; }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _miguiControlsPatchFailed = true;
                    SnapInDiagnostics.Trace($"FxSnapInHost: MIGUIControls patch failed: {ex}");
                    return null;
                }
            }

            // Per-thread guard against re-entrant resolution of the same name.
            var key = name.FullName;
            var resolving = ResolvingPerThread.Value!;
            if (!resolving.Add(key))
                return null;
            try
            {
                if (IsHostReplacementAssembly(name))
                    return TryLoadHostReplacement(name);

                var resolved = TryLoadFromWinSxs(context, name)
                    ?? TryLoadFromGac(context, name);

                SnapInDiagnostics.Trace($"FxSnapInHost: resolving {name.FullName} -> {resolved?.Location ?? "NOT FOUND"}");
                return resolved;
            }
            finally
            {
                resolving.Remove(key);
            }
        };
    }
}
