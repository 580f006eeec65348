/*
 * Builds and sends framework request and notification objects by reflection, logs failures, and
 * holds the host's shared static state. SendRequest wraps a request info with a stub status
 * object, runs the target's ProcessRequest and reads the response back off the stub.
 * ShowViewSelectionProperties uses SendRequest to fetch a selection's property pages. It then
 * shows a sheet whose callbacks turn page events into notifications and requests for the snap-in
 * instance. Per-instance action-menu state lives in a weak table, so it needs no explicit removal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using RENDAREN.MMC.Native;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Executes .NET Framework snap-ins inside the .NET 8 host.
/// </summary>
internal static partial class FxSnapInHost
{
    /// <summary>
    /// Traces the innermost non-wrapper exception with its inner chain and stack traces, but logs
    /// only the top message. Example: TargetInvocationException → TargetInvocationException →
    /// IOException traces and logs the IOException.
    /// </summary>
    private static void LogFailure(string what, Guid? clsid, Exception ex)
    {
        // Stops at a wrapper whose InnerException is null, so a bare TargetInvocationException is
        // kept as is.
        for (Exception? e = ex; e is TargetInvocationException && e.InnerException is { } inner; e = inner)
            ex = inner;

        StringBuilder detail = new();
        for (Exception? e = ex.InnerException; e is not null; e = e.InnerException)
            detail.Append($"\n  ---> {e.GetType().Name}: {e.Message}\n{e.StackTrace}");

        // The "B" format puts the CLSID in braces; without a CLSID the suffix is empty.
        string id = clsid is { } c ? $" ({c:B})" : string.Empty;
        SnapInDiagnostics.Trace($"FxSnapInHost: {what}{id} failed: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}{detail}");

        Diagnostics.Log($"FX snap-in {what} failed: {ex.Message}");
    }

    /// <summary>
    /// Every page callback of the sheet reuses this sheetId, so the snap-in can match its
    /// notifications and requests to this sheet.
    /// </summary>
    private static void ShowViewSelectionProperties(FxLoadedSnapIn snapIn, object view, int selectionId, string title)
    {
        Assembly common = GetFxCommon();
        Type patchedSnapInBase = GetPatchedManagementConsole().GetType("Microsoft.ManagementConsole.SnapInBase", throwOnError: true)!;

        int sheetId = FxPropertySheet.AllocateSheetId();

        object requestInfo = Activator.CreateInstance(common.GetType("Microsoft.ManagementConsole.Internal.PagesForViewRequestInfo", throwOnError: true)!)!;
        requestInfo.GetType().GetProperty("SheetId")!.SetValue(requestInfo, sheetId);
        requestInfo.GetType().GetProperty("SelectionId")!.SetValue(requestInfo, selectionId);

        object? pagesResult = SendRequest(view, requestInfo);
        // Null when the view sent no response; the "as Array" cast also yields null for a
        // non-array result.
        Array? pages = pagesResult?.GetType().GetMethod("GetPropertyPages")!.Invoke(pagesResult, null) as Array;

        // An empty page list shows nothing; it is only traced.
        if (pages is null or { Length: 0 })
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: Properties for '{title}' - the view reported no property pages (selection id {selectionId}).");
            return;
        }

        List<FxPropertySheet.PageDescription> descriptions = new();

        foreach (object page in pages)
        {
            Type pageType = page.GetType();

            descriptions.Add(new FxPropertySheet.PageDescription(
                (string?)pageType.GetProperty("Title")!.GetValue(page) ?? string.Empty,
                (int)pageType.GetProperty("Width")!.GetValue(page)!,
                (int)pageType.GetProperty("Height")!.GetValue(page)!));
        }

        // Looked up on the patched SnapInBase because the method is non-public, then invoked on
        // the snap-in instance.
        MethodInfo processNotification = patchedSnapInBase.GetMethod(
            "ProcessNotification", BindingFlags.Instance | BindingFlags.NonPublic)!;

        SnapInDiagnostics.Trace($"FxSnapInHost: Properties for '{title}' - showing sheet {sheetId} with {descriptions.Count} page(s): [{string.Join(", ", descriptions.Select(p => p.Title))}]");

        // Once the worker refuses calls, the sheet is not shown, even though pages were read.
        if (!snapIn.WorkerThread.AcceptsCalls)
            return;

        new FxPropertySheet(
            sheetId,
            snapIn.WorkerThread.Handle,
            title,
            descriptions,
            hideApplyButton: false,
            notify: (typeName, pageId) =>
            {
                // typeName is resolved in the Internal namespace and throws if no such type
                // exists.
                Type type = common.GetType("Microsoft.ManagementConsole.Internal." + typeName, throwOnError: true)!;
                object notification = Activator.CreateInstance(type)!;
                type.GetProperty("SheetId")!.SetValue(notification, sheetId);
                type.GetProperty("PageId")!.SetValue(notification, pageId);
                processNotification.Invoke(snapIn.Instance, new[] { notification });
            },
            request: (typeName, pageId) =>
            {
                Type type = common.GetType("Microsoft.ManagementConsole.Internal." + typeName, throwOnError: true)!;
                object info = Activator.CreateInstance(type)!;
                type.GetProperty("SheetId")!.SetValue(info, sheetId);
                type.GetProperty("PageId")!.SetValue(info, pageId);

                object? result = SendRequest(snapIn.Instance, info);

                // A missing response counts as allowing the operation, with -1 as the new active
                // page.
                if (result is null)
                    return new FxPropertySheet.PageAnswer(true, -1);

                Type resultType = result.GetType();

                return new FxPropertySheet.PageAnswer(
                    (bool)resultType.GetProperty("AllowRequestedOperation")!.GetValue(result)!,
                    (int)resultType.GetProperty("NewActivePageId")!.GetValue(result)!);
            },
            snapIn.WorkerThread).Show();
    }

    /// <summary>
    /// Returns the first argument the stub recorded from ProcessResponse, or null if none is found.
    /// </summary>
    private static object? SendRequest(object target, object requestInfo)
    {
        Assembly common = GetFxCommon();

        Type iRequestStatus = common.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", throwOnError: true)!;
        object requestStatus = DynamicInterfaceStub.Create(iRequestStatus);

        Type request = common.GetType("Microsoft.ManagementConsole.Internal.Request", throwOnError: true)!;
        object requestWrapper = Activator.CreateInstance(request, requestInfo, requestStatus)!;

        // Walks base types, so a non-public ProcessRequest declared on a base class is found.
        MethodInfo processRequest = FindInstanceMethod(target.GetType(), "ProcessRequest");

        processRequest.Invoke(target, new[] { requestWrapper });

        // For IRequestStatus this reads the field "_IRequestStatus_ProcessResponse_arg0"; a
        // missing field yields null.
        return requestStatus.GetType().GetField(
            "_" + iRequestStatus.Name + "_ProcessResponse_arg0",
            BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(requestStatus);
    }

    private sealed record PendingCut(FxWorkerThread WorkerThread, object View, int SelectionId, uint ClipboardSequence);

    /// <summary>
    /// Compared case-insensitively, so "mmcfxcommon" matches "MMCFxCommon".
    /// </summary>
    internal static readonly HashSet<string> SharedFrameworkAssemblyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Microsoft.ManagementConsole",
        "MMCFxCommon",
        "MIGUIControls"
    };

    private static readonly ConcurrentDictionary<int, Dictionary<string, byte[]>> PasteDataObjects = new();

    private static readonly object PendingCutLock = new();

    /// <summary>
    /// Keyed weakly by snap-in instance, so the state is dropped with the instance;
    /// GetOrCreateValue creates it on first use.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ActionMenuState> ActionMenuStates = new();

    /// <summary>
    /// Reset by CloseResultViewOnWorker when the closed view is the active one.
    /// </summary>
    private sealed class ActionMenuState
    {
        public object? ActiveView;
        /// <summary>
        /// -1 means no selection; ShowViewSelectionProperties passes the selection id on to the
        /// view's requests.
        /// </summary>
        public int ActiveSelectionId = -1;
        public readonly Dictionary<int, object[]> ActiveViewActions = new();
        /// <summary>
        /// Incremented for each created view; InvokeScopeMenuAction ignores calls whose id no
        /// longer matches.
        /// </summary>
        public int ActiveViewInstanceId = -1;
        public string[]? PasteFormats;
        public int DefaultPasteVerb;
    }

    private sealed record StandardVerbMenuItem(object ScopeNode, string Verb);

    // Per-thread re-entrancy guard for assembly resolution.
    private static readonly ThreadLocal<HashSet<string>> ResolvingPerThread = new(() => new HashSet<string>());

    private static readonly string WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    public sealed record ResultMenuEntry(int Id, string? DisplayName, bool Enabled, bool Checked, string? Verb = null);

    /// <summary>
    /// ExecutionAndPublication runs the loader once even under concurrent first access; a thrown
    /// exception is cached and rethrown on later reads.
    /// </summary>
    private static readonly Lazy<Assembly> LazyPatchedManagementConsole = new(LoadPatchedManagementConsole, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly Lazy<Assembly> LazyPatchedMiguiControls = new(LoadPatchedMiguiControls, LazyThreadSafetyMode.ExecutionAndPublication);
    /// <summary>
    /// A null DisplayName is what TrimSeparators treats as a separator; this single instance is
    /// shared by all menus.
    /// </summary>
    private static readonly ResultMenuEntry ResultMenuSeparator = new(-1, null, false, false);

    public sealed record FxLoadResult(FxLoadStatus Status, FxLoadedSnapIn? SnapIn)
    {
        public static readonly FxLoadResult Cancelled = new(FxLoadStatus.Cancelled, null);
        public static readonly FxLoadResult Failed = new(FxLoadStatus.Failed, null);

        public static FxLoadResult Loaded(FxLoadedSnapIn snapIn) => new(FxLoadStatus.Loaded, snapIn);
    }
    /// <summary>
    /// Builds the status object for a method's last parameter through its non-public constructor
    /// taking the request status. Example: a last parameter of type SyncStatus yields a SyncStatus
    /// wrapping requestStatus.
    /// </summary>
    internal static object CreateStatusArgument(System.Reflection.MethodInfo method, object requestStatus)
    {
        ParameterInfo[] parameters = method.GetParameters();
        Type resultType = parameters[parameters.Length - 1].ParameterType;
        return System.Activator.CreateInstance(resultType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { requestStatus }, null)!;
    }
    /// <summary>
    /// Reads a public collection property, snapshots it with ToArray and flattens it with no group
    /// prefix.
    /// </summary>
    private static void AppendLiveItemsFromProperty(string propertyName, object selectionData, List<ResultMenuEntry> entries)
    {
        object property = selectionData.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)!.GetValue(selectionData)!;

        AppendLiveItems((Array)property.GetType().GetMethod("ToArray")!.Invoke(property, null)!, null, entries);
    }
}
