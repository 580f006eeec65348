namespace TextForms.Presenters;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

/// <summary>Maps a WinForms control to its presenter. Custom host registrations are checked first
/// along the type hierarchy, then content controls, then the exact type, then the nearest
/// registered base type below <see cref="Control"/>, with a placeholder presenter as the fallback;
/// the result of a hierarchy walk is cached by exact type.</summary>
internal sealed class PresenterRegistry : IDisposable
{
    private static readonly ControlPresenter s_container = new ContainerPresenter();

    private static readonly ControlPresenter s_placeholder = new PlaceholderPresenter();

    private static readonly ControlPresenter s_content = new ContentPresenter();

    private readonly Dictionary<Type, Func<ControlPresenter>> hostFactories;

    private readonly Dictionary<Type, ControlPresenter> hostPresenters = [];

    private readonly Dictionary<Type, ControlPresenter> _presenters = new()
    {
        [typeof(Label)] = new LabelPresenter(),
        [typeof(Button)] = new ButtonPresenter(),
        [typeof(CheckBox)] = new CheckBoxPresenter(),
        [typeof(RadioButton)] = new RadioButtonPresenter(),
        [typeof(TextBox)] = new TextBoxPresenter(),
        [typeof(NumericUpDown)] = new NumericUpDownPresenter(),
        [typeof(DateTimePicker)] = new DateTimePickerPresenter(),
        [typeof(MonthCalendar)] = new MonthCalendarPresenter(),
        [typeof(GroupBox)] = new GroupBoxPresenter(),
        [typeof(ListBox)] = new ListBoxPresenter(),
        [typeof(CheckedListBox)] = new CheckedListBoxPresenter(),
        [typeof(TreeView)] = new TreeViewPresenter(),
        [typeof(ListView)] = new ListViewPresenter(),
        [typeof(DataGridView)] = new DataGridViewPresenter(),
        [typeof(ComboBox)] = new ComboBoxPresenter(),
        [typeof(ProgressBar)] = new ProgressBarPresenter(),
        [typeof(TrackBar)] = new TrackBarPresenter(),
        [typeof(System.Windows.Forms.ScrollBar)] = new ScrollBarPresenter(),
        [typeof(TabControl)] = new TabControlPresenter(),
        [typeof(MenuStrip)] = new MenuStripPresenter(),
        [typeof(ToolStrip)] = new ToolStripPresenter(),
        [typeof(StatusStrip)] = new StatusStripPresenter(),
        [typeof(ScrollableControl)] = s_container,
    };

    /// <param name="showImagePlaceholders">Passed to the picture box presenter.</param>
    /// <param name="imageCellAspectRatio">
    /// The cell size as height / width, used by the picture box presenter; defaults to <c>0.5</c>.
    /// </param>
    /// <param name="hosts">Custom container presenters, checked before the built-in ones.</param>
    internal PresenterRegistry(bool showImagePlaceholders = true, Func<float>? imageCellAspectRatio = null, PresenterCollection? hosts = null)
    {
        hostFactories = hosts?.Snapshot() ?? [];
        _presenters[typeof(PictureBox)] = new PictureBoxPresenter(showImagePlaceholders, imageCellAspectRatio ?? (() => 0.5f));
    }

    public ControlPresenter For(Control control)
    {
        Type exact = control.GetType();
        for (Type? current = exact; current is not null && current != typeof(Control); current = current.BaseType)
        {
            if (hostFactories.TryGetValue(current, out Func<ControlPresenter>? factory))
                return hostPresenters.TryGetValue(current, out ControlPresenter? presenter)
                    ? presenter
                    : hostPresenters[current] = factory() ?? throw new InvalidOperationException($"Presenter factory for {current} returned null.");
        }

        if (control is ITextFormsContent) return s_content;
        if (_presenters.TryGetValue(exact, out ControlPresenter? exactPresenter)) return exactPresenter;
        ControlPresenter resolved = s_placeholder;
        // A host presenter registered for Control draws the self-painted controls without children that have none of their own.
        if (hostFactories.ContainsKey(typeof(Control)) && control.Controls.Count == 0 && exact.GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic)?.DeclaringType?.Assembly != typeof(Control).Assembly
            && (exact.BaseType == typeof(Control) || exact.BaseType == typeof(ScrollableControl)))
            return _presenters[exact] = hostPresenters.TryGetValue(typeof(Control), out ControlPresenter? painter) ? painter : hostPresenters[typeof(Control)] = hostFactories[typeof(Control)]();
        for (Type? current = exact.BaseType; current is not null && current != typeof(Control); current = current.BaseType)
        {
            if (_presenters.TryGetValue(current, out ControlPresenter? basePresenter))
            {
                resolved = basePresenter;
                break;
            }
        }

        _presenters[exact] = resolved;
        return resolved;
    }

    public void Dispose()
    {
        foreach (ControlPresenter presenter in hostPresenters.Values.Distinct())
            presenter.Dispose();
        hostPresenters.Clear();
    }
}
