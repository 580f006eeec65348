/*
 * Exposes non-public Windows Forms methods and fields as static calls, so other code can raise a
 * control's protected event methods, run its key-processing methods or write its internal state
 * directly. Method wrappers go through Bind, which builds an open-instance delegate from the
 * delegate type's Invoke signature and caches it. Field wrappers go through Field, or through the
 * lazily built setters declared at the top. Every lookup happens on first use, so a member that is
 * not found surfaces only when its wrapper is first called. The caches are concurrent dictionaries
 * and Lazy values, so wrappers may be reached from several threads.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace TextForms.Interop;

/// <summary>
/// Typed accessors for non-public <see cref="Control"/> and <see cref="Form"/> members.
/// All the calls go to non-public Windows Forms members, so this class is the single
/// place coupled to the Windows Forms implementation details.
/// </summary>
internal static class ControlAccess
{
    /// <summary>
    /// Resolved on the first SetTrackBarValue call. It matches the one int instance field whose
    /// name, after leading underscores are trimmed, is "value" or "position", so "_value"
    /// qualifies. Single throws InvalidOperationException when no field or more than one field
    /// matches, not the PlatformNotSupportedException used by the other lookups.
    /// </summary>
    private static readonly Lazy<FieldInfo> s_trackBarValue = new(() =>
        typeof(TrackBar).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(int) && f.Name.TrimStart('_') is "value" or "position"));
    /// <summary>
    /// The default Lazy mode caches a factory exception, so if the field is not found, every later
    /// SetVisibleState call rethrows the same PlatformNotSupportedException without searching
    /// again.
    /// </summary>
    private static readonly Lazy<Action<Control, bool>> s_setVisible = new(() => BuildStateSetter(typeof(Control), "is_visible"));
    /// <summary>
    /// The field belongs to Form, but the setter's first parameter is Control. SetModalState's Form
    /// parameter is what keeps a plain Control from reaching FieldInfo.SetValue.
    /// </summary>
    private static readonly Lazy<Action<Control, bool>> s_setModal = new(() => BuildStateSetter(typeof(Form), "is_modal"));

    // --- ApplicationContext internal members ---

    public static void OnContextMainFormClosed(ApplicationContext context, object? sender, EventArgs e) =>
        Bind<Action<ApplicationContext, object?, EventArgs>>("OnMainFormClosed")(context, sender, e);

    // --- ScrollBar internal members ---

    public static void OnScroll(ScrollBar bar, ScrollEventArgs e) =>
        Bind<Action<ScrollBar, ScrollEventArgs>>("OnScroll")(bar, e);

    /// <summary>
    /// Bind keys its cache on the delegate type, so this overload and the ScrollBar one resolve
    /// different methods even though both are named OnScroll.
    /// </summary>
    public static void OnScroll(TrackBar track, EventArgs e) =>
        Bind<Action<TrackBar, EventArgs>>("OnScroll")(track, e);

    public static void OnValueChanged(TrackBar track, EventArgs e) =>
        Bind<Action<TrackBar, EventArgs>>("OnValueChanged")(track, e);

    // --- DataGridView internal members ---

    public static bool CancelEdit(DataGridView grid, bool endEdit) => grid.CancelEdit() && (!endEdit || grid.EndEdit());

    /// <summary>
    /// Arguments are passed through unchanged; the row and column in e are not checked against the
    /// grid's size.
    /// </summary>
    public static void OnCellClick(DataGridView grid, DataGridViewCellEventArgs e) =>
        Bind<Action<DataGridView, DataGridViewCellEventArgs>>("OnCellClick")(grid, e);

    public static void OnCellContentClick(DataGridView grid, DataGridViewCellEventArgs e) =>
        Bind<Action<DataGridView, DataGridViewCellEventArgs>>("OnCellContentClick")(grid, e);

    public static void OnColumnHeaderMouseClick(DataGridView grid, DataGridViewCellMouseEventArgs e) =>
        Bind<Action<DataGridView, DataGridViewCellMouseEventArgs>>("OnColumnHeaderMouseClick")(grid, e);

    // --- ToolStripDropDown internal members ---

    public static void OnOpening(ToolStripDropDown menu, System.ComponentModel.CancelEventArgs e) =>
        Bind<Action<ToolStripDropDown, System.ComponentModel.CancelEventArgs>>("OnOpening")(menu, e);

    public static void OnOpened(ToolStripDropDown menu, EventArgs e) =>
        Bind<Action<ToolStripDropDown, EventArgs>>("OnOpened")(menu, e);

    /// <summary>
    /// The event args object is shared with the handlers, so the caller can read e.Cancel after the
    /// call returns to see whether a handler vetoed the close.
    /// </summary>
    public static void OnClosing(ToolStripDropDown menu, ToolStripDropDownClosingEventArgs e) =>
        Bind<Action<ToolStripDropDown, ToolStripDropDownClosingEventArgs>>("OnClosing")(menu, e);

    public static void OnClosed(ToolStripDropDown menu, ToolStripDropDownClosedEventArgs e) =>
        Bind<Action<ToolStripDropDown, ToolStripDropDownClosedEventArgs>>("OnClosed")(menu, e);

    // --- DateTimePicker internal members ---

    public static void OnDropDown(DateTimePicker picker, EventArgs e) =>
        Bind<Action<DateTimePicker, EventArgs>>("OnDropDown")(picker, e);

    public static void OnCloseUp(DateTimePicker picker, EventArgs e) =>
        Bind<Action<DateTimePicker, EventArgs>>("OnCloseUp")(picker, e);

    // --- MonthCalendar internal members ---

    public static void OnDateSelected(MonthCalendar calendar, DateRangeEventArgs e) =>
        Bind<Action<MonthCalendar, DateRangeEventArgs>>("OnDateSelected")(calendar, e);

    // --- Control internal members ---

    public static void OnClick(Control control, EventArgs e) =>
        Bind<Action<Control, EventArgs>>("OnClick")(control, e);

    /// <summary>
    /// Raising these directly skips the message loop, so the caller chooses the order of KeyDown,
    /// KeyPress and KeyUp.
    /// </summary>
    public static void OnKeyDown(Control control, KeyEventArgs e) =>
        Bind<Action<Control, KeyEventArgs>>("OnKeyDown")(control, e);

    public static void OnKeyPress(Control control, KeyPressEventArgs e) =>
        Bind<Action<Control, KeyPressEventArgs>>("OnKeyPress")(control, e);

    public static void OnKeyUp(Control control, KeyEventArgs e) =>
        Bind<Action<Control, KeyEventArgs>>("OnKeyUp")(control, e);

    public static void OnGotFocus(Control control, EventArgs e) =>
        Bind<Action<Control, EventArgs>>("OnGotFocus")(control, e);

    public static void OnLostFocus(Control control, EventArgs e) =>
        Bind<Action<Control, EventArgs>>("OnLostFocus")(control, e);

    public static void OnVisibleChanged(Control control, EventArgs e) =>
        Bind<Action<Control, EventArgs>>("OnVisibleChanged")(control, e);

    public static void OnMouseDown(Control control, MouseEventArgs e) =>
        Bind<Action<Control, MouseEventArgs>>("OnMouseDown")(control, e);

    public static void OnMouseClick(Control control, MouseEventArgs e) =>
        Bind<Action<Control, MouseEventArgs>>("OnMouseClick")(control, e);

    public static void OnMouseUp(Control control, MouseEventArgs e) =>
        Bind<Action<Control, MouseEventArgs>>("OnMouseUp")(control, e);

    /// <summary>
    /// Bind matches parameter types exactly, so these six ints select the UpdateBounds overload
    /// that also takes the client width and height.
    /// </summary>
    public static void UpdateBounds(Control control, int x, int y, int width, int height, int clientWidth, int clientHeight) =>
        Bind<Action<Control, int, int, int, int, int, int>>("UpdateBounds")(control, x, y, width, height, clientWidth, clientHeight);

    public static void OnDoubleClick(Control control, EventArgs e) =>
        Bind<Action<Control, EventArgs>>("OnDoubleClick")(control, e);

    public static void OnMouseDoubleClick(Control control, MouseEventArgs e) =>
        Bind<Action<Control, MouseEventArgs>>("OnMouseDoubleClick")(control, e);

    /// <summary>
    /// Action and Func cannot carry a ref parameter, so the private CmdKey delegate is used
    /// instead. msg is passed by reference, and any change the method makes to it is visible to the
    /// caller.
    /// </summary>
    public static bool ProcessCmdKey(Control control, ref Message msg, Keys keyData) => Bind<CmdKey>("ProcessCmdKey")(control, ref msg, keyData);

    /// <summary>
    /// The bool results of this method and the three after it are returned as the bound method
    /// produces them, so the caller can decide whether to keep routing the key or character.
    /// </summary>
    public static bool IsInputKey(Control control, Keys keyData) =>
        Bind<Func<Control, Keys, bool>>("IsInputKey")(control, keyData);

    public static bool IsInputChar(Control control, char charCode) =>
        Bind<Func<Control, char, bool>>("IsInputChar")(control, charCode);

    public static bool ProcessDialogKey(Control control, Keys keyData) =>
        Bind<Func<Control, Keys, bool>>("ProcessDialogKey")(control, keyData);

    public static bool ProcessDialogChar(Control control, char charCode) =>
        Bind<Func<Control, char, bool>>("ProcessDialogChar")(control, charCode);

    // --- Form internal members ---

    public static void OnLoad(Form form, EventArgs e) =>
        Bind<Action<Form, EventArgs>>("OnLoad")(form, e);

    public static void OnShown(Form form, EventArgs e) =>
        Bind<Action<Form, EventArgs>>("OnShown")(form, e);

    public static void OnActivated(Form form, EventArgs e) =>
        Bind<Action<Form, EventArgs>>("OnActivated")(form, e);

    public static void OnDeactivate(Form form, EventArgs e) =>
        Bind<Action<Form, EventArgs>>("OnDeactivate")(form, e);

    /// <summary>
    /// This overload differs from the ToolStripDropDown OnClosing only in its delegate type, which
    /// is enough for Bind to look it up on Form.
    /// </summary>
    public static void OnClosing(Form form, System.ComponentModel.CancelEventArgs e) =>
        Bind<Action<Form, System.ComponentModel.CancelEventArgs>>("OnClosing")(form, e);

    public static void OnFormClosing(Form form, FormClosingEventArgs e) =>
        Bind<Action<Form, FormClosingEventArgs>>("OnFormClosing")(form, e);

    public static void OnClosed(Form form, EventArgs e) =>
        Bind<Action<Form, EventArgs>>("OnClosed")(form, e);

    public static void OnFormClosed(Form form, FormClosedEventArgs e) =>
        Bind<Action<Form, FormClosedEventArgs>>("OnFormClosed")(form, e);

    // --- ButtonBase internal members ---

    public static bool IsDefault(ButtonBase button) =>
        Bind<Func<ButtonBase, bool>>("get_IsDefault")(button);


    // --- ComboBox internal members ---

    public static void OnDropDown(ComboBox comboBox, EventArgs e) =>
        Bind<Action<ComboBox, EventArgs>>("OnDropDown")(comboBox, e);

    public static void OnDropDownClosed(ComboBox comboBox, EventArgs e) =>
        Bind<Action<ComboBox, EventArgs>>("OnDropDownClosed")(comboBox, e);

    public static void OnSelectionChangeCommitted(ComboBox comboBox, EventArgs e) =>
        Bind<Action<ComboBox, EventArgs>>("OnSelectionChangeCommitted")(comboBox, e);

    public static void OnTextUpdate(ComboBox comboBox, EventArgs e) =>
        Bind<Action<ComboBox, EventArgs>>("OnTextUpdate")(comboBox, e);

    // TabControl keeps its selection in a raw field; writing it
    // bypasses the public SelectedIndex setter.

    public static int SelectedIndex(TabControl tabControl) => (int)Field(typeof(TabControl), "selected_index").GetValue(tabControl)!;

    /// <summary>
    /// Only the raw field is written, so none of the TabControl selection methods below run unless
    /// the caller invokes them. The FieldInfo is cached by Field, so repeated reads and writes
    /// search only once.
    /// </summary>
    public static void SetSelectedIndex(TabControl tabControl, int value) => Field(typeof(TabControl), "selected_index").SetValue(tabControl, value);

    // TabControl's protected *Changing / *Changed virtuals.

    public static void OnDeselecting(TabControl tabControl, TabControlCancelEventArgs e) =>
        Bind<Action<TabControl, TabControlCancelEventArgs>>("OnDeselecting")(tabControl, e);

    /// <summary>
    /// Like the other TabControl wrappers, this raises a single step; calling the Deselecting,
    /// Deselected, Selecting, Selected and SelectedIndexChanged methods in sequence is left to the
    /// caller.
    /// </summary>
    public static void OnDeselected(TabControl tabControl, TabControlEventArgs e) =>
        Bind<Action<TabControl, TabControlEventArgs>>("OnDeselected")(tabControl, e);

    public static void OnSelecting(TabControl tabControl, TabControlCancelEventArgs e) =>
        Bind<Action<TabControl, TabControlCancelEventArgs>>("OnSelecting")(tabControl, e);

    public static void OnSelected(TabControl tabControl, TabControlEventArgs e) =>
        Bind<Action<TabControl, TabControlEventArgs>>("OnSelected")(tabControl, e);

    public static void OnSelectedIndexChanged(TabControl tabControl, EventArgs e) =>
        Bind<Action<TabControl, EventArgs>>("OnSelectedIndexChanged")(tabControl, e);

    // --- ToolStripDropDownItem internal members ---

    public static void OnDropDownShow(ToolStripDropDownItem item, EventArgs e) =>
        Bind<Action<ToolStripDropDownItem, EventArgs>>("OnDropDownShow")(item, e);

    public static void OnDropDownOpened(ToolStripDropDownItem item, EventArgs e) =>
        Bind<Action<ToolStripDropDownItem, EventArgs>>("OnDropDownOpened")(item, e);

    public static void OnDropDownClosed(ToolStripDropDownItem item, EventArgs e) =>
        Bind<Action<ToolStripDropDownItem, EventArgs>>("OnDropDownClosed")(item, e);

    /// <summary>
    /// The field behind <see cref="TextBox.PasswordChar"/>.
    /// </summary>
    public static char PasswordChar(TextBox textBox) => (char)Field(typeof(TextBoxBase), "password_char").GetValue(textBox)!;
    // --- Dynamically-bound members ---
    //
    // TrackBar's value field is resolved by reflection and set directly.
    public static void SetTrackBarValue(TrackBar track, int value) =>
        s_trackBarValue.Value.SetValue(track, value);
    // Visible and Modal are the non-public fields Control.is_visible and Form.is_modal (Mono).
    public static void SetVisibleState(Control control, bool value) => s_setVisible.Value(control, value);

    /// <summary>
    /// The delegate is built once by BuildStateSetter and then reused, so every call sets the field
    /// by reflection.
    /// </summary>
    public static void SetModalState(Form form, bool value) => s_setModal.Value(form, value);

    /// <summary>
    /// Looks up the named instance field on owner alone and returns a closure over that FieldInfo.
    /// A missing field throws here, inside the Lazy factory, rather than on each call.
    /// </summary>
    private static Action<Control, bool> BuildStateSetter(Type owner, string fieldName)
    {
        FieldInfo field = owner.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw NotSupported(fieldName);
        // value is boxed on every call because FieldInfo.SetValue takes object.
        return (control, value) => field.SetValue(control, value);
    }

    // Open-instance delegates to the named non-public methods; the delegate's first parameter is the owner type.
    private delegate bool CmdKey(Control control, ref Message msg, Keys keyData);
    /// <summary>
    /// The key is the delegate type plus the name, not the owner type. The owner is the delegate's
    /// first parameter, so the delegate type fixes both owner and signature. For example,
    /// OnDropDown for ComboBox and for DateTimePicker get separate entries.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), Delegate> s_bound = new();
    /// <summary>
    /// Values are stored as object and cast back to FieldInfo in Field.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Type, string), object> s_fields = new();

    /// <summary>
    /// Under a race, GetOrAdd may run the factory more than once for the same key, but only one
    /// delegate is stored and returned to every caller.
    /// </summary>
    private static T Bind<T>(string name) where T : Delegate => (T)s_bound.GetOrAdd((typeof(T), name), key =>
    {
        // The Invoke parameters give the signature. For example, Action<Control, KeyEventArgs>
        // yields [Control, KeyEventArgs], so OnKeyDown(KeyEventArgs) is searched on Control. For
        // CmdKey, the ref Message parameter appears as the by-ref type and matches ProcessCmdKey's
        // ref parameter.
        Type[] parameters = [.. typeof(T).GetMethod("Invoke")!.GetParameters().Select(p => p.ParameterType)];
        // Public is included alongside NonPublic, so the binding still works if the named member
        // is public.
        MethodInfo method = parameters[0].GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, parameters.Skip(1).ToArray(), null) ?? throw NotSupported(name);
        // With no target object, CreateDelegate yields an open-instance delegate that takes the
        // instance as its first argument. For a virtual method the call dispatches virtually, so
        // overrides in a subclass run.
        return Delegate.CreateDelegate(typeof(T), method);
    });

    /// <summary>
    /// If the field is missing, the factory throws and nothing is stored, so the next call searches
    /// again and throws again.
    /// </summary>
    private static FieldInfo Field(Type owner, string name) => (FieldInfo)s_fields.GetOrAdd((owner, name), key =>
        owner.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) ?? throw NotSupported(name));

    /// <summary>
    /// The message names the Windows Forms assembly version found at run time and the member that
    /// was not found.
    /// </summary>
    private static PlatformNotSupportedException NotSupported(string member) => new(
        $"This version of Windows Forms ({typeof(Control).Assembly.GetName().Version}) is not supported by " +
        $"TextForms: the internal member '{member}' was not found.");
}
