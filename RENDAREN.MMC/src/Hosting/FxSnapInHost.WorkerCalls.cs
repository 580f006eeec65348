using System.Drawing;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Hosts managed snap-ins by running every call into them on the snap-in's own worker thread.
/// </summary>
internal static partial class FxSnapInHost
{
    /// <summary>
    /// The active result view's column definitions and current row data, extracted on the snap-in's
    /// worker thread via <see cref="ExtractListViewData"/>. <see langword="null"/> if no view has been created,
    /// the view exposes no list data, or the lookup failed.
    /// </summary>
    public static FxListViewData TryGetCurrentListViewData(FxLoadedSnapIn snapIn)
    {
        return snapIn.WorkerThread.Call(() =>
        {
            try
            {
                ActionMenuState state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
                return state.ActiveView is null ? null : ExtractListViewData(state.ActiveView);
            }
            catch (Exception ex)
            {
                LogFailure("TryGetCurrentListViewData for '" + GetDisplayName(snapIn.RootNode) + "'", null, ex);
                return null;
            }
        }, null, caller: nameof(TryGetCurrentListViewData));
    }

    /// <summary>
    /// Extracts a result view's column definitions (<c>Columns</c>) and current per-node row data
    /// (<c>ResultNodes</c> plus each node's <c>SubItemDisplayNames</c>) via reflection. Column header text,
    /// widths and alignment fall back when a property isn't present: alignment defaults to
    /// <see cref="HorizontalAlignment.Left"/>, width to <c>-1</c>.
    /// </summary>
    /// <remarks>Must be called on the snap-in's own worker thread.</remarks>
    internal static FxListViewData ExtractListViewData(object view)
    {
        PropertyInfo columnsProperty = view.GetType().GetProperty("Columns");
        PropertyInfo resultNodesProperty = view.GetType().GetProperty("ResultNodes");
        if (columnsProperty?.GetValue(view) is not System.Collections.IEnumerable rawColumns ||
            resultNodesProperty?.GetValue(view) is not System.Collections.IEnumerable resultNodes)
        {
            return null;
        }
        WatchCollection(resultNodes, () => ResultNodesChanged?.Invoke(view));

        List<FxListViewColumn> columns = [];
        foreach (object rawColumn in rawColumns)
        {
            string title = rawColumn.GetType().GetProperty("Title")?.GetValue(rawColumn) as string ?? string.Empty;
            object rawWidth = rawColumn.GetType().GetProperty("Width")?.GetValue(rawColumn);
            int width = rawWidth is int w ? w : -1;
            PropertyInfo rawFormat = rawColumn.GetType().GetProperty("Format") ?? rawColumn.GetType().GetProperty("Alignment");
            string alignmentText = rawFormat?.GetValue(rawColumn)?.ToString() ?? string.Empty;
            HorizontalAlignment alignment = alignmentText.Contains("Right", StringComparison.OrdinalIgnoreCase) ? HorizontalAlignment.Right :
                alignmentText.Contains("Center", StringComparison.OrdinalIgnoreCase) ? HorizontalAlignment.Center : HorizontalAlignment.Left;
            columns.Add(new FxListViewColumn(title, width, alignment));

            SnapInDiagnostics.Trace($"FxSnapInHost: list column '{title}' Width={width} Format='{alignmentText}'");
        }

        List<FxListViewRow> rows = [];
        foreach (object resultNode in resultNodes)
        {
            List<string> subItems = [];
            if (resultNode.GetType().GetProperty("SubItemDisplayNames")?.GetValue(resultNode) is System.Collections.IEnumerable rawSubItems)
            {
                foreach (object subItem in rawSubItems)
                {
                    subItems.Add(subItem as string ?? string.Empty);
                }
            }

            int nodeId = (int)resultNode.GetType().GetProperty("Id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(resultNode);
            rows.Add(new FxListViewRow(GetDisplayName(resultNode), GetRawImageIndex(resultNode), nodeId, subItems));
        }

        return new FxListViewData(columns, rows);
    }

    /// <summary>
    /// Asks the snap-in for the scope node's own context-menu actions on its worker thread.
    /// </summary>
    /// <remarks>Result is the snap-in's current active view's cut/copy-capability flags (-1 if it can't be
    /// determined) plus its context-menu action list.</remarks>
    public static (int ActiveViewCutCopyCapability, IReadOnlyList<(int ActionId, string DisplayName)> Actions) GetScopeMenuActions(FxLoadedSnapIn snapIn)
    {
        return snapIn.WorkerThread.Call(
            () => ReadScopeMenuActions(snapIn),
            (-1, (IReadOnlyList<(int ActionId, string DisplayName)>)[]),
            caller: nameof(GetScopeMenuActions));
    }

    public static void ApplyTheme(FxResultView view, FxLoadedSnapIn snapIn)
    {
        if (view.HostPanel is not Control hostPanel)
        {
            return;
        }

        try
        {
            snapIn.WorkerThread.Post(() =>
            {
                try
                {
                    RENDAREN.MMC.Theming.AppTheme.ApplyToHostedControlTree(hostPanel);
                    hostPanel.Invalidate(true);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    SnapInDiagnostics.Trace("FxSnapInHost.ApplyTheme (worker) failed: " + ex.Message);
                }
            });
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace("FxSnapInHost.ApplyTheme failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks the snap-in for its own result view's global ("view") action menu. Reports the active view's
    /// cut/copy-capability flags too (-1 if it can't be determined).
    /// </summary>
    public static (int ActiveViewCutCopyCapability, IReadOnlyList<(int ActionId, string DisplayName)> Actions) GetResultViewGlobalActions(FxLoadedSnapIn snapIn)
    {
        return snapIn.WorkerThread.Call(
            () => ReadResultViewGlobalActions(snapIn),
            (-1, (IReadOnlyList<(int ActionId, string DisplayName)>)[]),
            caller: nameof(GetResultViewGlobalActions));
    }

    /// <summary>
    /// Asks the snap-in for the actions displayed for <paramref name="scopeNode"/>.
    /// Returned actions are invoked through <see cref="InvokeScopeNodeAction"/>.
    /// </summary>
    public static IReadOnlyList<(object Action, string DisplayName, bool Enabled, bool ShowInToolbar)> GetScopeNodeActions(FxLoadedSnapIn snapIn, object scopeNode)
    {
        return snapIn.WorkerThread.Call(
            () => ReadScopeNodeActions(snapIn, scopeNode),
            Array.Empty<(object Action, string DisplayName, bool Enabled, bool ShowInToolbar)>(),
            caller: nameof(GetScopeNodeActions));
    }

    /// <summary>
    /// Asks <paramref name="scopeNode"/> itself to refresh, by invoking the node's own non-public
    /// <c>OnRefresh</c> method through <see cref="InvokeScopeNodeAction"/>.
    /// </summary>
    public static void RefreshScopeNode(FxLoadedSnapIn snapIn, object scopeNode)
    {
        InvokeScopeNodeAction(snapIn, new StandardVerbMenuItem(scopeNode, "Refresh"), scopeNode);
    }

    /// <summary>
    /// Invokes a scope node action on the snap-in's worker thread: a standard verb calls the node's own
    /// <c>On&lt;Verb&gt;</c> method, any other action goes through <c>RaiseTriggeredEvent</c> followed by the
    /// node's <c>OnAction</c>/<c>OnSyncAction</c>. Errors are logged, never thrown.
    /// </summary>
    public static void InvokeScopeNodeAction(FxLoadedSnapIn snapIn, object actionItem, object scopeNode)
    {
        string name = GetDisplayName(snapIn.RootNode);
        snapIn.WorkerThread.Post(() =>
        {
            try
            {
                Assembly fxCommon = GetFxCommon();
                object requestStatus = DynamicInterfaceStub.Create(fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true));

                if (actionItem is StandardVerbMenuItem verbItem)
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: invoking scope node standard verb '{verbItem.Verb}' via On{verbItem.Verb} for '{name}'...");
                    MethodInfo verbMethod = verbItem.ScopeNode.GetType().GetMethod("On" + verbItem.Verb, BindingFlags.Instance | BindingFlags.NonPublic);
                    verbMethod.Invoke(verbItem.ScopeNode, [CreateStatusArgument(verbMethod, requestStatus)]);
                    SnapInDiagnostics.Trace($"FxSnapInHost: scope node standard verb '{verbItem.Verb}' invocation for '{name}' returned normally.");
                    return;
                }

                MethodInfo raiseTriggeredEvent = actionItem.GetType().GetMethod("RaiseTriggeredEvent", BindingFlags.Instance | BindingFlags.NonPublic);
                ParameterInfo[] parameters = raiseTriggeredEvent.GetParameters();
                bool isSync = parameters[parameters.Length - 1].ParameterType.Name == "SyncStatus";
                object status = CreateStatusArgument(raiseTriggeredEvent, requestStatus);
                string handlerName = isSync ? "OnSyncAction" : "OnAction";

                SnapInDiagnostics.Trace($"FxSnapInHost: invoking scope node action via RaiseTriggeredEvent + ScopeNode.{handlerName} for '{name}'...");
                raiseTriggeredEvent.Invoke(actionItem, [scopeNode, status]);
                scopeNode.GetType().GetMethod(handlerName, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(scopeNode, [actionItem, status]);
                SnapInDiagnostics.Trace("FxSnapInHost: scope node action invocation for '" + name + "' returned normally.");
            }
            catch (Exception ex)
            {
                LogFailure("InvokeScopeNodeAction for '" + name + "'", null, ex);
            }
        });
    }

    /// <summary>
    /// Invokes a context-menu action of the snap-in's active view on its worker thread, via an
    /// <c>ActionViewRequestInfo</c> sent to the view's own <c>ProcessRequest</c>. Ignored if no view is tracked
    /// or <paramref name="viewInstanceId"/> no longer names the active view.
    /// </summary>
    public static void InvokeScopeMenuAction(FxLoadedSnapIn snapIn, int actionId, int viewInstanceId)
    {
        string name = GetDisplayName(snapIn.RootNode);
        snapIn.WorkerThread.Post(() =>
        {
            try
            {
                ActionMenuState state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
                object view = state.ActiveView;
                if (view is null)
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: InvokeScopeMenuAction id={actionId} for '{name}' has no tracked ActiveView - ignoring.");
                    return;
                }

                if (viewInstanceId != state.ActiveViewInstanceId)
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: InvokeScopeMenuAction id={actionId} for '{name}' names ViewInstanceId={viewInstanceId}, but ActiveViewInstanceId={state.ActiveViewInstanceId} - ignoring as stale.");
                    return;
                }

                Assembly fxCommon = GetFxCommon();
                object requestStatus = DynamicInterfaceStub.Create(fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true));

                Type actionViewInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ActionViewRequestInfo", true);
                object actionViewInfo = Activator.CreateInstance(actionViewInfoType);
                actionViewInfoType.GetProperty("ActionId").SetValue(actionViewInfo, actionId);
                actionViewInfoType.GetProperty("SelectionDependent").SetValue(actionViewInfo, false);
                actionViewInfoType.GetProperty("SelectionId").SetValue(actionViewInfo, state.ActiveSelectionId);
                object request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true), [actionViewInfo, requestStatus]);

                SnapInDiagnostics.Trace($"FxSnapInHost: invoking scope action id={actionId} via View.ProcessRequest for '{name}'...");
                view.GetType().GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(view, [request]);
                SnapInDiagnostics.Trace($"FxSnapInHost: scope action id={actionId} invocation for '{name}' returned normally.");
            }
            catch (Exception ex)
            {
                LogFailure($"invoking scope context-menu action id={actionId} for '{name}'", null, ex);
            }
        });
    }

    /// <summary>Finds an instance method declared on <paramref name="type"/> or any of its base types, public or not.</summary>
    private static MethodInfo FindInstanceMethod(Type type, string name)
    {
        for (Type current = type; current is not null; current = current.BaseType)
        {
            MethodInfo method = current.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method is not null)
            {
                return method;
            }
        }

        return null;
    }

    /// <summary>
    /// Asks the snap-in for the context-menu actions of the given result nodes on its worker thread, together
    /// with the active view's cut/copy-capability flags (-1 if they can't be determined).
    /// </summary>
    public static (int ActiveViewCutCopyCapability, IReadOnlyList<ResultMenuEntry> Entries) GetResultNodeActions(FxLoadedSnapIn snapIn, IReadOnlyList<int> nodeIds)
    {
        return snapIn.WorkerThread.Call(
            () => ReadResultNodeActions(snapIn, nodeIds),
            (-1, (IReadOnlyList<ResultMenuEntry>)[]),
            caller: nameof(GetResultNodeActions));
    }

    /// <summary>Removes leading, trailing and doubled separators (entries without a display name).</summary>
    private static void TrimSeparators(List<ResultMenuEntry> entries)
    {
        while (entries.Count > 0 && entries[0].DisplayName is null)
        {
            entries.RemoveAt(0);
        }

        while (entries.Count > 0 && entries[entries.Count - 1].DisplayName is null)
        {
            entries.RemoveAt(entries.Count - 1);
        }

        for (int i = entries.Count - 1; i > 0; i--)
        {
            if (entries[i].DisplayName is null && entries[i - 1].DisplayName is null)
            {
                entries.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Flattens the snap-in's live action items into plain menu entries: an <c>ActionSeparator</c> becomes a
    /// separator, an <c>ActionGroup</c> is surrounded by separators and its items are labelled
    /// <c>"Group Name: Action Name"</c>.
    /// </summary>
    private static void AppendLiveItems(Array items, string prefix, List<ResultMenuEntry> entries)
    {
        foreach (object item in items)
        {
            Type itemType = item.GetType();
            if (itemType.Name == "ActionSeparator")
            {
                entries.Add(ResultMenuSeparator);
            }
            else
            {
                string displayName = itemType.GetProperty("DisplayName")?.GetValue(item) as string;
                if (!string.IsNullOrEmpty(displayName))
                {
                    if (itemType.Name == "ActionGroup")
                    {
                        object groupItems = itemType.GetProperty("Items").GetValue(item);
                        Array children = (Array)groupItems.GetType().GetMethod("ToArray").Invoke(groupItems, null);
                        entries.Add(ResultMenuSeparator);
                        AppendLiveItems(children, prefix + displayName + ": ", entries);
                        entries.Add(ResultMenuSeparator);
                    }
                    else
                    {
                        int actionId = (int)FindInstanceProperty(itemType, "Id").GetValue(item);
                        bool enabled = itemType.GetProperty("Enabled")?.GetValue(item) as bool? ?? true;
                        bool isChecked = itemType.GetProperty("Checked")?.GetValue(item) as bool? ?? false;
                        entries.Add(new ResultMenuEntry(actionId, prefix + displayName, enabled, isChecked, null));
                    }
                }
            }
        }
    }

    /// <summary>Finds an instance property declared on <paramref name="type"/> or any of its base types, public or not.</summary>
    private static PropertyInfo FindInstanceProperty(Type type, string name)
    {
        for (Type current = type; current is not null; current = current.BaseType)
        {
            PropertyInfo property = current.GetProperty(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property is not null)
            {
                return property;
            }
        }

        return null;
    }

    /// <summary>Invokes a result node context-menu entry on the snap-in's worker thread.</summary>
    public static void InvokeResultNodeAction(FxLoadedSnapIn snapIn, ResultMenuEntry entry, int viewInstanceId, string selectionTitle)
    {
        string name = GetDisplayName(snapIn.RootNode);
        snapIn.WorkerThread.Post(() => InvokeResultNodeActionOnWorker(snapIn, entry, viewInstanceId, selectionTitle, name));
    }

    /// <summary>
    /// Reads the snap-in's own <c>ViewDescriptions</c> - the set of named result views it offers for a scope
    /// node - on the snap-in's worker thread, together with its <c>DefaultIndex</c> (-1 if there are none).
    /// </summary>
    public static (IReadOnlyList<string> DisplayNames, int DefaultIndex) GetViewDescriptions(FxLoadedSnapIn snapIn, object scopeNode)
    {
        try
        {
            return snapIn.WorkerThread.Call(() =>
            {
                object viewDescriptions = scopeNode.GetType().GetProperty("ViewDescriptions").GetValue(scopeNode);
                Type listType = viewDescriptions.GetType();
                int count = (int)listType.GetProperty("Count").GetValue(viewDescriptions);
                var names = new List<string>(count);
                for (int i = 0; i < count; i++)
                {
                    object viewDescription = listType.GetProperty("Item").GetValue(viewDescriptions, [i]);
                    names.Add(viewDescription.GetType().GetProperty("DisplayName")?.GetValue(viewDescription) as string ?? $"Ansicht {i + 1}");
                }

                int defaultIndex = count == 0 ? -1 : (int)listType.GetProperty("DefaultIndex").GetValue(viewDescriptions);
                return (Names: (IReadOnlyList<string>)names, DefaultIndex: defaultIndex);
            }, ((IReadOnlyList<string>)Array.Empty<string>(), -1), caller: nameof(GetViewDescriptions));
        }
        catch (Exception ex)
        {
            LogFailure("GetViewDescriptions for '" + GetDisplayName(scopeNode) + "'", null, ex);
            return ([], -1);
        }
    }

    /// <summary>
    /// Snapshots <paramref name="scopeNode"/>'s own <c>Children</c> collection into a plain list.
    /// </summary>
    public static IReadOnlyList<object> GetChildren(object scopeNode)
    {
        object collection = scopeNode.GetType().GetProperty("Children").GetValue(scopeNode);
        WatchCollection(collection, () => ScopeNodeChildrenChanged?.Invoke(scopeNode));
        var children = new List<object>();
        foreach (object child in (System.Collections.IEnumerable)collection)
        {
            children.Add(child);
        }

        return children;
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Action> WatchedCollections = new();

    /// <summary>
    /// Runs <paramref name="changed"/> whenever the snap-in's <paramref name="collection"/> raises one of its events (its
    /// change notices), once per collection, so nodes added or removed after the host read them reach the window.
    /// </summary>
    private static void WatchCollection(object collection, Action changed) => WatchedCollections.GetValue(collection, c =>
    {
        foreach (EventInfo e in c.GetType().GetEvents(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            var parameters = e.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            e.GetAddMethod(nonPublic: true).Invoke(c, [Expression.Lambda(e.EventHandlerType, Expression.Invoke(Expression.Constant(changed)), parameters).Compile()]);
        }
        return changed;
    });

    /// <summary>
    /// The node's own raw <c>ImageIndex</c>, an index into the snap-in's own image strips (see
    /// <see cref="GetImages"/>); <c>-1</c> if the node has none.
    /// </summary>
    public static int GetRawImageIndex(object scopeNode)
    {
        return scopeNode.GetType().GetProperty("ImageIndex")?.GetValue(scopeNode) as int? ?? -1;
    }

    public static IReadOnlyList<Image> GetImages(FxLoadedSnapIn snapIn, string property)
    {
        return snapIn.WorkerThread.Call(() =>
        {
            try
            {
                object imageList = snapIn.Instance.GetType().GetProperty(property)?.GetValue(snapIn.Instance);
                if (imageList is null)
                {
                    return Array.Empty<Image>();
                }

                int count = (int)imageList.GetType().GetProperty("Count").GetValue(imageList);
                PropertyInfo itemProperty = imageList.GetType().GetProperty("Item");
                var images = new Image[count];
                for (int i = 0; i < count; i++)
                {
                    images[i] = (Image)itemProperty.GetValue(imageList, [i]);
                }

                return images;
            }
            catch (Exception ex)
            {
                LogFailure("reading " + property, null, ex);
                return Array.Empty<Image>();
            }
        }, Array.Empty<Image>(), caller: nameof(GetImages));
    }

    /// <summary>
    /// Creates the snap-in's result view on its own worker thread.
    /// <paramref name="viewIndex"/> picks a specific entry of the snap-in's <c>ViewDescriptions</c>; null keeps it unset.
    /// </summary>
    public static FxResultView TryCreateResultView(FxLoadedSnapIn snapIn, object scopeNode, nint parentHandle, Size targetSize, Point origin = default, int? viewIndex = null, CancellationToken cancellationToken = default)
    {
        FxWorkerThread worker = snapIn.WorkerThread;
        Func<FxResultView> work = () => CreateResultViewOnWorker(snapIn, scopeNode, parentHandle, targetSize, origin, viewIndex);
        Action<FxResultView> onLateResult = view => HandleLateResultView(snapIn, view);
        TimeSpan? timeout = cancellationToken.CanBeCanceled ? Timeout.InfiniteTimeSpan : null;
        return worker.Call(work, null, onLateResult, timeout, cancellationToken, false, true, nameof(TryCreateResultView));
    }

    /// <summary>
    /// Shuts down a result view on this snap-in's worker thread, then releases its host panel's controls.
    /// </summary>
    public static void TryCloseResultView(FxLoadedSnapIn snapIn, object view, object hostPanel = null)
    {
        // Errors are caught and logged inside the posted work itself (CloseResultViewOnWorker).
        snapIn.WorkerThread.Retire(() => CloseResultViewOnWorker(snapIn, view, hostPanel));
    }

    /// <remarks>Only ever called via <see cref="TryCloseResultView"/>, i.e. on the worker thread.</remarks>
    private static void CloseResultViewOnWorker(FxLoadedSnapIn snapIn, object view, object hostPanel)
    {
        if (ActionMenuStates.TryGetValue(snapIn.Instance, out ActionMenuState state) && state.ActiveView == view)
        {
            state.ActiveView = null;
            state.ActiveViewActions.Clear();
            state.PasteFormats = null;
            state.ActiveSelectionId = -1;
            state.ActiveViewInstanceId = -1;
        }

        try
        {
            Assembly fxCommon = GetFxCommon();

            // The view is first hidden, then shut down.
            try
            {
                object hideNotification = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.HideViewNotification", true));
                view.GetType().GetMethod("ProcessNotification", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(view, [hideNotification]);
            }
            catch (Exception ex)
            {
                LogFailure("hiding view " + view.GetType().Name, null, ex);
            }

            try
            {
                Type iRequestStatus = fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true);
                object shutdownViewInfo = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.ShutdownViewRequestInfo", true));
                object requestStatus = DynamicInterfaceStub.Create(iRequestStatus);
                object request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true), [shutdownViewInfo, requestStatus]);
                view.GetType().GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(view, [request]);
                SnapInDiagnostics.Trace("FxSnapInHost: closed view " + view.GetType().Name);
            }
            catch (Exception ex)
            {
                LogFailure("shutting down view " + view.GetType().Name, null, ex);
            }
        }
        catch (Exception ex)
        {
            LogFailure("resolving MMCFxCommon while closing view " + view.GetType().Name, null, ex);
        }
        finally
        {
            if (hostPanel is Panel panel)
            {
                FxHostedControls.Dispose(panel);
            }
        }
    }

    /// <summary>Stops hosting a snap-in and unloads its own <c>AssemblyLoadContext</c> once its worker has stopped.</summary>
    /// <remarks>
    /// The protocol shutdown request runs on the snap-in's worker thread; if the worker doesn't run it within
    /// five seconds, the host gives up waiting and tears the worker down regardless.
    /// </remarks>
    public static void Shutdown(FxLoadedSnapIn snapIn)
    {
        snapIn.WorkerThread.Abandon();
        FxPropertySheet.RetireFor(snapIn.WorkerThread);
        ReleasePendingCutFor(snapIn);

        // Shutdown still needs the worker if it is healthy. A timeout abandons the worker and continues cleanup.
        try
        {
            bool[] abandoned = [false];
            FxWorkerThread worker = snapIn.WorkerThread;
            bool posted = worker.TryInvoke(() =>
            {
                if (System.Threading.Volatile.Read(ref abandoned[0]))
                {
                    SnapInDiagnostics.Trace("FxSnapInHost: shutdown of '" + GetDisplayName(snapIn.RootNode) + "' finally ran on its worker thread, but only after this host had already given up waiting and moved on to Dispose()/Unload() - skipping the protocol shutdown request itself rather than touch an already-abandoned session.");
                    return;
                }

                Assembly mmc = GetPatchedManagementConsole();
                Assembly fxCommon = GetFxCommon();

                Type iRequestStatus = fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true);
                object requestStatus = DynamicInterfaceStub.Create(iRequestStatus);

                Type shutdownRequestInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ShutdownRequestInfo", true);
                object shutdownRequestInfo = Activator.CreateInstance(shutdownRequestInfoType);
                Type requestType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true);
                object request = Activator.CreateInstance(requestType, [shutdownRequestInfo, requestStatus]);

                Type snapInBaseType = mmc.GetType("Microsoft.ManagementConsole.SnapInBase", true);
                snapInBaseType.GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(snapIn.Instance, [request]);
                SnapInDiagnostics.Trace("FxSnapInHost: shut down '" + GetDisplayName(snapIn.RootNode) + "'");
            }, TimeSpan.FromSeconds(5));

            if (!posted)
            {
                System.Threading.Volatile.Write(ref abandoned[0], true);
                SnapInDiagnostics.Trace("FxSnapInHost: shutdown of '" + GetDisplayName(snapIn.RootNode) + "' timed out after 5s waiting for its worker thread - the worker's own message loop may be stuck; proceeding to tear its thread/context down regardless.");
            }
        }
        catch (Exception ex)
        {
            LogFailure("shutdown of '" + GetDisplayName(snapIn.RootNode) + "'", null, ex);
        }
        finally
        {
            snapIn.WorkerThread.Dispose();
            ReleaseContextWhenStopped(snapIn);
        }
    }

    private static async Task ReleaseContextWhenStopped(FxLoadedSnapIn snapIn)
    {
        await snapIn.WorkerThread.Stopped.ConfigureAwait(false);
        try
        {
            snapIn.SnapInContext.Resolving -= snapIn.ResolvingHandler;
            snapIn.SnapInContext.Unload();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LogFailure("releasing stopped session", snapIn.Info?.Clsid, ex);
        }
    }

    /// <summary>
    /// Asks the snap-in to expand the given <paramref name="scopeNode"/> by sending an
    /// <c>ExpandScopeNodeRequestInfo</c> for the node's <c>Id</c> on the snap-in's own worker thread.
    /// Never throws - any failure is logged and reported via the return value.
    /// </summary>
    /// <returns><see langword="true"/> if <c>ProcessRequest</c> returned without throwing; <see langword="false"/> otherwise.</returns>
    public static bool TryExpand(FxLoadedSnapIn snapIn, object scopeNode, CancellationToken cancellationToken = default)
    {
        FxWorkerThread worker = snapIn.WorkerThread;
        Func<bool> work = () =>
        {
            try
            {
                Assembly mmc = GetPatchedManagementConsole();
                Assembly fxCommon = GetFxCommon();

                int nodeId = (int)mmc.GetType("Microsoft.ManagementConsole.Node", true)
                    .GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(scopeNode);

                Type iRequestStatus = fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true);
                object requestStatus = DynamicInterfaceStub.Create(iRequestStatus);

                Type expandRequestInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ExpandScopeNodeRequestInfo", true);
                object expandRequestInfo = Activator.CreateInstance(expandRequestInfoType);
                fxCommon.GetType("Microsoft.ManagementConsole.Internal.NodeRequestInfo", true)
                    .GetProperty("ScopeNodeId").SetValue(expandRequestInfo, nodeId);
                object request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true), [expandRequestInfo, requestStatus]);

                Type snapInBaseType = mmc.GetType("Microsoft.ManagementConsole.SnapInBase", true);
                snapInBaseType.GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(snapIn.Instance, [request]);
                return true;
            }
            catch (Exception ex)
            {
                LogFailure("expand", null, ex);
                return false;
            }
        };

        TimeSpan? timeout = cancellationToken.CanBeCanceled ? Timeout.InfiniteTimeSpan : null;
        return worker.Call(work, false, null, timeout, cancellationToken, false, true, nameof(TryExpand));
    }

    public static string GetDisplayName(object scopeNode)
    {
        return scopeNode.GetType().GetProperty("DisplayName")?.GetValue(scopeNode) as string ?? string.Empty;
    }

    public static string GetLanguageIndependentName(object scopeNode)
    {
        return scopeNode.GetType().GetProperty("LanguageIndependentName")?.GetValue(scopeNode) as string ?? string.Empty;
    }

    /// <summary>
    /// The FX load entry point: loads the snap-in registered under <c>FX:{clsid}</c> on its own STA worker - its
    /// module from the registered ApplicationBase, an instance of its registered type and its root node. The snap-in
    /// framework (Microsoft.ManagementConsole, MMCFxCommon) comes from Windows' GAC, so elsewhere the load fails.
    /// </summary>
    public static FxLoadResult Load(Guid clsid, string name, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: '{name}' ({clsid:B}) is a .NET snap-in (MMC 3.0); they load on Windows only.");
            return FxLoadResult.Failed;
        }

        FxSnapInInfo info;
        using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($@"{SnapInsKeyPath}\FX:{clsid:B}"))
        {
            if (key?.GetValue("Type") is not string typeName)
            {
                SnapInDiagnostics.Trace($"FxSnapInHost: FX:{clsid:B} has no registered Type.");
                return FxLoadResult.Failed;
            }
            info = new FxSnapInInfo(clsid, name, key.GetValue("AssemblyName") as string ?? typeName.Split(',').ElementAtOrDefault(1)?.Trim() ?? string.Empty,
                key.GetValue("ModuleName") as string ?? string.Empty, typeName, key.GetValue("ApplicationBase") as string ?? string.Empty);
        }

        EnsureResolverRegistered();
        var context = new AssemblyLoadContext();
        Func<AssemblyLoadContext, AssemblyName, Assembly> resolving = (c, n) => ResolveForSnapIn(c, n, info.ApplicationBase);
        context.Resolving += resolving;
        var worker = new FxWorkerThread("FX " + name);
        FxLoadedSnapIn snapIn = worker.Call(() =>
        {
            try
            {
                GetPatchedManagementConsole();
                Assembly module = TryLoadFromApplicationBase(context, info, info.ModuleName, new AssemblyName(info.AssemblyName))
                    ?? throw new FileNotFoundException(info.ModuleName);
                if (module.GetReferencedAssemblies().Any(a => a.Name == "MIGUIControls")) GetPatchedMiguiControls();
                object instance = Activator.CreateInstance(module.GetType(info.TypeName.Split(',')[0].Trim(), throwOnError: true), nonPublic: true);
                object root = instance.GetType().GetProperty("RootNode").GetValue(instance) ?? throw new InvalidOperationException(info.TypeName + ".RootNode");
                return new FxLoadedSnapIn(instance, root, worker, context, resolving) { Info = info };
            }
            catch (Exception ex)
            {
                LogFailure("loading '" + name + "'", clsid, ex);
                return null;
            }
        }, null, late => { if (late is not null) Shutdown(late); }, TimeSpan.FromMinutes(1), cancellationToken, responsiveWait: true, caller: nameof(Load));

        if (snapIn is not null)
        {
            return FxLoadResult.Loaded(snapIn);
        }

        worker.Dispose();
        context.Resolving -= resolving;
        return cancellationToken.IsCancellationRequested ? FxLoadResult.Cancelled : FxLoadResult.Failed;
    }

    /// <summary>
    /// Creates a scope node's result view on the worker: without view descriptions the node's children; otherwise
    /// the chosen description's view, initialized, with a list's rows, a message's text or a form's control in a host
    /// panel placed in <paramref name="parentHandle"/>.
    /// </summary>
    private static FxResultView CreateResultViewOnWorker(FxLoadedSnapIn snapIn, object scopeNode, nint parentHandle, Size targetSize, Point origin, int? viewIndex)
    {
        Panel hostPanel = null;
        try
        {
            var (names, defaultIndex) = GetViewDescriptions(snapIn, scopeNode);
            if (names.Count == 0)
            {
                return new FxResultView(null, scopeNode, -1, null, 0, null, null, GetDisplayName(scopeNode),
                    GetChildren(scopeNode).Select(c => new FxChildScopeNodeItem(c, GetDisplayName(c), GetRawImageIndex(c))).ToList());
            }

            int index = viewIndex ?? defaultIndex;
            object descriptions = scopeNode.GetType().GetProperty("ViewDescriptions").GetValue(scopeNode);
            object description = descriptions.GetType().GetProperty("Item").GetValue(descriptions, [index]);
            object view = Activator.CreateInstance((Type)description.GetType().GetProperty("ViewType").GetValue(description), nonPublic: true);
            MethodInfo initialize = FindInstanceMethod(view.GetType(), "OnInitialize");
            initialize?.Invoke(view, [CreateStatusArgument(initialize, DynamicInterfaceStub.Create(GetFxCommon().GetType(InternalNs + ".IRequestStatus", true)))]);

            ActionMenuState state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            state.ActiveView = view;
            state.ActiveViewInstanceId = Interlocked.Increment(ref _nextViewInstanceId);
            state.ActiveSelectionId = -1;
            state.ActiveViewActions.Clear();

            hostPanel = new Panel { Location = origin, Size = targetSize };
            if (view.GetType().GetProperty("Control")?.GetValue(view) is Control control)
            {
                control.Dock = DockStyle.Fill;
                hostPanel.Controls.Add(control);
            }
            RENDAREN.MMC.Native.Win32.SetParent(hostPanel.Handle, parentHandle);
            FxMessageData message = view.GetType().GetProperty("BodyText") is { } body
                ? new FxMessageData(view.GetType().GetProperty("Title")?.GetValue(view) as string ?? string.Empty, body.GetValue(view) as string ?? string.Empty)
                : null;
            return new FxResultView(view, scopeNode, state.ActiveViewInstanceId, hostPanel, hostPanel.Handle, ExtractListViewData(view), message, names[index]);
        }
        catch (Exception ex)
        {
            LogFailure("creating the result view of '" + GetDisplayName(scopeNode) + "'", snapIn.Info?.Clsid, ex);
            if (hostPanel is not null)
            {
                FxHostedControls.Dispose(hostPanel);
            }
            return null;
        }
    }

    /// <summary>A result view finished after its caller stopped waiting: it is closed again.</summary>
    private static void HandleLateResultView(FxLoadedSnapIn snapIn, FxResultView view)
    {
        if (view?.View is not null)
        {
            TryCloseResultView(snapIn, view.View, view.HostPanel);
        }
    }

    private static Assembly GetFxCommon()
    {
        var fxCommonAssemblyName = new AssemblyName("MMCFxCommon");
        return TryLoadFromWinSxs(AssemblyLoadContext.Default, fxCommonAssemblyName)
            ?? TryLoadFromGac(AssemblyLoadContext.Default, fxCommonAssemblyName)
            ?? throw new InvalidOperationException(Strings.FxSnapInHost_MmcfxcommonDllNotFound);
    }
}
