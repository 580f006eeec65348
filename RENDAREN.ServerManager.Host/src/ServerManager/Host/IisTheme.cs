/*
 * Recolors a WinForms host window, the forms it owns and forms from assemblies named
 * "Microsoft.Web.*" using one static palette that can be swapped. Apply walks each of those forms
 * with Visit. Visit subscribes every control once to change events that call Apply again, then
 * recolors it and attaches helper themes and owner drawing. A message filter and the control
 * events keep forms shown later and controls added later themed, and the applying flag stops the
 * recoloring from triggering itself. CreateColors and ColorFor build a color table whose abstract
 * getters return palette colors by property name.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Linq; using System.Reflection; using System.Reflection.Emit; using System.Runtime.InteropServices; using System.Windows.Forms;
using System.Runtime.Versioning;
namespace RENDAREN.ServerManager.Host;
public sealed class IisTheme : IDisposable, IMessageFilter
{
    /// <summary>
    /// Generated color-table type, built on the first CreateColors call and reused by every later
    /// call.
    /// </summary>
    static Type? colorType;
    /// <summary>
    /// Shared by all instances, MenuColors and the generated table, and read at draw time.
    /// SetPalette must run before any Apply or color lookup, because these members dereference it.
    /// </summary>
    static HostPalette palette = null!;
    internal static int Dpi { get; set; } = 96;
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    /// <summary>
    /// Scales 220 logical pixels by the current Dpi, for example 220 * 144 / 96 = 330 at 144 DPI;
    /// height is unconstrained.
    /// </summary>
    public static Size PanelMinimum => new((int)Math.Round(220 * Dpi / 96F), 0);
    /// <summary>
    /// attached makes sure event handlers are added only once per control. windows holds the forms
    /// already themed, so the message filter can skip them.
    /// </summary>
    readonly Form main; readonly HashSet<Control> attached = []; readonly HashSet<Form> windows = [];
    readonly Dictionary<ListView, RENDAREN.UI.WinForms.ListViewGroupTheme> lists = [];
    /// <summary>
    /// Colors from every earlier palette, so controls still showing an old theme's color are
    /// recognized and recolored.
    /// </summary>
    static readonly HashSet<Color> previousColors = [];
    bool applying, disposed;
    internal IisTheme(Form main)
    {
        this.main = main;
        Application.AddMessageFilter(this);
        Apply();
    }
    /// <summary>
    /// Saves the outgoing palette's colors before replacing it. Apply is not called here, so
    /// recoloring waits for the next pass.
    /// </summary>
    internal static void SetPalette(HostPalette value)
    {
        if (palette != null)
            foreach (var color in (Color[])[palette.Text, palette.Muted, palette.Accent, palette.Surface, palette.Header, palette.Raised, palette.Selection])
                previousColors.Add(color);
        palette = value;
    }
    /// <summary>
    /// Emits a sealed subclass of the given type in a run-only dynamic assembly, then returns a new
    /// instance of it.
    /// </summary>
    public static object CreateColors(Type original)
    {
        if (colorType == null)
        {
            var type = AppDomain.CurrentDomain.DefineDynamicAssembly(new("RENDAREN.IisColors"), AssemblyBuilderAccess.Run).DefineDynamicModule("Colors")
                .DefineType("RendarenIisColorTable", TypeAttributes.Public | TypeAttributes.Sealed, original);
            type.DefineDefaultConstructor(MethodAttributes.Public);
            // Only abstract getters are overridden; concrete properties keep the base
            // implementation.
            foreach (var property in original.GetProperties().Where(p => p.GetGetMethod()!.IsAbstract))
            {
                var method = type.DefineMethod("get_" + property.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(Color), Type.EmptyTypes);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldstr, property.Name);
                // Each getter pushes its property name and calls ColorFor. ColorFor must stay
                // public, because the emitted code lives in another assembly.
                il.Emit(OpCodes.Call, typeof(IisTheme).GetMethod(nameof(ColorFor))!);
                il.Emit(OpCodes.Ret);
                // Binds the new method to the base getter explicitly, so it overrides that getter
                // whatever its own name is.
                type.DefineMethodOverride(method, property.GetGetMethod()!);
            }
            colorType = type.CreateType();
        }
        return Activator.CreateInstance(colorType)!;
    }
    /// <summary>
    /// The first matching case wins, so order matters: "ButtonPressedBorder" contains "Pressed" and
    /// resolves to Selection, not Border. Names that match nothing get Surface.
    /// </summary>
    public static Color ColorFor(string name) => name switch
    {
        _ when name.Contains("Disabled") => palette.Muted,
        _ when name.Contains("Hyperlink") || name.Contains("Progress") => palette.Accent,
        _ when name.Contains("Pressed") || name.Contains("Selected") => palette.Selection,
        _ when name.Contains("Border") || name.Contains("Separator") || name.Contains("DragHandle") => palette.Border,
        _ when name.Contains("CommandBar") || name.Contains("MenuBar") || name.Contains("TaskSectionHeader") => palette.Header,
        _ => palette.Surface
    };
    /// <summary>
    /// Matches exact names only; any name not listed falls back to Header.
    /// </summary>
    public static Color StandardColor(string name) => name switch
    {
        "White" or "Window" or "Info" => palette.Surface,
        "Black" or "WindowText" or "ControlText" or "CaptionText" or "MenuText" or "InfoText" => palette.Text,
        "GrayText" or "InactiveCaptionText" => palette.Muted,
        "HotTrack" => palette.Accent,
        "Highlight" => palette.Selection,
        "HighlightText" => palette.Text,
        "ControlDark" or "WindowFrame" or "ControlDarkDark" or "ActiveBorder" or "InactiveBorder" => palette.Border,
        _ => palette.Header
    };
    internal void Apply()
    {
        // The applying flag blocks re-entry while color assignments raise ColorChanged. The
        // disposal checks stop work during shutdown.
        if (disposed || applying || main.Disposing || main.IsDisposed) return; applying = true;
        try
        {
            Visit(main);
            // Forms are skipped unless they are the main form, are owned by it or come from an
            // assembly whose name starts with "Microsoft.Web."; the ToArray snapshot protects
            // against the collection changing.
            foreach (var window in Application.OpenForms.Cast<Form>().ToArray())
                if (window != main && !(window.GetType().Assembly.GetName().Name?.StartsWith("Microsoft.Web.", StringComparison.Ordinal) ?? false) && window.Owner != main) continue;
                else
                {
                    windows.Add(window);
                    Visit(window);
                    Caption(window);
                }
        }
        finally
        {
            applying = false;
        }
    }
    void Visit(Control control)
    {
        // Skips controls that are disposed or disposing and controls whose form is disposing, so
        // no handlers land on dying objects.
        if (disposed || control.IsDisposed || control.Disposing || control.FindForm()?.Disposing == true) return;
        // Subscriptions and helper attachments happen only on a control's first visit; the
        // recoloring below runs on every pass.
        if (attached.Add(control))
        {
            control.ControlAdded += Added; control.BackColorChanged += ColorChanged; control.ForeColorChanged += ColorChanged;
            control.ContextMenuStripChanged += ColorChanged; control.EnabledChanged += ColorChanged; control.Disposed += Disposed;
            RENDAREN.UI.WinForms.ThemedScrollBars.Attach(control, () => palette);
            if (control is ToolStrip toolStrip) toolStrip.ItemAdded += (_, e) => StyleItem(e.Item);
            // Widens these two panels to at least 220 logical pixels at the control's own DPI, for
            // example 275 at 120 DPI. It never shrinks them.
            if (control.Name is "_hierarchyPanel" or "_taskPanelContainer") control.Width = Math.Max(control.Width, (int)Math.Round(220 * control.DeviceDpi / 96F));
            if (control is TreeView tree)
            {
                // Expanding a node re-runs Apply, so the recursive node recoloring also reaches
                // newly expanded nodes.
                tree.AfterExpand += (_, _) => Apply();
                // With OwnerDrawText only the text area is custom drawn, filled with Selection or
                // Surface.
                tree.DrawMode = TreeViewDrawMode.OwnerDrawText;
                tree.DrawNode += (_, e) =>
                {
                    if (e.Node == null || e.Bounds.IsEmpty) return;
                    using var brush = new SolidBrush(e.Node.IsSelected ? palette.Selection : palette.Surface);
                    e.Graphics.FillRectangle(brush, e.Bounds);
                    TextRenderer.DrawText(e.Graphics, e.Node.Text, e.Node.NodeFont ?? tree.Font, e.Bounds, palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                };
            }
            if (control is Button button) RENDAREN.UI.WinForms.DisabledButtonTheme.Attach(button, () => palette.Muted);
            if (control is ListView list) { lists.Add(list, new(list, () => palette.Surface, () => palette.Accent)); RENDAREN.UI.WinForms.ListViewHeaderTheme.Attach(list, () => palette); }
            if (control is ComboBox combo)
            {
                RENDAREN.UI.WinForms.NativeComboBoxTheme.Attach(combo, () => palette); combo.FlatStyle = FlatStyle.Flat;
                // Leaves room for the font plus 6 pixels, for example at least 21 for a 15-pixel
                // font.
                combo.DrawMode = DrawMode.OwnerDrawFixed; combo.ItemHeight = Math.Max(combo.ItemHeight, combo.Font.Height + 6);
                combo.DrawItem += (_, e) =>
                {
                    // Index is negative when there is no item to draw, such as an empty list.
                    if (e.Index < 0) return;
                    using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? palette.Selection : palette.Surface);
                    e.Graphics.FillRectangle(brush, e.Bounds);
                    TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]), e.Font, e.Bounds, palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };
            }
        }
        if (control is ToolStrip strip)
        {
            // The renderer is replaced on every pass; MenuColors reads the palette live anyway.
            strip.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
            foreach (ToolStripItem item in strip.Items) StyleItem(item);
        }
        if (control.ContextMenuStrip is { } menu) Visit(menu);
        // Only neutral colors or earlier palette colors are replaced, so deliberately colored
        // controls keep their color. Tool strips and buttons get Header, everything else Surface.
        if (Neutral(control.BackColor) || KnownPalette(control.BackColor)) control.BackColor = control is ToolStrip or Button ? palette.Header : palette.Surface;
        if (Neutral(control.ForeColor) || KnownPalette(control.ForeColor)) control.ForeColor = control.Enabled ? palette.Text : palette.Muted;
        if (control is LinkLabel link) { link.LinkColor = palette.Accent; link.ActiveLinkColor = palette.Accent; }
        if (control is Button button2) { button2.UseVisualStyleBackColor = false; button2.FlatStyle = FlatStyle.Flat; button2.FlatAppearance.BorderColor = palette.Border; button2.FlatAppearance.MouseOverBackColor = palette.Selection; button2.FlatAppearance.MouseDownBackColor = palette.Selection; }
        if (control is ListView listView) { listView.BackColor = palette.Surface; listView.ForeColor = palette.Text; }
        if (control is TreeView view)
        {
            view.BackColor = palette.Surface;
            view.ForeColor = palette.Text;
            view.LineColor = palette.Border;
            void Nodes(TreeNodeCollection nodes)
            {
                // Nodes with an empty ForeColor are left alone and inherit the tree's color;
                // children are handled recursively.
                foreach (TreeNode node in nodes) { if (!node.ForeColor.IsEmpty && (Neutral(node.ForeColor) || KnownPalette(node.ForeColor))) node.ForeColor = palette.Text; Nodes(node.Nodes); }
            }
            Nodes(view.Nodes);
        }
        if (control is PropertyGrid grid)
        {
            grid.ViewBackColor = palette.Surface; grid.ViewForeColor = palette.Text; grid.HelpBackColor = palette.Header;
            grid.HelpForeColor = palette.Text; grid.CategoryForeColor = palette.Text; grid.LineColor = palette.Border;
        }
        foreach (Control child in control.Controls) Visit(child);
        // Controls hosted in tool strip items are visited as well.
        if (control is ToolStrip stripChild) foreach (var host in stripChild.Items.OfType<ToolStripControlHost>()) Visit(host.Control);
        RENDAREN.UI.WinForms.ThemedScrollBars.Refresh(control);
        control.Invalidate();
    }
    /// <summary>
    /// True for any earlier palette color and for the current Text, Muted or Accent colors.
    /// </summary>
    static bool KnownPalette(Color color) => previousColors.Contains(color) || new[] { palette.Text, palette.Muted, palette.Accent }.Contains(color);
    /// <summary>
    /// Neutral means a near-gray or a blue-leaning color. (200,200,210) has a spread of 10, under
    /// 24; (0,120,215) qualifies because 215 &gt; 0 * 1.3 and 215 &gt; 120; (200,30,30) fails both
    /// tests.
    /// </summary>
    static bool Neutral(Color color) => Math.Max(color.R, Math.Max(color.G, color.B)) - Math.Min(color.R, Math.Min(color.G, color.B)) < 24 || color.B > color.R * 1.3 && color.B > color.G;
    void Added(object? sender, ControlEventArgs e) { if (e.Control != null) Apply(); }
    /// <summary>
    /// Ignores changes made during Apply itself, so only outside changes trigger a new pass.
    /// </summary>
    void ColorChanged(object? sender, EventArgs e) { if (!applying) Apply(); }
    /// <summary>
    /// Forgets the control so Dispose does not touch it, and disposes its list group theme.
    /// </summary>
    void Disposed(object? sender, EventArgs e)
    {
        attached.Remove((Control)sender!);
        if (sender is Form form) windows.Remove(form);
        if (sender is ListView list && lists.TryGetValue(list, out var theme)) { theme.Dispose(); lists.Remove(list); }
    }
    void StyleItem(ToolStripItem item)
    {
        if (disposed || main.Disposing || main.IsDisposed || item == null) return;
        item.ForeColor = item.Enabled ? palette.Text : palette.Muted;
        if (item is ToolStripMenuItem menuItem)
        {
            // Vertical padding is a quarter of the font height with a minimum of 4, for example 6
            // for a 24-pixel font.
            var vertical = Math.Max(4, item.Font.Height / 4);
            menuItem.Padding = new(10, vertical, 10, vertical);
            menuItem.DropDown.Renderer = new ToolStripProfessionalRenderer(new MenuColors());
            // Removing the handler before adding it keeps a single subscription when items are
            // styled again.
            menuItem.DropDown.Opening -= MenuOpening;
            menuItem.DropDown.Opening += MenuOpening;
            foreach (ToolStripItem child in menuItem.DropDownItems) StyleItem(child);
        }
    }
    /// <summary>
    /// Restyles items just before the drop-down opens, so Enabled changes show up in the text
    /// color.
    /// </summary>
    void MenuOpening(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        foreach (ToolStripItem item in ((ToolStripDropDown)sender!).Items) StyleItem(item);
    }
    public bool PreFilterMessage(ref Message message)
    {
        // Runs Apply when message 0x000F reaches a form not yet recorded as themed. Returning
        // false lets every message continue to its window.
        if (message.Msg == 0x000F && Control.FromHandle(message.HWnd) is Form form && !windows.Contains(form)) Apply();
        return false;
    }
    static void Caption(Form window)
    {
        // Without a handle there is no native window to set attributes on; the next Apply will try
        // again.
        if (!window.IsHandleCreated) return;
        // The darkness flag and the Header and Text colors, converted to Win32 color values, are
        // passed to DwmSetWindowAttribute, 4 bytes each.
        int useDark = palette.IsDark ? 1 : 0; int caption = ColorTranslator.ToWin32(palette.Header); int text = ColorTranslator.ToWin32(palette.Text);
        DwmSetWindowAttribute(window.Handle, 20, ref useDark, 4); DwmSetWindowAttribute(window.Handle, 35, ref caption, 4); DwmSetWindowAttribute(window.Handle, 36, ref text, 4);
        RENDAREN.UI.WinForms.NativeChildTheme.Apply(window.Handle, palette);
    }
    /// <summary>
    /// Diagnostic snapshot: the root and all its descendants in pre-order, each with type, name,
    /// text, size, DPI and colors as ARGB integers.
    /// </summary>
    internal static object[] Describe(Control root) => new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(Descendants)).Select(c => new { c.GetType().FullName, c.Name, c.Text, c.Visible, c.Width, c.Height, c.DeviceDpi, Back = c.BackColor.ToArgb(), Fore = c.ForeColor.ToArgb() }).ToArray<object>();
    static IEnumerable<Control> Descendants(Control root) => new[] { root }.Concat(root.Controls.Cast<Control>().SelectMany(Descendants));
    /// <summary>
    /// Safe to call more than once. Removes the message filter and the handlers added in Visit,
    /// then disposes every list group theme.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return; disposed = true; Application.RemoveMessageFilter(this);
        foreach (var control in attached) { control.ControlAdded -= Added; control.BackColorChanged -= ColorChanged; control.ForeColorChanged -= ColorChanged; control.ContextMenuStripChanged -= ColorChanged; control.Disposed -= Disposed; control.EnabledChanged -= ColorChanged; }
        attached.Clear(); windows.Clear();
        foreach (var list in lists.Values) list.Dispose();
        lists.Clear();
    }
    /// <summary>
    /// Every color is read from the palette each time it is requested, so a new palette shows up on
    /// the next repaint without a new renderer.
    /// </summary>
    sealed class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => palette.Surface; public override Color MenuBorder => palette.Border;
        public override Color MenuItemBorder => palette.Accent; public override Color MenuItemSelected => palette.Selection;
        public override Color MenuItemSelectedGradientBegin => palette.Selection; public override Color MenuItemSelectedGradientEnd => palette.Selection;
        public override Color MenuItemPressedGradientBegin => palette.Selection; public override Color MenuItemPressedGradientEnd => palette.Selection;
        public override Color ImageMarginGradientBegin => palette.Surface; public override Color ImageMarginGradientMiddle => palette.Surface;
        public override Color ImageMarginGradientEnd => palette.Surface; public override Color ToolStripGradientBegin => palette.Header;
        public override Color ToolStripGradientMiddle => palette.Header; public override Color ToolStripGradientEnd => palette.Header;
        public override Color MenuStripGradientBegin => palette.Header; public override Color MenuStripGradientEnd => palette.Header;
        public override Color SeparatorDark => palette.Border; public override Color SeparatorLight => palette.Border;
    }
}
