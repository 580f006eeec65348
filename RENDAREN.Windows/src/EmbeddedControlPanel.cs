/*
 * Owns a ControlPanelNavigation for its lifetime. Construction requires OLE on the calling thread,
 * CreateView returns a shown borderless child form filling its parent, and Dispose releases the
 * navigation.
 */
using RENDAREN.Windows.Interop;

namespace RENDAREN.Windows;

public sealed class EmbeddedControlPanel : IDisposable
{
    private readonly ControlPanelNavigation? navigation;

    public EmbeddedControlPanel()
    {
        Application.OleRequired();
        // The shell is Windows only; elsewhere the views report that they are not available.
        navigation = OperatingSystem.IsWindows() ? new() : null;
    }

    public MainForm CreateView(string? address = null)
    {
        var form = new MainForm
        {
            TopLevel = false,
            FormBorderStyle = FormBorderStyle.None,
            Dock = DockStyle.Fill,
            InitialAddress = address,
            DeveloperTools = false,
        };
        form.Show();
        return form;
    }

    public void Dispose() => navigation?.Dispose();
}
