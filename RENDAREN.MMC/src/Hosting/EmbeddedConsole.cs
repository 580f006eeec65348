using RENDAREN.MMC.Theming;
using RENDAREN.Theming;

namespace RENDAREN.MMC.Hosting;

/// <summary>The console window as a child form that a host (the App) places in its own tab.</summary>
public static class EmbeddedConsole
{
    private static Thread? _uiThread;

    /// <summary>
    /// Opens <paramref name="path"/> (.msc/.mmcx/.mxl) in a borderless console form; <paramref name="arguments"/>, the command line
    /// the host forwards after the file, are applied as the console's own command line applies them (<c>--trace</c>).
    /// </summary>
    public static Form Create(string path, IWin32Window? owner, string? arguments)
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) throw new InvalidOperationException(Strings.EmbeddedConsole_TheConsoleHostRequiresAnStaUiThread);
        if (Interlocked.CompareExchange(ref _uiThread, Thread.CurrentThread, null) is { } first && first != Thread.CurrentThread)
            throw new InvalidOperationException(Strings.EmbeddedConsole_SameThread);
        SnapInDiagnostics.EnableInteractiveTracingIfRequested(MountContext.ParseArguments(arguments ?? ""));
        SnapInDiagnostics.Trace($"EmbeddedConsole.Create('{path}', arguments '{arguments}')");
        var form = new MainForm(path) { TopLevel = false, FormBorderStyle = FormBorderStyle.None, Dock = DockStyle.Fill };
        form.Show();
        return form;
    }

    /// <summary>Whether the host may close the console's tab: always, the console is saved only through Save As.</summary>
    public static bool CanClose(Form form) => true;

    public static void SetSuitePalette(ThemePalette palette) => AppTheme.Context.Apply(palette);
}
