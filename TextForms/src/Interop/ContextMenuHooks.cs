/*
 * Routes WinForms context menu strips to terminal cards while a terminal session is active, using
 * Harmony prefixes on ToolStripDropDown's Show and Close overloads, the SourceControl getter and
 * SetVisibleCore. Each prefix returns true to let the native method run when the drop-down is not
 * a ContextMenuStrip or no session exists. Otherwise it hands the strip to ContextMenuPresenter
 * and returns false so the native method is skipped. Show and a visible change open the card,
 * Close and a hide close it, and the source getter reports what ContextMenuPresenter holds for the
 * strip.
 */
namespace TextForms.Interop;

using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using HarmonyLib;

using TextForms.Presenters;

/// <summary>
/// Patches <see cref="ToolStripDropDown"/>'s show, close and visibility paths: a context menu
/// strip's source control and position are taken from the native args, and opening shows its
/// terminal card (<see cref="ContextMenuPresenter.Show"/>) instead of a window.
/// </summary>
internal static class ContextMenuHooks
{
    /// <summary>Installs the prefixes.</summary>
    internal static void Install(Harmony harmony)
    {
        // The DeclaringType filter keeps only overloads declared on ToolStripDropDown itself, so
        // the inherited Control.Show is left unpatched.
        foreach (MethodInfo method in typeof(ToolStripDropDown).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                                               .Where(m => m.Name == "Show" && m.DeclaringType == typeof(ToolStripDropDown)))
        {
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ContextMenuHooks), nameof(Show)));
        }

        foreach (MethodInfo method in typeof(ToolStripDropDown).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                                               .Where(m => m.Name == "Close" && m.DeclaringType == typeof(ToolStripDropDown)))
        {
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(ContextMenuHooks), nameof(Close)));
        }

        harmony.Patch(typeof(ContextMenuStrip).GetProperty(nameof(ContextMenuStrip.SourceControl))!.GetMethod!,
                      prefix: new HarmonyMethod(typeof(ContextMenuHooks), nameof(GetSource)));

        // Visibility changes that bypass Show, such as setting Visible, reach SetVisibleCore.
        harmony.Patch(typeof(ToolStripDropDown).GetMethod("SetVisibleCore", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)!,
                      prefix: new HarmonyMethod(typeof(ContextMenuHooks), nameof(SetVisible)));
    }

    /// <summary>Opens opened strips as terminal cards at the reported cell.</summary>
    private static bool Show(ToolStripDropDown __instance, object[] __args)
    {
        if (__instance is not ContextMenuStrip strip || TerminalSession.Current is not { } session)
        {
            return true;
        }

        // Arguments are matched by type rather than position, so one prefix serves every Show
        // overload.
        Control? source = __args.OfType<Control>().FirstOrDefault();
        Point point = __args.OfType<Point>().FirstOrDefault();
        var parts = __args.OfType<int>().ToArray();

        // Two ints give the coordinates; for example Show(control, 5, 3) yields point (5, 3).
        if (parts.Length >= 2)
        {
            point = new(parts[0], parts[1]);
        }

        // With a source control the point is relative to it. Without one, a parameterless call
        // anchors at the focused control's origin, and any other call treats the point as screen
        // coordinates.
        Point screen = source is null
                           ? __args.Length is 0 && session.FocusedControl is { } focused
                                 ? session.ToScreenCells(focused, Point.Empty)
                                 : session.ToScreenCells(point)
                           : session.ToScreenCells(source, point);

        // A zero-size rectangle fixes only the card's location.
        ContextMenuPresenter.Show(strip, source, new(screen, Size.Empty));

        return false;
    }

    /// <summary>Closes terminal strips with the given reason, else with <see cref="ToolStripDropDownCloseReason.CloseCalled"/>.</summary>
    private static bool Close(ToolStripDropDown __instance, object[] __args)
    {
        if (__instance is not ContextMenuStrip strip || TerminalSession.Current is null)
        {
            return true;
        }

        // A Close call without a reason argument uses CloseCalled.
        ContextMenuPresenter.Close(strip, __args.OfType<ToolStripDropDownCloseReason>().FirstOrDefault(ToolStripDropDownCloseReason.CloseCalled));

        return false;
    }

    /// <summary>
    /// Reports the source control held by ContextMenuPresenter instead of the native value while
    /// the card is in use.
    /// </summary>
    private static bool GetSource(ToolStripDropDown __instance, ref Control? __result)
    {
        if (__instance is not ContextMenuStrip strip || TerminalSession.Current is null)
        {
            return true;
        }

        __result = ContextMenuPresenter.Source(strip);

        return false;
    }

    /// <summary>Hiding closes the terminal card; showing opens it about the last source control or the focused control.</summary>
    private static bool SetVisible(ToolStripDropDown __instance, bool __0)
    {
        if (__instance is not ContextMenuStrip strip || TerminalSession.Current is not { } session)
        {
            return true;
        }

        if (!__0)
        {
            ContextMenuPresenter.Close(strip, ToolStripDropDownCloseReason.CloseCalled);
        }
        else
        {
            // If neither a stored source nor a focused control exists, the card opens at the
            // screen origin.
            Control? source = ContextMenuPresenter.Source(strip) ?? session.FocusedControl;
            Point point = source is null ? Point.Empty : session.ToScreenCells(source, Point.Empty);

            ContextMenuPresenter.Show(strip, source, new(point, Size.Empty));
        }

        return false;
    }
}
