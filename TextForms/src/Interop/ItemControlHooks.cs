/*
 * Keeps list and tree view state for controls shown in a terminal session, where Mono's controls
 * have no native window. Install puts Harmony prefixes on ListView.EnsureVisible and the
 * TreeView.SelectedNode setter. Each prefix returns true to let the original run and false to skip
 * it, and it skips the original only for controls that TerminalSession.FindFor finds. Per-list
 * scroll state lives in a weak table. Private TreeView fields are reached by reflection and are
 * null when absent.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace TextForms.Interop;

/// <summary>List and tree view state that a terminal keeps instead of a native window.</summary>
internal static class ItemControlHooks
{
    /// <summary>
    /// Top is the index of the first item row the terminal shows; EnsureVisible below only ever
    /// lowers it.
    /// </summary>
    internal sealed class ViewState { public int Top; }

    /// <summary>
    /// The table does not keep a ListView alive, so a list's state goes away when the list is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ListView, ViewState> s_states = new();
    private static readonly FieldInfo? s_selectionAction =
        typeof(TreeView).GetField("selection_action", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly FieldInfo? s_preSelected =
        typeof(TreeView).GetField("pre_selected_node", BindingFlags.Instance | BindingFlags.NonPublic);

    public static void Install(Harmony harmony)
    {
        harmony.Patch(typeof(ListView).GetMethod(nameof(ListView.EnsureVisible), [typeof(int)]),
            prefix: new HarmonyMethod(typeof(ItemControlHooks).GetMethod(nameof(EnsureVisible), BindingFlags.Static | BindingFlags.NonPublic)));
        harmony.Patch(typeof(TreeView).GetProperty(nameof(TreeView.SelectedNode))!.SetMethod,
            prefix: new HarmonyMethod(typeof(ItemControlHooks).GetMethod(nameof(SelectedNode), BindingFlags.Static | BindingFlags.NonPublic)));
    }

    /// <summary>
    /// The first call for a list creates its state with Top 0.
    /// </summary>
    public static ViewState State(ListView list) => s_states.GetOrCreateValue(list);

    /// <summary>Calls a protected On* raiser of <paramref name="control"/>.</summary>
    public static void Raise(Control control, string method, EventArgs e)
    {
        // Public and non-public instance methods are searched for one that takes exactly the
        // runtime type of the event args; if none is found, MissingMethodException is thrown.
        var raiser = control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, [e.GetType()], null) ?? throw new MissingMethodException(control.GetType().Name, method);
        try { raiser.Invoke(control, [e]); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the handler's own exception with its original stack trace instead of the
            // reflection wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }

    /// <summary>Selects <paramref name="node"/> so that BeforeSelect and AfterSelect report <paramref name="action"/>.</summary>
    public static void Select(TreeView tree, TreeNode node, TreeViewAction action)
    {
        // The selection events read their action from this private field; it is reset to Unknown
        // afterwards so later selections are not reported with this action.
        s_selectionAction?.SetValue(tree, action);
        tree.SelectedNode = node;
        s_selectionAction?.SetValue(tree, TreeViewAction.Unknown);
    }

    // Mono's TreeView without a handle keeps the selection in pre_selected_node and raises no BeforeSelect/AfterSelect.
    private static bool SelectedNode(TreeView __instance, TreeNode? value)
    {
        // The original setter runs when the tree has a handle, when the field is missing, outside
        // a terminal session, or when the node is already selected, so selecting the same node
        // again raises no events.
        if (__instance.IsHandleCreated || s_preSelected is null || TerminalSession.FindFor(__instance) is null || ReferenceEquals(__instance.SelectedNode, value)) return true;
        var action = (TreeViewAction)(s_selectionAction?.GetValue(__instance) ?? TreeViewAction.Unknown);
        if (value is not null)
        {
            var before = new TreeViewCancelEventArgs(value, false, action);
            Raise(__instance, "OnBeforeSelect", before);
            // A cancelled BeforeSelect leaves the selection as it was and still skips the original
            // setter.
            if (before.Cancel) return false;
        }
        // Setting null clears the selection without raising either event.
        s_preSelected.SetValue(__instance, value);
        if (value is not null) Raise(__instance, "OnAfterSelect", new TreeViewEventArgs(value, action));
        return false;
    }

    private static bool EnsureVisible(ListView __instance, int index)
    {
        if (TerminalSession.FindFor(__instance) is null) return true;
        var state = State(__instance);
        // Only scrolls up: with Top 10, index 4 sets Top to 4, while index 15 or a negative index
        // leaves Top at 10.
        if (index >= 0 && index < state.Top) state.Top = index;
        return false;
    }
}
