/*
 * The Control Panel browser: lists the Control Panel's items (or a classic .cpl module's applets) and shows a
 * namespace in the shell's own view beside the list. Items hosted here open in the view; the others open in a window
 * of Windows. Off Windows the shell is not there, and the status line says so.
 */
using System.Runtime.InteropServices;
using RENDAREN.UI.WinForms;
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows;

public sealed class MainForm : Form
{
    /// <summary>
    /// Fallback address used by Load when InitialAddress is null and by Up when there is nothing
    /// left to cut; IsControlPanelHome accepts this form.
    /// </summary>
    private const string Home = "shell:::{26EE0668-A00A-44D7-9371-BEB064C98683}\\0";
    /// <summary>
    /// One list row. Address is what Go or explorer.exe receives, OpensHere decides whether
    /// activating it navigates inside this form, and Applet is set only for rows of a .cpl module
    /// and is run through the loaded cpl.
    /// </summary>
    private sealed record Item(string Name, LocationKind Kind, string Address, bool OpensHere, ClassicCplModule.Entry? Applet = null);

    private readonly TextBox address = new() { Dock = DockStyle.Fill, Name = "address" };
    private readonly ListView list = new() { Dock = DockStyle.Left, Width = 360, View = View.Details, FullRowSelect = true, MultiSelect = false, Name = "items" };
    private readonly NativeNamespaceView view = new() { Dock = DockStyle.Fill };
    private readonly Label status = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4), Name = "status" };
    private readonly ImageList icons = new() { ColorDepth = ColorDepth.Depth32Bit };
    /// <summary>
    /// History stacks whose last element is the newest: Go pushes current onto back and clears
    /// forward, and Step moves entries between the two.
    /// </summary>
    private readonly List<string> back = [], forward = [];
    /// <summary>
    /// The loaded .cpl module, kept alive so its applets can be invoked from the list; it is
    /// replaced by each FillCpl and disposed with the form.
    /// </summary>
    private ClassicCplModule? cpl;
    /// <summary>
    /// The address being shown, set before loading starts, so a load that fails still counts as
    /// current for history and Up.
    /// </summary>
    private string? current;
    /// <summary>
    /// True only while Show runs; CanCloseEmbeddedView exposes its inverse.
    /// </summary>
    private bool loading;

    public string? InitialAddress { get; set; }
    public bool DeveloperTools { get; set; } = true;
    public bool CanCloseEmbeddedView => !loading;

    public MainForm()
    {
        Text = Strings.App_Title;
        Size = new Size(1100, 720);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        list.SmallImageList = icons;
        list.Columns.Add(Strings.ControlPanel, 200);
        // Header-less column into which Fill writes the row's type text: applet, task page or
        // namespace.
        list.Columns.Add("", 90);
        list.Columns.Add(Strings.Column_OpensIn, 90);
        list.Columns.Add(Strings.Column_Address, 300);
        var tools = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false };
        var tips = new ToolTip();
        // Each toolbar button runs the same action as its shortcut in ProcessCmdKey, and its
        // tooltip names that shortcut.
        foreach (var (glyph, tip, action) in new (string, string, Action)[] { ("←", Strings.Key_AltLeft, Back), ("→", Strings.Key_AltRight, Forward), ("↑", Strings.Key_AltUp, Up), ("…", Strings.Cpl_OpenTitle, OpenCplFile) })
        {
            var button = new RendarenButton { Text = glyph, AutoSize = true };
            button.Click += (_, _) => action();
            tips.SetToolTip(button, tip);
            tools.Controls.Add(button);
        }
        var bar = new Panel { Dock = DockStyle.Top, Height = 32 };
        bar.Controls.Add(address);
        bar.Controls.Add(tools);
        // Docking is applied in reverse order of adding, so bar, status, list and splitter claim
        // their edges first and the view, added first, fills what remains.
        Controls.Add(view);
        Controls.Add(new Splitter { Dock = DockStyle.Left });
        Controls.Add(list);
        Controls.Add(status);
        Controls.Add(bar);
        var menu = new ContextMenuStrip();
        menu.Items.Add(Strings.Menu_Open, null, (_, _) => Open(Selected, false));
        menu.Items.Add(Strings.Menu_OpenWindow, null, (_, _) => Open(Selected, true));
        menu.Items.Add(Strings.Menu_CopyName, null, (_, _) => Copy(Selected?.Name));
        menu.Items.Add(Strings.Menu_CopyAddress, null, (_, _) => Copy(Selected?.Address));
        menu.Items.Add(new ToolStripMenuItem(Strings.Menu_CopyList, null, (_, _) => CopyList()) { ShortcutKeyDisplayString = Strings.Key_CtrlC });
        menu.Opening += (_, e) => e.Cancel = list.Items.Count == 0;
        list.ContextMenuStrip = menu;
        list.ItemActivate += (_, _) => Open(Selected, false);
        address.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Go(address.Text.Trim()); } };
        view.NavigationCompleted += (_, _) => Status(string.Format(Strings.Status_NativeView, view.CurrentAddress));
        view.NavigationFailed += (_, _) => Status(string.Format(Strings.Status_ViewFailed, view.CurrentAddress));
        // Navigation waits for Load because FillHome and FillCpl pass the window Handle as owner.
        Load += (_, _) => Go(InitialAddress ?? Home);
    }

    /// <summary>
    /// The first selected row's Item, or null when nothing is selected; with MultiSelect off there
    /// is at most one.
    /// </summary>
    private Item? Selected => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Tag as Item : null;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.Alt | Keys.Left: Back(); return true;
            case Keys.Alt | Keys.Right: Forward(); return true;
            case Keys.Alt | Keys.Up: Up(); return true;
            // Ctrl+C copies the whole list only while the list has focus, so the address box keeps
            // its own copy behavior.
            case Keys.Control | Keys.C when list.Focused: CopyList(); return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Back() => Step(back, forward);
    private void Forward() => Step(forward, back);

    /// <summary>
    /// Pops the newest target from 'from', pushes current onto 'to', then shows the target without
    /// further history changes. Example: back [A, B] with current C; Back shows B, leaving back [A]
    /// and forward [C].
    /// </summary>
    private void Step(List<string> from, List<string> to)
    {
        if (from.Count == 0) return;
        var target = from[^1];
        from.RemoveAt(from.Count - 1);
        if (current is not null) to.Add(current);
        Show(target);
    }

    /// <summary>
    /// Drops the last backslash segment of current; at the Control Panel start page, or when no
    /// backslash sits past position 0, it goes to Home. Example: "shell:::{X}\Sub" goes to
    /// "shell:::{X}".
    /// </summary>
    private void Up()
    {
        var cut = current?.LastIndexOf('\\') ?? -1;
        Go(cut > 0 && !NativeNamespaceView.IsControlPanelHome(current) ? current![..cut] : Home);
    }

    private void Go(string target)
    {
        // Empty input or the address already shown does nothing, so pressing Enter again does not
        // grow the back stack.
        if (target.Length == 0 || target == current) return;
        if (current is not null) back.Add(current);
        forward.Clear();
        Show(target);
    }

    /// <summary>A .cpl file lists its applets, the Control Panel's start page lists its items, any other address opens
    /// in the shell view.</summary>
    private void Show(string target)
    {
        // The field and the address box take the target before loading, so both hold it even if
        // loading throws.
        current = address.Text = target;
        loading = true;
        Status(Strings.Status_Loading);
        try
        {
            // A .cpl path fills the list with its applets and leaves the shell view where it was.
            if (target.EndsWith(".cpl", StringComparison.OrdinalIgnoreCase))
            {
                FillCpl(target);
                return;
            }
            // The start page both refills the list and navigates the view; any other address
            // navigates only, leaving the list unchanged.
            if (NativeNamespaceView.IsControlPanelHome(target)) FillHome(target);
            view.Navigate(target);
        }
        catch (Exception ex) when (ex is COMException or PlatformNotSupportedException or DllNotFoundException or CplNotHostableException or IOException or UnauthorizedAccessException)
        {
            // Only the listed failure types end up here, as the status text plus the exception
            // message; any other exception leaves Show, though finally still resets loading.
            Status(string.Format(Strings.Status_ViewFailed, target) + " " + ex.Message);
        }
        finally { loading = false; }
    }

    private void FillHome(string target)
    {
        using var folder = ShellFolder.Open(target, Handle);
        // A row opens here when it is a folder or a task page, and its address is the entry's
        // parsing name. The folder is disposed once Fill returns.
        Fill(folder.Entries.Select(e => (new Item(e.Name, LocationKind.Namespace, e.ParsingName, e.IsFolder || ShellTaskPage.IsTaskPage(e.ParsingName)), e.Image)));
    }

    private void FillCpl(string path)
    {
        // The previous module is released and cpl cleared first, so if the new module throws, Open
        // cannot invoke applets of the old one.
        cpl?.Dispose();
        cpl = null;
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(string.Format(Strings.Cpl_LoadFailed, path));
        cpl = new ClassicCplModule(path, Handle);
        // Every applet row carries the module path as its address and the applet entry; OpensHere
        // is false.
        Fill(cpl.Entries.Select(e => (new Item(e.Name, LocationKind.Cpl, path, false, e), e.Image)));
    }

    /// <summary>
    /// Rebuilds the rows and the image list together; each row's image index is the image just
    /// added, or -1 when it has none.
    /// </summary>
    private void Fill(IEnumerable<(Item Item, Bitmap? Image)> items)
    {
        list.BeginUpdate();
        list.Items.Clear();
        icons.Images.Clear();
        foreach (var (item, image) in items)
        {
            // A copy is stored because FillHome's folder disposes its entry images right after
            // filling.
            if (image is not null) icons.Images.Add(new Bitmap(image));
            var type = item.Kind == LocationKind.Cpl ? Strings.Type_Applet : ShellTaskPage.IsTaskPage(item.Address) ? Strings.Type_TaskPage : Strings.Type_Namespace;
            list.Items.Add(new ListViewItem([item.Name, type, item.OpensHere ? Strings.Opens_Here : Strings.Opens_Window, item.Address], image is null ? -1 : icons.Images.Count - 1) { Tag = item });
        }
        // The address column is hidden by zero width unless DeveloperTools is on.
        list.Columns[3].Width = DeveloperTools ? 300 : 0;
        list.EndUpdate();
        Status(DeveloperTools ? string.Format(Strings.Status_EntriesDeveloper, list.Items.Count, current) : string.Format(Strings.Status_Entries, list.Items.Count));
    }

    /// <summary>
    /// Checks in order: an applet row with a loaded module is invoked; a row that opens here
    /// navigates unless a window was requested; anything else goes to explorer.exe with the address
    /// as its argument.
    /// </summary>
    private void Open(Item? item, bool window)
    {
        if (item is null) return;
        if (item.Applet is { } applet && cpl is not null)
        {
            cpl.Invoke(applet);
            Status(string.Format(Strings.Status_Opened, item.Name));
        }
        else if (item.OpensHere && !window) Go(item.Address);
        else
        {
            var info = new ShellNative.ShellExecuteInfo
            {
                Size = (uint)Marshal.SizeOf<ShellNative.ShellExecuteInfo>(),
                Window = Handle,
                Verb = "open",
                File = "explorer.exe",
                Parameters = item.Address,
                Show = 1,
            };
            // The result only says whether explorer.exe was launched; off Windows ShellExecuteEx
            // returns false and the failure status is shown.
            Status(ShellNative.ShellExecuteEx(ref info) ? string.Format(Strings.Cpl_OpenedInWindows, item.Name) : string.Format(Strings.Status_ViewFailed, item.Address));
        }
    }

    private void OpenCplFile()
    {
        using var dialog = new OpenFileDialog { Title = Strings.Cpl_OpenTitle, Filter = Strings.Cpl_Filter };
        // On Windows the dialog starts in the system directory; elsewhere it keeps its default.
        if (OperatingSystem.IsWindows()) dialog.InitialDirectory = Environment.SystemDirectory;
        if (dialog.ShowDialog(this) == DialogResult.OK) Go(dialog.FileName);
    }

    private void Copy(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        GridCopy.Copy(text);
        Status(Strings.Status_Copied);
    }

    /// <summary>
    /// Each row becomes Name, a tab, then Address, one row per line; a row without an Item gives an
    /// empty line.
    /// </summary>
    private void CopyList() => Copy(string.Join(Environment.NewLine, list.Items.Cast<ListViewItem>().Select(i => i.Tag is Item item ? item.Name + "\t" + item.Address : "")));

    private void Status(string text) => status.Text = text;

    /// <summary>
    /// The form owns the .cpl module and the image list; child controls are disposed by the base
    /// class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            cpl?.Dispose();
            icons.Dispose();
        }
        base.Dispose(disposing);
    }
}
