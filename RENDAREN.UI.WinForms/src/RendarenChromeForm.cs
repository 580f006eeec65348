using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// A themed RENDAREN window. It follows a <see cref="Theming.ThemeContext"/> (its owner's, or the active theme),
/// paints the theme's background picture and, once <see cref="InitializeRendarenChrome"/> runs, draws its own title bar.
/// </summary>
public class RendarenChromeForm : Form
{
    private readonly ThemeBackground background = new();
    private ThemeContext? context;
    private RendarenThemeHost? host;
    private Label? title;
    private Point? dragFrom;
    private RendarenManagementBar? managementBar;

    public ThemeContext ThemeContext => context ??= new ThemeContext(ThemeResolver.LoadActive());

    public ThemePalette Palette => ThemeContext.Current;

    /// <summary>The custom title bar, once the chrome is initialized.</summary>
    public Control? ChromeHeader { get; private set; }

    /// <summary>Raised after the palette changed (the same moment as <see cref="ThemeChanged"/>).</summary>
    public event EventHandler? PaletteChanged;

    public event EventHandler? ThemeChanged;

    protected bool HasRendarenBrandBackground => background.HasImage;

    /// <summary>Follows <paramref name="themeContext"/> from now on.</summary>
    public void UseThemeContext(ThemeContext themeContext)
    {
        ArgumentNullException.ThrowIfNull(themeContext);
        if (ReferenceEquals(context, themeContext)) return;
        var attached = host != null;
        Detach();
        context = themeContext;
        if (attached) Attach();
        else OnPaletteChanged();
    }

    public void UseTheme(ThemePalette palette) => ThemeContext.Apply(palette);

    /// <summary>Applies a palette to the window and its theme background.</summary>
    protected void SetRendarenChromeTheme(ThemePalette palette)
    {
        UseTheme(palette);
        UpdateBackground();
        Invalidate(true);
    }

    /// <summary>Paints the window's theme picture behind <paramref name="target"/>; false when there is none.</summary>
    public bool PaintRendarenChromeBackground(Control target, Graphics graphics) => background.Paint(this, target, graphics);

    /// <summary>Shows this window with the RENDAREN title bar, as a program's own window.</summary>
    public void UseStandaloneChrome() => InitializeRendarenChrome();

    /// <summary>Replaces the system frame by the themed title bar and starts theming the window.</summary>
    protected void InitializeRendarenChrome()
    {
        if (ChromeHeader != null || RendarenApplication.IsTerminal)
        {
            Attach(); // a terminal session draws the window's own title bar
            return;
        }
        FormBorderStyle = FormBorderStyle.None;
        var header = new Panel { Dock = DockStyle.Top, Height = 36, Name = "rendarenChromeHeader" };
        title = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Text = Text };
        header.Controls.Add(title);
        foreach (var (icon, action) in new (LineIcon, Action)[]
        {
            (LineIcon.Minimize, () => WindowState = FormWindowState.Minimized),
            (LineIcon.Maximize, ToggleMaximized),
            (LineIcon.Close, Close),
        })
        {
            var button = new IconButton { Icon = icon, Dock = DockStyle.Right, Width = 46, TabStop = false, Caption = icon.ToString() };
            button.Click += (_, _) => action();
            header.Controls.Add(button);
        }
        title.MouseDown += (_, e) => dragFrom = e.Button == MouseButtons.Left ? e.Location : null;
        title.MouseUp += (_, _) => dragFrom = null;
        title.MouseMove += (_, e) =>
        {
            if (dragFrom is { } from && WindowState == FormWindowState.Normal)
                Location = new Point(Location.X + e.X - from.X, Location.Y + e.Y - from.Y);
        };
        title.DoubleClick += (_, _) => ToggleMaximized();
        Controls.Add(header);
        ChromeHeader = header;
        managementBar = RendarenManagementBar.Attach(this, header);
        CopySupport.AttachTree(this);
        Attach();
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        if (ChromeHeader == null || e.Control == ChromeHeader || e.Control == managementBar) return;
        managementBar?.SendToBack(); // the title bar and the management bar dock before the content
        ChromeHeader.SendToBack();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (title != null) title.Text = Text;
    }

    protected override void OnLoad(EventArgs e)
    {
        if (context == null && RendarenThemeHost.FindContext(Owner) is { } owned) context = owned;
        DpiLayout.Fit(this, this.DeviceDpi);
        Attach();
        base.OnLoad(e);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!background.Paint(this, this, e.Graphics)) base.OnPaintBackground(e);
    }

    protected override void OnResize(EventArgs e)
    {
        background.Invalidate();
        base.OnResize(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Detach();
            background.Dispose();
        }
        base.Dispose(disposing);
    }

    private void Attach()
    {
        if (host != null) return;
        host = new RendarenThemeHost(this, ThemeContext);
        ThemeContext.Changed += ContextChanged;
        OnPaletteChanged();
    }

    private void Detach()
    {
        if (context != null) context.Changed -= ContextChanged;
        host?.Dispose();
        host = null;
    }

    private void ContextChanged(object? sender, EventArgs e)
    {
        if (IsHandleCreated && InvokeRequired) BeginInvoke(OnPaletteChanged);
        else OnPaletteChanged();
    }

    private void OnPaletteChanged()
    {
        var palette = Palette;
        UpdateBackground();
        if (ChromeHeader != null)
        {
            ChromeHeader.BackColor = HasRendarenBrandBackground && palette.BackgroundInHeaders ? Color.Transparent : palette.Header;
            ChromeHeader.ForeColor = palette.Text;
        }
        RendarenApplication.ApplyTheme(palette);
        PaletteChanged?.Invoke(this, EventArgs.Empty);
        ThemeChanged?.Invoke(this, EventArgs.Empty);
        Invalidate(true);
    }

    private void UpdateBackground() =>
        background.Set(this is RendarenDialog ? Palette.FormBackground : Palette.Background, Palette.StretchBackground);

    private void ToggleMaximized() =>
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
}

/// <summary>A themed modal dialog: a <see cref="RendarenChromeForm"/> that keeps the system frame.</summary>
public class RendarenDialog : RendarenChromeForm
{
    public RendarenDialog()
    {
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
    }
}
