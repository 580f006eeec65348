using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using RENDAREN.MMC.Native;

namespace RENDAREN.MMC.Hosting;

internal static partial class FxSnapInHost
{
    private sealed partial class cd
    {
        internal void CompleteBeginInvoke()
        {
            if (!ago.worker.AcceptsCalls)
            {
                return;
            }
            try
            {
                var notificationType = GetFxCommon().GetType("Microsoft.ManagementConsole.Internal.BeginInvokeNotification", true)!;
                var notification = Activator.CreateInstance(notificationType);
                notificationType.GetProperty("Id")!.SetValue(notification, id);
                ago.snapInBaseType.GetMethod("ProcessNotification", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(ago.instance, new object?[] { notification });
            }
            catch (Exception e)
            {
                LogFailure($"completing BeginInvokeCommand (id={id}) for '{ago.info.Name}'", null, e);
            }
        }
    }

    private sealed class ContextMenuClosure
    {
        public ContextMenuStrip menu;
        public ActionMenuState state;
        public object menuView;
        public int menuViewInstanceId;
        public bool onResultItem;
        public cc owner;

        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs args)
        {
            SnapInDiagnostics.Trace($"FxSnapInHost: context menu for '{owner.info.Name}' closed, CloseReason={args.CloseReason}.");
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
                if (!owner.worker.AcceptsCalls || state.ActiveView != menuView || state.ActiveViewInstanceId != menuViewInstanceId)
                {
                    SnapInDiagnostics.Trace($"FxSnapInHost: context-menu action id={actionId} ('{displayName}') for '{owner.info.Name}' clicked, but its view (instance {menuViewInstanceId}) is no longer active - ignoring as stale.");
                    return;
                }
                SnapInDiagnostics.Trace($"FxSnapInHost: context-menu action clicked: id={actionId} ('{displayName}') for '{owner.info.Name}'.");
                try
                {
                    var fxCommon = GetFxCommon();
                    var requestStatus = DynamicInterfaceStub.Create(fxCommon.GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true)!);
                    var requestInfoType = fxCommon.GetType("Microsoft.ManagementConsole.Internal.ActionViewRequestInfo", true)!;
                    var requestInfo = Activator.CreateInstance(requestInfoType);
                    requestInfoType.GetProperty("ActionId")!.SetValue(requestInfo, actionId);
                    requestInfoType.GetProperty("SelectionDependent")!.SetValue(requestInfo, onResultItem);
                    requestInfoType.GetProperty("SelectionId")!.SetValue(requestInfo, state.ActiveSelectionId);
                    var request = Activator.CreateInstance(fxCommon.GetType("Microsoft.ManagementConsole.Internal.Request", true)!, new object?[] { requestInfo, requestStatus });
                    SnapInDiagnostics.Trace($"FxSnapInHost: invoking action id={actionId} via View.ProcessRequest for '{owner.info.Name}'...");
                    menuView.GetType().GetMethod("ProcessRequest", BindingFlags.Instance | BindingFlags.NonPublic)!
                        .Invoke(menuView, new object?[] { request });
                    SnapInDiagnostics.Trace($"FxSnapInHost: action id={actionId} invocation for '{owner.info.Name}' returned normally.");
                }
                catch (Exception e)
                {
                    LogFailure($"invoking context-menu action id={actionId} for '{owner.info.Name}'", null, e);
                }
            };
            return item;
        }
    }

    private sealed class ScopeMenuActionsClosure
    {
        public FxLoadedSnapIn snapIn;

        internal (int, IReadOnlyList<(int, string)>) GetScopeMenuActions()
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
    }

    private sealed class ResultViewGlobalActionsClosure
    {
        public FxLoadedSnapIn snapIn;

        internal (int, IReadOnlyList<(int, string)>) GetResultViewGlobalActions()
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
    }

    private sealed class ScopeNodeActionsClosure
    {
        public object scopeNode;
        public FxLoadedSnapIn snapIn;

        internal IReadOnlyList<(object?, string?, bool, bool)> GetScopeNodeActions()
        {
            try
            {
                ScopeNodeActionList collected;
                collected.result = new List<(object?, string?, bool, bool)>();
                AddActionItems("ActionsPaneItems", ref collected);
                var verbs = scopeNode.GetType().GetProperty("EnabledStandardVerbs", BindingFlags.Instance | BindingFlags.Public)?.GetValue(scopeNode);
                if (verbs != null && (Convert.ToInt32(verbs) & 64) != 0)
                {
                    if (collected.result.Count > 0 && collected.result[^1].Item1 != null)
                    {
                        collected.result.Add((null, null, false, false));
                    }
                    collected.result.Add((new StandardVerbMenuItem(scopeNode, "Refresh"), "&Aktualisieren", true, false));
                }
                var helpStart = collected.result.Count;
                AddActionItems("ActionsPaneHelpItems", ref collected);
                if (helpStart > 0 && collected.result.Count > helpStart && collected.result[helpStart - 1].Item1 != null)
                {
                    collected.result.Insert(helpStart, (null, null, false, false));
                }
                while (collected.result.Count > 0 && collected.result[0].Item1 == null)
                {
                    collected.result.RemoveAt(0);
                }
                while (collected.result.Count > 0 && collected.result[^1].Item1 == null)
                {
                    collected.result.RemoveAt(collected.result.Count - 1);
                }
                for (var i = collected.result.Count - 1; i > 0; i--)
                {
                    if (collected.result[i].Item1 == null && collected.result[i - 1].Item1 == null)
                    {
                        collected.result.RemoveAt(i);
                    }
                }
                SnapInDiagnostics.Trace($"FxSnapInHost: GetScopeNodeActions for '{GetDisplayName(snapIn.RootNode)}' resolved {collected.result.Count} node menu entrie(s): "
                    + $"[{string.Join(", ", collected.result.Select(a => a.Item1 == null ? "---" : $"{a.Item2}(Enabled={a.Item3},Checked={a.Item4})"))}]");
                return collected.result;
            }
            catch (Exception e)
            {
                LogFailure("GetScopeNodeActions for '" + GetDisplayName(snapIn.RootNode) + "'", null, e);
                return Array.Empty<(object?, string?, bool, bool)>();
            }
        }

        internal void AddActionItems(string propertyName, ref ScopeNodeActionList collected)
        {
            var items = scopeNode.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)?.GetValue(scopeNode);
            if (items?.GetType().GetMethod("ToArray")!.Invoke(items, null) is not Array array)
            {
                return;
            }
            foreach (object item in array)
            {
                if (item.GetType().Name == "ActionSeparator")
                {
                    collected.result.Add((null, null, false, false));
                }
                else
                {
                    var displayName = item.GetType().GetProperty("DisplayName")?.GetValue(item) as string;
                    if (!string.IsNullOrEmpty(displayName))
                    {
                        var enabled = (item.GetType().GetProperty("Enabled")?.GetValue(item) as bool?) ?? true;
                        var isChecked = (item.GetType().GetProperty("Checked")?.GetValue(item) as bool?) ?? false;
                        collected.result.Add((item, displayName, enabled, isChecked));
                    }
                }
            }
        }
    }

    private sealed class ResultNodeActionsClosure
    {
        public FxLoadedSnapIn snapIn;
        public IReadOnlyList<int> nodeIds;

        internal (int, IReadOnlyList<ResultMenuEntry>) GetResultNodeActions()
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
                var handleSelectionChange = FindInstanceMethod(view.GetType(), "HandleSelectionChange");
                if (handleSelectionChange is null)
                {
                    SnapInDiagnostics.Trace("FxSnapInHost: GetResultNodeActions - " + view.GetType().Name + " has no HandleSelectionChange (not an MmcListView?).");
                    return (-1, empty);
                }
                var requestStatus = DynamicInterfaceStub.Create(GetFxCommon().GetType("Microsoft.ManagementConsole.Internal.IRequestStatus", true)!);
                handleSelectionChange.Invoke(view, new object?[] { Array.Empty<int>(), nodeIds.ToArray(), requestStatus });
                ResultMenuCollector collected;
                collected.selectionData = view.GetType().GetProperty("SelectionData", BindingFlags.Instance | BindingFlags.Public)!.GetValue(view)!;
                collected.entries = new List<ResultMenuEntry>();
                nt("ActionsPaneItems", ref collected);
                var verbs = Convert.ToInt32(collected.selectionData.GetType().GetProperty("EnabledStandardVerbs", BindingFlags.Instance | BindingFlags.Public)!.GetValue(collected.selectionData));
                if ((verbs & 15) != 0 && collected.entries.Count > 0)
                {
                    collected.entries.Add(ResultMenuSeparator);
                }
                if ((verbs & 1) != 0)
                {
                    collected.entries.Add(new ResultMenuEntry(-1, "&Ausschneiden", true, false, "Cut"));
                }
                if ((verbs & 2) != 0)
                {
                    collected.entries.Add(new ResultMenuEntry(-1, "&Kopieren", true, false, "Copy"));
                }
                if ((verbs & 4) != 0)
                {
                    collected.entries.Add(new ResultMenuEntry(-1, Strings.FxSnapInHost_Paste, CanPaste(state), false, "Paste"));
                }
                if ((verbs & 8) != 0)
                {
                    collected.entries.Add(new ResultMenuEntry(-1, Strings.FxSnapInHost_Delete, true, false, "Delete"));
                }
                if ((verbs & 16) != 0)
                {
                    if (collected.entries.Count > 0)
                    {
                        collected.entries.Add(ResultMenuSeparator);
                    }
                    collected.entries.Add(new ResultMenuEntry(-1, "&Eigenschaften", true, false, "Properties"));
                }
                var helpStart = collected.entries.Count;
                nt("ActionsPaneHelpItems", ref collected);
                if (helpStart > 0 && collected.entries.Count > helpStart)
                {
                    collected.entries.Insert(helpStart, ResultMenuSeparator);
                }
                TrimSeparators(collected.entries);
                SnapInDiagnostics.Trace($"FxSnapInHost: GetResultNodeActions for '{GetDisplayName(snapIn.RootNode)}' nodeIds=[{string.Join(",", nodeIds)}] verbs=0x{verbs:X} resolved {collected.entries.Count} entrie(s): "
                    + $"[{string.Join(", ", collected.entries.Select(a => a.DisplayName != null ? $"{a.Verb ?? a.Id.ToString()}:{a.DisplayName}(Enabled={a.Enabled})" : "---"))}]");
                return (state.ActiveViewInstanceId, collected.entries);
            }
            catch (Exception e)
            {
                LogFailure($"GetResultNodeActions for '{GetDisplayName(snapIn.RootNode)}', nodeIds=[{string.Join(",", nodeIds)}]", null, e);
                return (-1, empty);
            }
        }
    }

    private sealed class InvokeResultNodeActionClosure
    {
        public FxLoadedSnapIn snapIn;
        public int viewInstanceId;
        public ResultMenuEntry entry;
        public string name;
        public string selectionTitle;

        internal void InvokeAction()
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
                var selectionId = (int)FindInstanceProperty(selectionData.GetType(), "Id")!.GetValue(selectionData)!;
                if (entry.Verb == "Properties")
                {
                    ShowViewSelectionProperties(snapIn, view, selectionId, selectionTitle + " Eigenschaften");
                    return;
                }
                if (entry.Verb is "Cut" or "Copy")
                {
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
                    requestInfoType.GetProperty("SelectionDependent")!.SetValue(requestInfo, true);
                }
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
    }

    private struct ViewHostCapture
    {
        public PropertyInfo controlProperty;
        public object view;
        public Panel hostPanel;
        public Control lastChild;
    }

    private struct ScopeNodeActionList
    {
        public List<(object?, string?, bool, bool)> result;
    }

    private struct RequestStatusCapture
    {
        public object requestStatus;
    }

    private struct ResultMenuCollector
    {
        public object selectionData;
        public List<ResultMenuEntry> entries;
    }

    public enum FxLoadStatus
    {
        Loaded,
        Cancelled,
        Failed
    }
}
