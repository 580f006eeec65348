/*
 * A read-only viewer for support package files. The toolbar button opens a file dialog and passes
 * the chosen path to LoadDiagnostic, which the host can also call directly. LoadDiagnostic loads
 * the package and shows its text preview. ApplyPalette recolours the view, the text box, the
 * notice and the button to match the current theme.
 */
using RENDAREN.Contracts;
using RENDAREN.UI.WinForms;

namespace RENDAREN.App;

internal sealed class SupportPackageView : UserControl, IRendarenView, IRendarenDiagnosticView, IPaletteAware
{
    private readonly RendarenTextBox content = new()
    {
        Name = "supportOfflineContent", Dock = DockStyle.Fill, Multiline = true,
        ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
    };
    private readonly Label notice = new()
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        Text = Strings.Support_OfflineHint,
    };
    private readonly RendarenToolbarButton open = new()
    {
        Name = "supportOpen",
        Text = Strings.Support_Open,
        AutoSize = true,
    };
    internal SupportPackageView()
    {
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
        };
        toolbar.Controls.Add(open);

        // WinForms docks controls from the last added to the first, so the toolbar and then the
        // notice stack at the top, and the fill text box is docked last into the space left over.
        Controls.Add(content);
        Controls.Add(notice);
        Controls.Add(toolbar);

        open.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = Strings.Support_Open,
                Filter = Strings.Support_Filter + " (*.cpssupport;*.zip)|*.cpssupport;*.zip",
            };
            // Cancelling the dialog leaves the current content as it is.
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Only the listed load and parse failures are caught and shown in an error dialog; any
            // other exception propagates out of the click handler.
            try
            {
                LoadDiagnostic(dlg.FileName, "");
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException
                or UnauthorizedAccessException or System.Text.Json.JsonException
                or ArgumentException)
            {
                RendarenErrorDialog.Show(this, Strings.Support_Title,
                    Strings.Support_OpenFailed, ex);
            }
        };
    }

    public void LoadDiagnostic(string path, string source)
    {
        SupportDocument document = SupportPackage.Load(path);
        content.Text = SupportPackage.Preview(document);
        // The notice goes back to the offline hint after every successful load.
        notice.Text = Strings.Support_OfflineHint;
    }

    public Control Content => this;

    /// <summary>
    /// This view never blocks closing.
    /// </summary>
    public bool CanClose() => true;

    public void ApplyPalette(RENDAREN.Theming.ThemePalette palette)
    {
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        content.BackColor = palette.Surface;
        content.ForeColor = palette.Text;
        notice.ForeColor = palette.Muted;
        PaletteControls.Apply(open, palette);
    }
}
