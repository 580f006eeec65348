/*
 * Redirects WinForms through Harmony prefixes so that, while a TerminalSession exists, forms,
 * dialogs, message boxes, focus, input state and cross-thread invocation are served by the session
 * instead of native windows. EnsureInstalled resolves each target by reflection and attaches one
 * prefix from this class. Every prefix returns true to let the original run, or false to skip it
 * after writing the replacement value through a ref __result. Most prefixes check
 * TerminalSession.Current, and the others call TerminalSession.FindFor on the control, so controls
 * that FindFor does not match keep their native behaviour. A member that is missing or cannot be
 * patched ends installation with a PlatformNotSupportedException.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Windows.Forms;
using HarmonyLib;
using TextForms.Presenters;

namespace TextForms.Interop;

internal static class RuntimeHooks
{
    /// <summary>
    /// DeclaredOnly limits each lookup to members written on that exact type, so an override is
    /// found on its own subclass rather than through the base member; static, instance, public and
    /// non-public members are all included because several targets are not public.
    /// </summary>
    private const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Static |
                                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Serializes EnsureInstalled so concurrent callers patch only once; s_installed is written
    /// only after every patch has succeeded.
    /// </summary>
    private static readonly object s_gate = new();
    private static bool s_installed;

    public static void EnsureInstalled()
    {
        lock (s_gate)
        {
            if (s_installed) return;
            var harmony = new Harmony("TextForms.RuntimeHooks");
            // Each CreateHandle override is patched separately, because a prefix on
            // Control.CreateHandle alone would not stop an override's own body from running before
            // it calls base.
            foreach (var method in FindCreateHandleMethods()) Patch(harmony, method, nameof(CreateHandle));
            Patch(harmony, Method(typeof(Form), "SetVisibleCore", typeof(bool)), nameof(FormSetVisibleCore));
            Patch(harmony, Method(typeof(Form), "Show", typeof(IWin32Window)), nameof(FormShow));
            Patch(harmony, Method(typeof(Form), "ShowDialog", typeof(IWin32Window)), nameof(FormShowDialog));
            Patch(harmony, Method(typeof(Form), "Close"), nameof(FormClose));
            Patch(harmony, Method(typeof(Form), "Activate"), nameof(FormActivate));
            Patch(harmony, Method(typeof(Form), "ProcessDialogKey", typeof(Keys)), nameof(FormProcessDialogKey));
            Patch(harmony, Getter(typeof(Form), nameof(Form.ActiveForm)), nameof(FormActiveForm));
            Patch(harmony, Method(typeof(CommonDialog), "ShowDialog", typeof(IWin32Window)), nameof(CommonDialogShowDialog));
            // Mono's MessageBox.Show overloads all run a nested MessageBoxForm.
            Patch(harmony, Method(typeof(MessageBox).GetNestedType("MessageBoxForm", Declared)!, "RunDialog"), nameof(MessageBoxFormRunDialog));
            Patch(harmony, Method(typeof(Control), nameof(Control.Focus)), nameof(ControlFocus));
            Patch(harmony, Getter(typeof(Control), nameof(Control.Focused)), nameof(ControlFocused));
            Patch(harmony, Getter(typeof(Control), nameof(Control.ContainsFocus)), nameof(ControlContainsFocus));
            Patch(harmony, Getter(typeof(Control), nameof(Control.ModifierKeys)), nameof(ControlModifierKeys));
            Patch(harmony, Getter(typeof(Control), nameof(Control.MouseButtons)), nameof(ControlMouseButtons));
            Patch(harmony, Getter(typeof(Control), nameof(Control.InvokeRequired)), nameof(ControlInvokeRequired));
            // Mono's Invoke and BeginInvoke marshal through BeginInvokeInternal and EndInvoke.
            Patch(harmony, Method(typeof(Control), "BeginInvokeInternal", typeof(Delegate), typeof(object[]), typeof(Control)),
                nameof(ControlBeginInvokeInternal));
            Patch(harmony, Method(typeof(Control), nameof(Control.EndInvoke), typeof(IAsyncResult)), nameof(ControlEndInvoke));
            Patch(harmony, Method(typeof(Application), nameof(Application.Exit),
                typeof(System.ComponentModel.CancelEventArgs)), nameof(ApplicationExit));
            Patch(harmony, Getter(typeof(TextBox), nameof(TextBox.PasswordChar)), nameof(TextBoxPasswordChar));
            Patch(harmony, Setter(typeof(TabControl), nameof(TabControl.SelectedIndex)), nameof(TabControlSetSelectedIndex));
            ItemControlHooks.Install(harmony);
            // Every Invalidate overload declared on Control gets the same prefix; one prefix fits
            // all of them because ControlInvalidate asks Harmony only for __instance and not for
            // the overload's parameters.
            foreach (var method in typeof(Control).GetMethods(Declared)
                .Where(m => m.Name == nameof(Control.Invalidate)))
                Patch(harmony, method, nameof(ControlInvalidate));
            ContextMenuHooks.Install(harmony);
            // Set last, so an exception from any Patch call above leaves it false and the next
            // EnsureInstalled call runs the whole sequence again.
            s_installed = true;
        }
    }

    /// <summary>
    /// Returning false skips native handle creation for any control a session claims; controls
    /// FindFor does not match create their handles normally.
    /// </summary>
    private static bool CreateHandle(Control __instance) => TerminalSession.FindFor(__instance) is null;

    /// <summary>
    /// A void prefix never skips the original, so native invalidation still runs. The session is
    /// only notified, and a PictureBox or DataGridView additionally has its presenter refreshed.
    /// </summary>
    private static void ControlInvalidate(Control __instance)
    {
        if (TerminalSession.FindFor(__instance) is not null) ControlInvalidation.Touch(__instance);
        if (__instance is PictureBox picture && TerminalSession.FindFor(picture) is not null)
            PictureBoxPresenter.Invalidate(picture);
        else if (__instance is DataGridView grid && TerminalSession.FindFor(grid) is not null)
            PictureBoxPresenter.InvalidateGrid(grid);
    }

    /// <summary>
    /// The owner argument is an IWin32Window. Only when it is a Control inside a form does that
    /// form become Owner; otherwise Owner is left unchanged. The native Show is then skipped.
    /// </summary>
    private static bool FormShow(Form __instance, IWin32Window owner)
    {
        var session = TerminalSession.Current;
        if (session is null) return true;
        if (owner is Control { } ownerControl && ownerControl.FindForm() is { } ownerForm) __instance.Owner = ownerForm;
        session.Show(__instance);
        return false;
    }

    /// <summary>
    /// Only top-level forms are routed to the session; a form hosted as a child control (TopLevel
    /// false) keeps the native visibility path.
    /// </summary>
    private static bool FormSetVisibleCore(Form __instance, bool value)
    {
        var session = TerminalSession.Current;
        if (session is null || !__instance.TopLevel) return true;
        session.SetFormVisible(__instance, value);
        return false;
    }

    /// <summary>
    /// The session runs the modal display, and its DialogResult replaces the native one.
    /// </summary>
    private static bool FormShowDialog(Form __instance, ref DialogResult __result)
    {
        var session = TerminalSession.Current;
        if (session is null) return true;
        __result = session.ShowDialog(__instance);
        return false;
    }

    /// <summary>
    /// Only FileDialog and FolderBrowserDialog have a terminal replacement; any other CommonDialog
    /// runs natively even inside a session.
    /// </summary>
    private static bool CommonDialogShowDialog(CommonDialog __instance, ref DialogResult __result)
    {
        var session = TerminalSession.Current;
        if (session is null || __instance is not (FileDialog or FolderBrowserDialog)) return true;
        __result = TextFileDialog.Show(session, __instance);
        return false;
    }

    /// <summary>
    /// Native Close runs when there is no session or when session.CloseForm returns false; it is
    /// skipped only when CloseForm returns true.
    /// </summary>
    private static bool FormClose(Form __instance) =>
        TerminalSession.Current is not { } session || !session.CloseForm(__instance);

    private static bool FormActivate(Form __instance)
    {
        var session = TerminalSession.Current;
        if (session is null) return true;
        session.Activate(__instance);
        return false;
    }

    // Mono's Form finds the focused button for Enter through the native focus, which the terminal does not set.
    private static bool FormProcessDialogKey(Form __instance, Keys keyData, ref bool __result)
    {
        // Terminal handling applies only to Enter, on a form a session owns, when the session's
        // focused control is a Button on this same form. A focused button on another form, or any
        // other key, falls through to the native method. Setting __result to true reports the key
        // as processed.
        if (keyData != Keys.Enter || TerminalSession.FindFor(__instance) is not { } session ||
            session.FocusedControl is not Button button || button.FindForm() != __instance) return true;
        button.PerformClick();
        __result = true;
        return false;
    }

    private static bool FormActiveForm(ref Form? __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        __result = session.ActiveForm;
        return false;
    }

    /// <summary>
    /// Not patched itself: this is the shared body that MessageBoxFormRunDialog forwards to,
    /// passing text, caption, buttons and default button to the terminal message box.
    /// </summary>
    private static bool MessageBoxShowCore(string text, string caption, MessageBoxButtons buttons,
        MessageBoxDefaultButton defaultButton, ref DialogResult __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        __result = TextMessageBox.Show(session, text, caption, buttons, defaultButton);
        return false;
    }

    /// <summary>
    /// The triple-underscore parameters make Harmony inject the instance's private fields
    /// msgbox_text, msgbox_buttons and msgbox_default; the caption is taken from the form's Text.
    /// </summary>
    private static bool MessageBoxFormRunDialog(Form __instance, string ___msgbox_text, MessageBoxButtons ___msgbox_buttons,
        MessageBoxDefaultButton ___msgbox_default, ref DialogResult __result) =>
        MessageBoxShowCore(___msgbox_text, __instance.Text, ___msgbox_buttons, ___msgbox_default, ref __result);

    /// <summary>
    /// The session decides whether focus moved, and its answer becomes Focus's return value.
    /// </summary>
    private static bool ControlFocus(Control __instance, ref bool __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        __result = session.FocusControl(__instance);
        return false;
    }

    /// <summary>
    /// Compares by reference with the session's focused control; native focus state is not
    /// consulted.
    /// </summary>
    private static bool ControlFocused(Control __instance, ref bool __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        __result = session.FocusedControl == __instance;
        return false;
    }

    private static bool ControlContainsFocus(Control __instance, ref bool __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        var focused = session.FocusedControl;
        // False when nothing has focus; otherwise true for the control itself or for any control
        // that Contains reports as its descendant.
        __result = focused is not null && (focused == __instance || __instance.Contains(focused));
        return false;
    }

    private static bool ControlModifierKeys(ref Keys __result)
    {
        if (TerminalSession.Current is not { } session) return true;
        __result = session.ModifierKeys;
        return false;
    }

    private static bool ControlMouseButtons(ref MouseButtons __result)
    {
        if (TerminalSession.Current is null) return true;
        // Under any session, no mouse button is ever reported as pressed.
        __result = MouseButtons.None;
        return false;
    }

    private static bool ControlInvokeRequired(Control __instance, ref bool __result)
    {
        // Looks the session up from the control, so a control outside every session answers
        // natively; inside one, invoke is required exactly when the caller is off the session's UI
        // thread.
        if (TerminalSession.FindFor(__instance) is not { } session) return true;
        __result = !session.IsUiThread;
        return false;
    }

    /// <summary>
    /// Shared marshaling core: it returns false when a session takes the call and leaves the
    /// outcome in __result, and true when the caller belongs to no session.
    /// </summary>
    private static bool ControlMarshaledInvoke(Control caller, Delegate method, object[] args,
        bool synchronous, ref object? __result)
    {
        if (TerminalSession.FindFor(caller) is not { } session) return true;
        Func<object?> work = () => InvokeDelegate(caller, method, args);
        // A synchronous call already on the UI thread runs inline, because blocking on posted work
        // that the same thread must run would never finish; from other threads it posts with
        // queued false and blocks for the result. Asynchronous calls post with queued true and
        // return Post's result.
        if (synchronous)
            __result = session.IsUiThread ? work() : session.Post(work, queued: false).GetAwaiter().GetResult();
        else
            __result = session.Post(work, queued: true);
        return false;
    }

    private static bool ControlBeginInvokeInternal(Control __instance, Delegate method, object[] args, ref IAsyncResult __result)
    {
        object? result = null;
        // When the session handled the call, the object Post returned becomes the IAsyncResult and
        // native BeginInvokeInternal is skipped; with no session the native path runs.
        if (!ControlMarshaledInvoke(__instance, method, args, false, ref result)) { __result = (IAsyncResult)result!; return false; }
        return true;
    }

    private static bool ControlEndInvoke(IAsyncResult asyncResult, ref object? __result)
    {
        // A Task<object?> is finished here by waiting on it, and GetAwaiter().GetResult() rethrows
        // the delegate's exception directly instead of wrapping it in an AggregateException; any
        // other IAsyncResult goes to native EndInvoke.
        if (asyncResult is not Task<object?> task) return true;
        __result = task.GetAwaiter().GetResult();
        return false;
    }

    /// <summary>
    /// Native Application.Exit runs only if RequestExitAll returns false.
    /// </summary>
    private static bool ApplicationExit() =>
        !TerminalSession.RequestExitAll();

    private static bool TabControlSetSelectedIndex(TabControl __instance, int value)
    {
        if (TerminalSession.FindFor(__instance) is null) return true;
        // Values below -1 throw, -1 passes through to the presenter, and no upper bound is checked
        // here.
        ArgumentOutOfRangeException.ThrowIfLessThan(value, -1);
        TabControlPresenter.Select(__instance, value);
        return false;
    }

    private static bool TextBoxPasswordChar(TextBox __instance, ref char __result)
    {
        if (TerminalSession.FindFor(__instance) is null) return true;
        // The password character of a session-owned text box is read through ControlAccess.
        __result = ControlAccess.PasswordChar(__instance);
        return false;
    }

    private static object? InvokeDelegate(Control caller, Delegate method, object[] args)
    {
        // The dominant call pattern in WinForms code is `Invoke(() => ...)` with no
        // arguments; the common shapes avoid a reflection round trip entirely.
        if (args is null or { Length: 0 })
        {
            switch (method)
            {
                case Action action:
                    action();
                    return null;
                case System.Windows.Forms.MethodInvoker invoker:
                    invoker();
                    return null;
                // Example: Invoke(new EventHandler(OnTick)) with no arguments runs OnTick(caller,
                // EventArgs.Empty) and returns null.
                case EventHandler handler:
                    handler(caller, EventArgs.Empty);
                    return null;
            }
        }
        // DynamicInvoke wraps the delegate's exception in TargetInvocationException. The inner
        // exception is rethrown with its original stack trace, so callers see the same exception a
        // direct call would raise.
        try { return method.DynamicInvoke(args); }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            // Never reached, because Throw always throws; it only lets the catch block end in a
            // throw.
            throw;
        }
    }

    /// <summary>
    /// Lazily yields Control.CreateHandle first, then each non-abstract, parameterless CreateHandle
    /// declared directly on a Control subclass in the WinForms assembly.
    /// </summary>
    private static IEnumerable<MethodInfo> FindCreateHandleMethods()
    {
        Type[] types;
        try { types = typeof(Control).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).ToArray()!; }
        yield return Method(typeof(Control), "CreateHandle");
        foreach (var type in types)
        {
            if (type == typeof(Control) || !typeof(Control).IsAssignableFrom(type)) continue;
            var method = type.GetMethod("CreateHandle", Declared, Type.EmptyTypes);
            if (method is not null && !method.IsAbstract) yield return method;
        }
    }

    /// <summary>
    /// Matches the exact parameter types given; with none, only the parameterless overload matches,
    /// so Method(typeof(Form), "Close") finds Close(). A null result becomes a
    /// PlatformNotSupportedException naming Type.Member.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2070:Trimming",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        type.GetMethod(name, Declared, parameters) ??
        throw NotSupported($"{type.Name}.{name}");

    /// <summary>
    /// Returns the property's get accessor; a missing property and a property without a getter both
    /// throw.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2070:Trimming",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    private static MethodInfo Getter(Type type, string property) =>
        type.GetProperty(property, Declared)?.GetMethod ?? throw NotSupported($"{type.Name}.{property}");

    /// <summary>
    /// Same as Getter, but for the set accessor.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2070:Trimming",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    private static MethodInfo Setter(Type type, string property) =>
        type.GetProperty(property, Declared)?.SetMethod ?? throw NotSupported($"{type.Name}.{property}");

    /// <summary>
    /// The hook is looked up by name among this class's static non-public methods, so every nameof
    /// passed in must name a method here. Harmony failures are rewrapped with the target's name,
    /// while a PlatformNotSupportedException passes through unchanged.
    /// </summary>
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2026:RequiresUnreferencedCode",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    [UnconditionalSuppressMessage("ReflectionAnalysis", "IL2070:Trimming",
        Justification = "WinForms type and member names exist in every .NET runtime; missing ones fail at startup.")]
    private static void Patch(Harmony harmony, MethodInfo original, string prefix)
    {
        var hook = typeof(RuntimeHooks).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)!;
        try { harmony.Patch(original, prefix: new HarmonyMethod(hook)); }
        catch (Exception ex) when (ex is not PlatformNotSupportedException)
        {
            throw NotSupported(original.DeclaringType?.Name + "." + original.Name, ex);
        }
    }

    /// <summary>
    /// The message carries the loaded WinForms assembly version and the member name, and keeps the
    /// inner exception when one is given.
    /// </summary>
    private static PlatformNotSupportedException NotSupported(string member, Exception? inner = null) =>
        new($"This version of Windows Forms ({typeof(Control).Assembly.GetName().Version}) is not supported by " +
            $"TextForms: '{member}' could not be redirected.", inner);
}
