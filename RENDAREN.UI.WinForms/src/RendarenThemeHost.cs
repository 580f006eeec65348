/*
 * Applies a theme palette to a WinForms control tree and keeps it applied. The host attaches to a
 * root control and to every included descendant, and records each one in a static weak table so
 * FindContext can walk up parent links to find the governing ThemeContext. When the context raises
 * Changed, colours are reapplied across the tree, marshalled to the UI thread when needed;
 * controls added later are attached and themed as they arrive. Dispose unhooks handlers, removes
 * table entries that still point at this host's context, and disposes tab painters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using RENDAREN.Cli;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Maps each gradient slot of the professional renderer to a single palette colour, so begin,
/// middle and end match and strips and menus draw flat; SeparatorLight uses Surface, the same
/// colour as the strip background.
/// </summary>
sealed class RendarenMenuColorTable : ProfessionalColorTable
{
    /// <summary>
    /// Captured once. Apply builds a new table for each pass, so a later palette change does not
    /// rely on mutating this one.
    /// </summary>
    ThemePalette palette;
    public RendarenMenuColorTable(ThemePalette palette) => this.palette = palette;
    public override Color MenuStripGradientBegin => palette.Surface;
    public override Color MenuStripGradientEnd => palette.Surface;
    public override Color ToolStripGradientBegin => palette.Surface;
    public override Color ToolStripGradientMiddle => palette.Surface;
    public override Color ToolStripGradientEnd => palette.Surface;
    public override Color StatusStripGradientBegin => palette.Surface;
    public override Color StatusStripGradientEnd => palette.Surface;
    public override Color MenuBorder => palette.Border;
    public override Color ToolStripBorder => palette.Border;
    public override Color SeparatorDark => palette.Border;
    public override Color SeparatorLight => palette.Surface;
    public override Color CheckBackground => palette.Selection;
    public override Color CheckSelectedBackground => palette.Selection;
    public override Color CheckPressedBackground => palette.Selection;
    public override Color MenuItemSelected => palette.Selection;
    public override Color MenuItemBorder => palette.Border;
    public override Color MenuItemSelectedGradientBegin => palette.Selection;
    public override Color MenuItemSelectedGradientEnd => palette.Selection;
    public override Color MenuItemPressedGradientBegin => palette.Raised;
    public override Color MenuItemPressedGradientMiddle => palette.Raised;
    public override Color MenuItemPressedGradientEnd => palette.Raised;
    public override Color ToolStripDropDownBackground => palette.Surface;
    public override Color ImageMarginGradientBegin => palette.Surface;
    public override Color ImageMarginGradientMiddle => palette.Surface;
    public override Color ImageMarginGradientEnd => palette.Surface;
    public override Color ButtonSelectedHighlight => palette.Selection;
    public override Color ButtonSelectedBorder => palette.Border;
}

public sealed class RendarenThemeHost : IDisposable
{
    /// <summary>
    /// A ConditionalWeakTable does not keep its keys alive, so disposed controls can still be
    /// collected. It is static, so it is shared by all hosts, and the host that attached a control
    /// most recently wins.
    /// </summary>
    static readonly ConditionalWeakTable<Control, ThemeContext> Contexts = new();
    readonly Control root;
    /// <summary>
    /// Guards against subscribing twice to the same control, and lists what Dispose must unhook.
    /// </summary>
    readonly HashSet<Control> attached = new();
    /// <summary>
    /// One painter per TabControl, created on the first Apply and given the new palette on later
    /// passes.
    /// </summary>
    readonly Dictionary<TabControl, PaletteTabPainter> tabPainters = new();
    readonly Func<Control, bool>? include;
    readonly ThemeContext context;
    readonly IDisposable nativeMessages;
    bool disposed;

    public RendarenThemeHost(Control root, ThemeContext context) : this(root, context, null) { }

    /// <summary>
    /// An include result of false excludes that control and its whole subtree, because Attach and
    /// Apply both return before recursing. A null filter includes everything. Controls are attached
    /// before ApplyAll so every current descendant is subscribed before it is coloured.
    /// </summary>
    public RendarenThemeHost(Control root, ThemeContext context, Func<Control, bool>? include)
    {
        this.root = root ?? throw new ArgumentNullException(nameof(root));
        this.include = include;
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        // The lambda reads context.Current each time it runs, so palette changes after
        // construction are seen.
        nativeMessages = NativeMessageBoxTheme.AttachCurrentThread(() => context.Current);
        context.Changed += Changed;
        Attach(root);
        ApplyAll();
    }

    /// <summary>
    /// The nearest ancestor wins. At each level, RendarenDialog and RendarenChromeForm report their
    /// own context before the weak table is checked. Returns null when no ancestor has a context.
    /// </summary>
    public static ThemeContext? FindContext(Control? control)
    {
        for (var current = control; current is not null; current = current.Parent)
        {
            if (current is RendarenDialog dialog)
                return dialog.ThemeContext;
            if (current is RendarenChromeForm chrome)
                return chrome.ThemeContext;
            if (Contexts.TryGetValue(current, out var attachedContext))
                return attachedContext;
        }

        return null;
    }

    /// <summary>
    /// A null themeId loads the active theme; otherwise the named theme is loaded and darkFallback
    /// is passed to the resolver.
    /// </summary>
    public static RendarenThemeHost ForStandalone(Control root, string? themeId = null, bool darkFallback = false)
        => new(root, new ThemeContext(themeId is null
            ? ThemeResolver.LoadActive()
            : ThemeResolver.Load(themeId, null, darkFallback)));

    void Changed(object? sender, EventArgs e)
    {
        if (disposed || ControlLifetime.IsEnding(root)) return;
        // Changed may be raised off the UI thread. The queued callback checks disposed and the
        // root's lifetime again because either can change before it runs. If BeginInvoke throws
        // InvalidOperationException while the root is disposing or already disposed, the exception
        // is swallowed. Before the root has a handle, colours are applied on the calling thread.
        if (root.IsHandleCreated && root.InvokeRequired)
        {
            try
            {
                root.BeginInvoke(() =>
                {
                    if (!disposed && !ControlLifetime.IsEnding(root))
                        ApplyAll();
                });
            }
            catch (InvalidOperationException) when (root.Disposing || root.IsDisposed) { }
        }
        else
        {
            ApplyAll();
        }
    }

    void Added(object? sender, ControlEventArgs e)
    {
        // Only an explicit false from the filter skips the control; a null filter lets every added
        // control through.
        if (disposed || ControlLifetime.IsEnding(root) || e.Control is null || include?.Invoke(e.Control) == false) return;
        // Attaching first subscribes the new control's own descendants, so controls added to them
        // later are also themed.
        Attach(e.Control);
        Apply(e.Control);
        PaletteControls.Apply(e.Control, context.Current, include);
    }

    void ContextMenuChanged(object? sender, EventArgs e)
    {
        if (disposed || ControlLifetime.IsEnding(root)) return;
        // A context menu assigned after the host attached gets the current palette's menu layout
        // straight away.
        if (sender is Control control && control.ContextMenuStrip is { } menu)
            RendarenMenuLayout.Apply(menu, context.Current);
    }

    void Attach(Control control)
    {
        if (disposed || ControlLifetime.IsEnding(control) || include?.Invoke(control) == false) return;
        // HashSet.Add returns false for a control already attached, which stops duplicate handlers
        // when a control is reached both by recursion and by ControlAdded.
        if (!attached.Add(control)) return;
        // ConditionalWeakTable.Add throws if the key already exists, so any entry left by another
        // host is removed first and the control is rebound to this context.
        Contexts.Remove(control);
        Contexts.Add(control, context);
        control.ControlAdded += Added;
        control.ContextMenuStripChanged += ContextMenuChanged;
        foreach (Control child in control.Controls) Attach(child);
    }

    void ApplyAll()
    {
        if (disposed || ControlLifetime.IsEnding(root)) return;
        Apply(root);
        PaletteControls.Apply(root, context.Current, include);
    }

    void Apply(Control control)
    {
        if (disposed || ControlLifetime.IsEnding(control) || include?.Invoke(control) == false) return;
        var p = context.Current;
        if (control.ContextMenuStrip is { } menu)
            RendarenMenuLayout.Apply(menu, p);
        // The switch runs only the first matching case. The if blocks after it run independently,
        // so one control can receive both a base colour here and the type-specific settings below.
        switch (control)
        {
            case RendarenButton button:
                button.ThemeContext = context;
                break;
            case RendarenComboBox combo:
                combo.ThemeContext = context;
                break;
            case RendarenProgressBar rendarenProgress:
                rendarenProgress.ThemeContext = context;
                break;
            case Form form:
                form.BackColor = p.Canvas;
                form.ForeColor = p.Text;
                break;
            case TextBoxBase or ListControl or TreeView or ListView or DataGridView or UpDownBase or PropertyGrid or Panel or SplitContainer or UserControl:
                // The check compares exact types, so only plain Panel, TableLayoutPanel and
                // FlowLayoutPanel can go transparent; subclasses get Surface. For example, a
                // TableLayoutPanel gets Transparent when the root is a RendarenDialog whose
                // palette has a FormBackground, and Surface when the root is a plain Form.
                if (control.GetType() == typeof(Panel) || control.GetType() == typeof(TableLayoutPanel) || control.GetType() == typeof(FlowLayoutPanel))
                    control.BackColor = root is RendarenDialog && p.FormBackground is not null ? Color.Transparent : p.Surface;
                else
                    control.BackColor = p.Surface;
                control.ForeColor = p.Text;
                break;
            case Label or GroupBox or CheckBox or RadioButton or TrackBar or DateTimePicker or ProgressBar:
                control.ForeColor = p.Text;
                break;
        }

        if (control is LinkLabel link)
        {
            link.LinkColor = p.Accent;
            link.ActiveLinkColor = p.Accent;
            link.VisitedLinkColor = p.Accent;
        }
        if (control is GroupBox group)
            group.BackColor = group.Parent?.BackColor ?? p.Surface;
        if (control is CheckedListBox checkedList)
        {
            checkedList.BackColor = p.Surface;
            checkedList.ForeColor = p.Text;
        }
        if (control is NumericUpDown numeric)
        {
            numeric.BackColor = p.Surface;
            numeric.ForeColor = p.Text;
        }
        if (control is Button btn)
        {
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderColor = p.Border;
            btn.BackColor = p.Raised;
            btn.ForeColor = p.Text;
        }

        if (control is DataGridView grid)
        {
            // Header cell style colours only take effect when header visual styles are off.
            grid.EnableHeadersVisualStyles = false;
            grid.BackgroundColor = p.Surface;
            grid.GridColor = p.Border;
            grid.DefaultCellStyle.BackColor = p.Surface;
            grid.DefaultCellStyle.ForeColor = p.Text;
            grid.DefaultCellStyle.SelectionBackColor = p.Selection;
            grid.DefaultCellStyle.SelectionForeColor = p.Text;
            grid.ColumnHeadersDefaultCellStyle.BackColor = p.Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = p.Text;
            grid.RowHeadersDefaultCellStyle.BackColor = p.Header;
            grid.RowHeadersDefaultCellStyle.ForeColor = p.Text;
        }
        if (control is ToolStrip strip)
        {
            strip.BackColor = p.Surface;
            strip.ForeColor = p.Text;
            // Each pass builds a new renderer around a table that holds the current palette.
            strip.Renderer = new ToolStripProfessionalRenderer(new RendarenMenuColorTable(p));
            if (strip is ToolStripDropDown or MenuStrip)
                RendarenMenuLayout.Apply(strip, p);
            // Only the strip's top-level items are recoloured here; drop-down items of those items
            // are not visited by this loop.
            foreach (ToolStripItem item in strip.Items) { item.BackColor = p.Surface; item.ForeColor = p.Text; }
        }
        if (control is PropertyGrid property)
        {
            property.ViewBackColor = p.Surface;
            property.ViewForeColor = p.Text;
            property.LineColor = p.Border;
            property.CategoryForeColor = p.Accent;
            property.SelectedItemWithFocusBackColor = p.Selection;
            property.SelectedItemWithFocusForeColor = p.Text;
            property.HelpBackColor = p.Surface;
            property.HelpForeColor = p.Text;
        }
        if (control is DateTimePicker date)
        {
            date.CalendarMonthBackground = p.Surface;
            date.CalendarForeColor = p.Text;
            date.CalendarTitleBackColor = p.Header;
            date.CalendarTitleForeColor = p.Text;
        }
        if (control is ProgressBar progress)
        {
            progress.BackColor = p.Surface;
            progress.ForeColor = p.Accent;
        }
        if (control is TabControl tabs)
        {
            foreach (TabPage page in tabs.TabPages)
            {
                page.BackColor = p.Surface;
                page.ForeColor = p.Text;
            }
            if (tabPainters.TryGetValue(tabs, out var painter)) painter.SetPalette(p);
            else tabPainters.Add(tabs, new PaletteTabPainter(tabs, p));
        }
        // Recursing after the parent's own settings is what lets children such as GroupBox read
        // the parent's new BackColor.
        foreach (Control child in control.Controls) Apply(child);
    }

    /// <summary>
    /// Sets the palette on the shared context rather than colouring controls directly.
    /// </summary>
    public void SetTheme(ThemePalette palette) => context.Apply(palette);

    public void Dispose()
    {
        // A second call does nothing. Setting the flag also makes queued callbacks and any late
        // events return early.
        if (disposed) return;
        disposed = true;
        nativeMessages.Dispose();
        context.Changed -= Changed;
        foreach (var control in attached)
        {
            // Only entries that still point at this host's context are removed, because another
            // host may have rebound the control since.
            if (Contexts.TryGetValue(control, out var attachedContext) && attachedContext == context)
                Contexts.Remove(control);
            control.ControlAdded -= Added;
            control.ContextMenuStripChanged -= ContextMenuChanged;
            // Each custom control's context is cleared only if it is still this host's context,
            // leaving contexts set by others in place.
            if (control is RendarenButton ownedButton && ownedButton.ThemeContext == context)
                ownedButton.ThemeContext = null;
            if (control is RendarenComboBox ownedCombo && ownedCombo.ThemeContext == context)
                ownedCombo.ThemeContext = null;
            if (control is RendarenProgressBar ownedProgress && ownedProgress.ThemeContext == context)
                ownedProgress.ThemeContext = null;
        }
        foreach (var painter in tabPainters.Values) painter.Dispose();
        tabPainters.Clear();
        attached.Clear();
    }
}

/// <summary>
/// Sets up an auto-sizing toolbar button with 8 units of right margin, 4 of bottom margin and 6 of
/// horizontal padding.
/// </summary>
public class RendarenToolbarButton : RendarenButton
{
    public RendarenToolbarButton()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Margin = new Padding(0, 0, 8, 4);
        Padding = new Padding(6, 0, 6, 0);
    }

    /// <summary>
    /// The width is at least 32 logical units. The height is at least the larger of 32 logical
    /// units and font height plus vertical padding plus 12 logical units. At 96 DPI with font
    /// height 15 and no vertical padding, 15+0+12=27, so the height is 32; at 144 DPI with font
    /// height 23, 23+18=41 against 48, so the height is 48.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        var preferred = base.GetPreferredSize(proposedSize);
        return new Size(
            Math.Max(preferred.Width, this.LogicalToDeviceUnits(32)),
            Math.Max(preferred.Height, Math.Max(this.LogicalToDeviceUnits(32), Font.Height + Padding.Vertical + this.LogicalToDeviceUnits(12))));
    }
}
