/*
 * Builds and runs the action menus of hosted MMC FX snap-ins by using reflection on the
 * framework's internal types. The read methods take the per-instance ActionMenuState and either
 * flatten and group its action lists (ExtractMenuActions, then GroupMenuActions) or read a node's
 * action items and standard verbs. The view-based readers return their entries together with the
 * active view's instance id. To run an action, the code wraps a request-info object and a stub
 * IRequestStatus in a Request and passes it to the view's non-public ProcessRequest. Before that,
 * the click handler and the worker invoker compare the saved view instance id with the live one
 * and drop stale clicks. Reflection failures are logged and become empty results or no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

internal static partial class FxSnapInHost
{
    /// <summary>Answers the snap-in's BeginInvokeCommand <paramref name="id"/> with its BeginInvokeNotification, on the worker.</summary>
    private static void CompleteBeginInvoke(FxLoadedSnapIn snapIn, int id)
    {
        // Returns silently when the worker refuses calls, so no notification is delivered in that
        // case.
        if (!snapIn.WorkerThread.AcceptsCalls)
        {
            return;
        }
        try
        {
            // The type is resolved with throwOnError true. A missing type therefore throws and is
            // handled by the catch below rather than yielding null.
            var notificationType = GetFxCommon().GetType("Microsoft.ManagementConsole.Internal.BeginInvokeNotification", true)!;
            var notification = Activator.CreateInstance(notificationType);
            // The Id repeats the command's id, which ties this notification to the
            // BeginInvokeCommand it answers.
            notificationType.GetProperty("Id")!.SetValue(notification, id);
            // ProcessNotification is non-public, so it is looked up on SnapInBase with NonPublic
            // binding and then invoked on the snap-in instance.
            GetPatchedManagementConsole().GetType("Microsoft.ManagementConsole.SnapInBase", true)!.GetMethod("ProcessNotification", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(snapIn.Instance, new object?[] { notification });
        }
        catch (Exception e)
        {
            LogFailure($"completing BeginInvokeCommand (id={id}) for '{snapIn.Info?.Name}'", null, e);
        }
    }

    /// <summary>
    /// Holds everything one open context menu needs: the strip, the shared state, and the view
    /// object and view instance id that were active when the menu was built. Its click handlers
    /// compare these saved values with the live state.
    /// </summary>
    private sealed class ContextMenuClosure
    {
        public ContextMenuStrip menu;
        public ActionMenuState state;
        public object menuView;
        public int menuViewInstanceId;
        public bool onResultItem;
        public FxLoadedSnapIn owner;

        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs args)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: context menu for '{GetDisplayName(owner.RootNode)}' closed, CloseReason={args.CloseReason}.");
            // Disposal is deferred through BeginInvoke, so it runs after this Closed handler
            // returns instead of disposing the strip inside its own event.
            menu.BeginInvoke(new Action(DisposeMenu));
        }

        internal void DisposeMenu()
        {
            menu.Dispose();
        }

        internal ToolStripMenuItem CreateMenuItem(int actionId, string displayName)
        {
            var item = new ToolStripMenuItem(displayName);
            item.Click += (_, _) =>
            {
                // A click is treated as stale if the worker refuses calls, or if either the active
                // view object or its instance id has changed since the menu was built.
                if (!owner.WorkerThread.AcceptsCalls || state.ActiveView != menuView || state.ActiveViewInstanceId != menuViewInstanceId)
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: context-menu action id={actionId} ('{displayName}') for '{GetDisplayName(owner.RootNode)}' clicked, but its view (instance {menuViewInstanceId}) is no longer active - ignoring as stale.");
                    return;
                }
                SnapInDiagnostics.Trace($"FxSnapInHost: context-menu action clicked: id={actionId} ('{displayName}') for '{GetDisplayName(owner.RootNode)}'.");
                try
                {
                    var fxCommon = GetFxCommon();
                    // DynamicInterfaceStub generates an IRequestStatus implementation at runtime,
                    // because the Request constructor below takes one.
                    var requestStatus = DynamicInterfaceStub.Create(fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true)!);
                    var requestInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ActionViewRequestInfo", true)!;
                    var requestInfo = Activator.CreateInstance(requestInfoType);
                    requestInfoType.GetProperty("ActionId")!.SetValue(requestInfo, actionId);
                    // SelectionDependent follows onResultItem, which ShowContextMenu always sets
                    // to false. SelectionId still carries the state's current selection.
                    requestInfoType.GetProperty("SelectionDependent")!.SetValue(requestInfo, onResultItem);
                    requestInfoType.GetProperty("SelectionId")!.SetValue(requestInfo, state.ActiveSelectionId);
                    var request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true)!, new object?[] { requestInfo, requestStatus });
                    SnapInDiagnostics.Trace($"FxSnapInHost: invoking action id={actionId} via View.ProcessRequest for '{GetDisplayName(owner.RootNode)}'...");
                    // ProcessRequest is non-public, so it is found with NonPublic binding on the
                    // view's runtime type.
                    menuView.GetType().GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)!
                        .Invoke(menuView, new object?[] { request });
                    SnapInDiagnostics.Trace($"FxSnapInHost: action id={actionId} invocation for '{GetDisplayName(owner.RootNode)}' returned normally.");
                }
                catch (Exception e)
                {
                    LogFailure($"invoking context-menu action id={actionId} for '{GetDisplayName(owner.RootNode)}'", null, e);
                }
            };
            return item;
        }
    }

    /// <summary>The result pane's context menu of an FX view: the active view's global and View actions, run on the view's worker when clicked.</summary>
    internal static void ShowContextMenu(FxLoadedSnapIn snapIn, System.Drawing.Point screen)
    {
        // All of this runs inside the posted callback, so the state is read and the
        // ContextMenuStrip is created and shown on the worker's thread. WinForms then raises the
        // strip's Click and Closed events through that thread's message loop.
        snapIn.WorkerThread.Post(() =>
        {
            var state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            // With no active view there is nothing to list, so no menu appears.
            if (state.ActiveView == null) return;
            var closure = new ContextMenuClosure { menu = new ContextMenuStrip(), state = state, menuView = state.ActiveView, menuViewInstanceId = state.ActiveViewInstanceId, onResultItem = false, owner = snapIn };
            // Keys 1 and 2 select the Global and View action lists, which are the names the trace
            // text of the two readers below uses. Top-level entries come first, followed by the
            // "Group: Action" blocks.
            var (top, grouped) = GroupMenuActions(ExtractMenuActions(state.ActiveViewActions, new[] { 1, 2 }));
            foreach (var (id, name) in top.Concat(grouped))
                closure.menu.Items.Add(name == null ? new ToolStripSeparator() : closure.CreateMenuItem(id, name));
            closure.menu.Closed += closure.OnMenuClosed;
            closure.menu.Show(screen);
        });
    }

    /// <summary>
    /// Returns only the grouped part of the View list (key 2) and drops its top-level entries.
    /// Item1 is the active view instance id; it is -1, paired with an empty list, when there is no
    /// view or reading failed.
    /// </summary>
    private static (int, IReadOnlyList<(int, string)>) ReadScopeMenuActions(FxLoadedSnapIn snapIn)
    {
        try
        {
            var state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            if (state.ActiveView == null)
            {
                return (-1, Array.Empty<(int, string)>());
            }
            var actions = GroupMenuActions(ExtractMenuActions(state.ActiveViewActions, new[] { 2 })).Item2;
            SnapInDiagnostics.Trace($"FxSnapInHost: GetScopeMenuActions for '{GetDisplayName(snapIn.RootNode)}' resolved {actions.Count} View-submenu action(s) for ViewInstanceId={state.ActiveViewInstanceId}: "
                + $"[{string.Join(", ", actions.Select(a => a.Item2 == null ? "---" : $"{a.Item1}:{a.Item2}"))}]");
            return (state.ActiveViewInstanceId, actions);
        }
        catch (Exception e)
        {
            LogFailure("GetScopeMenuActions for '" + GetDisplayName(snapIn.RootNode) + "'", null, e);
            return (-1, Array.Empty<(int, string)>());
        }
    }

    /// <summary>
    /// Returns the Global list (key 1) with the top-level and grouped entries concatenated, and no
    /// separator is added between the two parts. A missing view or a failure yields -1 and an empty
    /// list.
    /// </summary>
    private static (int, IReadOnlyList<(int, string)>) ReadResultViewGlobalActions(FxLoadedSnapIn snapIn)
    {
        try
        {
            var state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            if (state.ActiveView == null)
            {
                return (-1, Array.Empty<(int, string)>());
            }
            var grouped = GroupMenuActions(ExtractMenuActions(state.ActiveViewActions, new[] { 1 }));
            var actions = grouped.Item1.Concat(grouped.Item2).ToList();
            SnapInDiagnostics.Trace($"FxSnapInHost: GetResultViewGlobalActions for '{GetDisplayName(snapIn.RootNode)}' resolved {actions.Count} Global action(s) for ViewInstanceId={state.ActiveViewInstanceId}: "
                + $"[{string.Join(", ", actions.Select(a => a.Item2 == null ? "---" : $"{a.Item1}:{a.Item2}"))}]");
            return (state.ActiveViewInstanceId, actions);
        }
        catch (Exception e)
        {
            LogFailure("GetResultViewGlobalActions for '" + GetDisplayName(snapIn.RootNode) + "'", null, e);
            return (-1, Array.Empty<(int, string)>());
        }
    }

    /// <summary>
    /// Builds a scope node's menu as (item, display name, enabled, checked) tuples, where a null
    /// item marks a separator. The item is either the node's own action object or a
    /// StandardVerbMenuItem for Refresh.
    /// </summary>
    private static IReadOnlyList<(object?, string?, bool, bool)> ReadScopeNodeActions(FxLoadedSnapIn snapIn, object scopeNode)
    {
        try
        {
            var result = new List<(object?, string?, bool, bool)>();
            void AddActionItems(string propertyName)
            {
                var items = scopeNode.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(scopeNode);
                // A missing property, a null collection, or a ToArray result that is not an Array
                // adds nothing.
                if (items?.GetType().GetMethod("ToArray")!.Invoke(items, null) is not Array array)
                {
                    return;
                }
                foreach (object item in array)
                {
                    if (item.GetType().Name == "ActionSeparator")
                    {
                        result.Add((null, null, false, false));
                    }
                    else
                    {
                        var displayName = item.GetType().GetProperty("DisplayName")?.GetValue(item) as string;
                        // Items other than separators that have no display name are skipped.
                        if (!string.IsNullOrEmpty(displayName))
                        {
                            // Enabled defaults to true and Checked to false when the property is
                            // absent or does not hold a bool.
                            var enabled = (item.GetType().GetProperty("Enabled")?.GetValue(item) as bool?) ?? true;
                            var isChecked = (item.GetType().GetProperty("Checked")?.GetValue(item) as bool?) ?? false;
                            result.Add((item, displayName, enabled, isChecked));
                        }
                    }
                }
            }
            AddActionItems("ActionsPaneItems");
            var verbs = scopeNode.GetType().GetProperty("EnabledStandardVerbs", BindingFlags.Instance | BindingFlags.Public)?.GetValue(scopeNode);
            // Bit 64 of EnabledStandardVerbs adds a Refresh entry. A separator is added before it
            // only when the list is non-empty and does not already end with one.
            if (verbs != null && (Convert.ToInt32(verbs) & 64) != 0)
            {
                if (result.Count > 0 && result[^1].Item1 != null)
                {
                    result.Add((null, null, false, false));
                }
                result.Add((new StandardVerbMenuItem(scopeNode, "Refresh"), "&Aktualisieren", true, false));
            }
            var helpStart = result.Count;
            AddActionItems("ActionsPaneHelpItems");
            // A separator goes between the regular and help entries only when both parts are
            // non-empty and the regular part does not already end with a separator.
            if (helpStart > 0 && result.Count > helpStart && result[helpStart - 1].Item1 != null)
            {
                result.Insert(helpStart, (null, null, false, false));
            }
            // The node's own ActionSeparator items can still lead, trail or repeat, so separators
            // are normalised here.
            while (result.Count > 0 && result[0].Item1 == null)
            {
                result.RemoveAt(0);
            }
            while (result.Count > 0 && result[^1].Item1 == null)
            {
                result.RemoveAt(result.Count - 1);
            }
            // Walking backwards keeps RemoveAt from shifting indices that are still to be visited.
            // For [A, ---, ---, B], i=2 sees two separators and removes index 2, giving [A, ---,
            // B].
            for (var i = result.Count - 1; i > 0; i--)
            {
                if (result[i].Item1 == null && result[i - 1].Item1 == null)
                {
                    result.RemoveAt(i);
                }
            }
            SnapInDiagnostics.Trace($"FxSnapInHost: GetScopeNodeActions for '{GetDisplayName(snapIn.RootNode)}' resolved {result.Count} node menu entrie(s): "
                + $"[{string.Join(", ", result.Select(a => a.Item1 == null ? "---" : $"{a.Item2}(Enabled={a.Item3},Checked={a.Item4})"))}]");
            return result;
        }
        catch (Exception e)
        {
            LogFailure("GetScopeNodeActions for '" + GetDisplayName(snapIn.RootNode) + "'", null, e);
            return Array.Empty<(object?, string?, bool, bool)>();
        }
    }

    /// <summary>
    /// Selects the given result nodes on the active view, then builds their menu from the view's
    /// SelectionData. InvokeResultNodeActionOnWorker later compares the returned instance id with
    /// the live one; -1 means there was no usable view or the read failed.
    /// </summary>
    private static (int, IReadOnlyList<ResultMenuEntry>) ReadResultNodeActions(FxLoadedSnapIn snapIn, IReadOnlyList<int> nodeIds)
    {
        IReadOnlyList<ResultMenuEntry> empty = Array.Empty<ResultMenuEntry>();
        try
        {
            var state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            var view = state.ActiveView;
            if (view == null)
            {
                return (-1, empty);
            }
            // Only views that have a HandleSelectionChange instance method can build this menu;
            // any other view yields an empty result.
            var handleSelectionChange = FindInstanceMethod(view.GetType(), "HandleSelectionChange");
            if (handleSelectionChange is null)
            {
                SnapInDiagnostics.Trace("FxSnapInHost: GetResultNodeActions - " + view.GetType().Name + " has no HandleSelectionChange (not an MmcListView?).");
                return (-1, empty);
            }
            var requestStatus = DynamicInterfaceStub.Create(GetFxCommon().GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true)!);
            // Passes an empty first array and the node ids as the second array. This changes the
            // view's selection, so the SelectionData read next describes these nodes.
            handleSelectionChange.Invoke(view, new object?[] { Array.Empty<int>(), nodeIds.ToArray(), requestStatus });
            var selectionData = view.GetType().GetProperty("SelectionData", BindingFlags.Instance | BindingFlags.Public)!.GetValue(view)!;
            var entries = new List<ResultMenuEntry>();
            AppendLiveItemsFromProperty("ActionsPaneItems", selectionData, entries);
            var verbs = Convert.ToInt32(selectionData.GetType().GetProperty("EnabledStandardVerbs", BindingFlags.Instance | BindingFlags.Public)!.GetValue(selectionData));
            // Bits 1, 2, 4 and 8 (mask 15) are Cut, Copy, Paste and Delete, and one separator
            // precedes that block only when custom items already exist. Bit 16 is Properties,
            // which gets its own separator. Example: verbs 0x18 after two custom items gives A, B,
            // ---, Delete, ---, Properties.
            if ((verbs & 15) != 0 && entries.Count > 0)
            {
                entries.Add(ResultMenuSeparator);
            }
            if ((verbs & 1) != 0)
            {
                entries.Add(new ResultMenuEntry(-1, "&Ausschneiden", true, false, "Cut"));
            }
            if ((verbs & 2) != 0)
            {
                entries.Add(new ResultMenuEntry(-1, "&Kopieren", true, false, "Copy"));
            }
            if ((verbs & 4) != 0)
            {
                // Paste takes its enabled flag from CanPaste on the shared state, whereas the
                // other verbs are always enabled.
                entries.Add(new ResultMenuEntry(-1, Strings.FxSnapInHost_Paste, CanPaste(state), false, "Paste"));
            }
            if ((verbs & 8) != 0)
            {
                entries.Add(new ResultMenuEntry(-1, Strings.FxSnapInHost_Delete, true, false, "Delete"));
            }
            if ((verbs & 16) != 0)
            {
                if (entries.Count > 0)
                {
                    entries.Add(ResultMenuSeparator);
                }
                entries.Add(new ResultMenuEntry(-1, "&Eigenschaften", true, false, "Properties"));
            }
            var helpStart = entries.Count;
            AppendLiveItemsFromProperty("ActionsPaneHelpItems", selectionData, entries);
            // The help items are set apart with a separator only when entries precede them and at
            // least one help item was added.
            if (helpStart > 0 && entries.Count > helpStart)
            {
                entries.Insert(helpStart, ResultMenuSeparator);
            }
            TrimSeparators(entries);
            SnapInDiagnostics.Trace($"FxSnapInHost: GetResultNodeActions for '{GetDisplayName(snapIn.RootNode)}' nodeIds=[{string.Join(",", nodeIds)}] verbs=0x{verbs:X} resolved {entries.Count} entrie(s): "
                + $"[{string.Join(", ", entries.Select(a => a.DisplayName != null ? $"{a.Verb ?? a.Id.ToString()}:{a.DisplayName}(Enabled={a.Enabled})" : "---"))}]");
            return (state.ActiveViewInstanceId, entries);
        }
        catch (Exception e)
        {
            LogFailure($"GetResultNodeActions for '{GetDisplayName(snapIn.RootNode)}', nodeIds=[{string.Join(",", nodeIds)}]", null, e);
            return (-1, empty);
        }
    }

    /// <summary>
    /// Runs one entry produced by ReadResultNodeActions, on the worker. It acts on the view's
    /// current SelectionData, so it depends on the selection set when that menu was read. A changed
    /// view instance id makes it a no-op.
    /// </summary>
    private static void InvokeResultNodeActionOnWorker(FxLoadedSnapIn snapIn, ResultMenuEntry entry, int viewInstanceId, string selectionTitle, string name)
    {
        try
        {
            var state = ActionMenuStates.GetOrCreateValue(snapIn.Instance);
            var view = state.ActiveView;
            if (view == null || viewInstanceId != state.ActiveViewInstanceId)
            {
                SnapInDiagnostics.Trace($"FxSnapInHost: InvokeResultNodeAction '{entry.DisplayName}' for '{name}' - view no longer active, ignoring.");
                return;
            }
            var fxCommon = GetFxCommon();
            var requestStatus = DynamicInterfaceStub.Create(fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true)!);
            var selectionData = view.GetType().GetProperty("SelectionData", BindingFlags.Instance | BindingFlags.Public)!.GetValue(view)!;
            // The Id is found through FindInstanceProperty and unboxed directly to int; every
            // branch below receives this selection id.
            var selectionId = (int)FindInstanceProperty(selectionData.GetType(), "Id")!.GetValue(selectionData)!;
            // Verb is null for the snap-in's own actions. Properties, Cut, Copy and Paste go to
            // dedicated helpers, while Delete and custom actions become ProcessRequest calls.
            if (entry.Verb == "Properties")
            {
                // The dialog title is the selection title with " Eigenschaften" appended.
                ShowViewSelectionProperties(snapIn, view, selectionId, selectionTitle + " Eigenschaften");
                return;
            }
            if (entry.Verb is "Cut" or "Copy")
            {
                // The last argument is true only for Cut, so one helper serves both verbs.
                CopyOrCutSelection(snapIn, view, state.ActiveViewInstanceId, selectionData, selectionId, selectionTitle, entry.Verb == "Cut");
                return;
            }
            if (entry.Verb == "Paste")
            {
                PasteIntoSelection(snapIn, view, state, selectionId, selectionTitle);
                return;
            }
            object requestInfo;
            if (entry.Verb == "Delete")
            {
                requestInfo = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.DeleteViewSelectionRequestInfo", true)!)!;
            }
            else
            {
                var requestInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ActionViewRequestInfo", true)!;
                requestInfo = Activator.CreateInstance(requestInfoType)!;
                requestInfoType.GetProperty("ActionId")!.SetValue(requestInfo, entry.Id);
                // Custom result-node actions are always sent as selection-dependent, unlike those
                // from the view context menu.
                requestInfoType.GetProperty("SelectionDependent")!.SetValue(requestInfo, true);
            }
            // SelectionId is set through the runtime type of whichever request-info object was
            // built above.
            requestInfo.GetType().GetProperty("SelectionId")!.SetValue(requestInfo, selectionId);
            var request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true)!, new object?[] { requestInfo, requestStatus });
            SnapInDiagnostics.Trace($"FxSnapInHost: invoking result-node '{entry.Verb ?? entry.Id.ToString()}' ({entry.DisplayName}) via View.ProcessRequest for '{name}' (SelectionId={selectionId})...");
            FindInstanceMethod(view.GetType(), "ProcessRequest")!.Invoke(view, new object?[] { request });
            SnapInDiagnostics.Trace($"FxSnapInHost: result-node '{entry.Verb ?? entry.Id.ToString()}' invocation for '{name}' returned normally.");
        }
        catch (Exception e)
        {
            LogFailure($"invoking result-node '{entry.DisplayName}' for '{name}'", null, e);
        }
    }

    private struct RequestStatusCapture
    {
        public object requestStatus;
    }

    /// <summary>
    /// The live action items of the given action lists, flattened: a separator has no display name and an
    /// <c>ActionGroup</c>'s items carry the group's name.
    /// </summary>
    internal static List<(int Id, string? DisplayName, string? Group)> ExtractMenuActions(Dictionary<int, object[]> actions, int[] keys)
    {
        // An ActionGroup with a non-null Items collection is expanded in place, and its children
        // are tagged with the group's display name. A nested group tags its children with its own
        // name rather than the outer one. Separators become (-1, null, group), and other items
        // without a display name are dropped.
        var result = new List<(int, string?, string?)>();
        void Add(Array items, string? group)
        {
            foreach (object item in items)
            {
                var type = item.GetType();
                var displayName = type.GetProperty("DisplayName")?.GetValue(item) as string;
                if (type.Name == "ActionSeparator")
                    result.Add((-1, null, group));
                else if (string.IsNullOrEmpty(displayName))
                    continue;
                else if (type.Name == "ActionGroup" && type.GetProperty("Items")!.GetValue(item) is { } groupItems)
                    Add((Array)groupItems.GetType().GetMethod("ToArray")!.Invoke(groupItems, null)!, displayName);
                else
                    result.Add(((int)FindInstanceProperty(type, "Id").GetValue(item)!, displayName, group));
            }
        }
        // Keys are visited in the order given, and a key absent from the dictionary is skipped, so
        // the output follows the keys array.
        foreach (var key in keys)
            if (actions.TryGetValue(key, out var items))
                Add(items, null);
        return result;
    }

    /// <summary>
    /// Splits flattened actions into the top-level entries and the grouped ones (<c>"Group: Action"</c>, one block a
    /// group), each without leading, trailing or doubled separators.
    /// </summary>
    internal static (IReadOnlyList<(int, string?)>, IReadOnlyList<(int, string?)>) GroupMenuActions(List<(int Id, string? DisplayName, string? Group)> actions)
    {
        static List<(int, string?)> Trim(List<(int, string?)> list)
        {
            // Keeps every action, and any separator whose predecessor in the input is an action.
            // This drops leading separators and collapses runs of them. The lambda reads the
            // original list because ToList runs before the reassignment. Example: [---, A, ---,
            // ---, B, ---] becomes [A, ---, B, ---], and the loop below then drops the trailing
            // separator.
            list = list.Where((a, i) => a.Item2 != null || (i > 0 && list[i - 1].Item2 != null)).ToList();
            while (list.Count > 0 && list[list.Count - 1].Item2 == null)
                list.RemoveAt(list.Count - 1);
            return list;
        }
        // The ungrouped entries, kept in input order.
        var top = actions.Where(a => a.Group == null).Select(a => (a.Id, a.DisplayName)).ToList();
        // GroupBy keeps groups in order of first appearance. Each member becomes "Group: Action"
        // (separators stay null), and every group is closed by a separator. For example, a group
        // Sort with X and Y gives Sort: X, Sort: Y, ---.
        var grouped = actions.Where(a => a.Group != null).GroupBy(a => a.Group)
            .SelectMany(g => g.Select(a => (a.Id, a.DisplayName == null ? null : g.Key + ": " + a.DisplayName)).Append((-1, null))).ToList();
        return (Trim(top), Trim(grouped));
    }

    public enum FxLoadStatus
    {
        Loaded,
        Cancelled,
        Failed
    }
}
