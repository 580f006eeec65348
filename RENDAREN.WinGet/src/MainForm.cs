/*
 * Main window holding one PackageView that fills it. It refuses user closing during a running
 * operation and opens any given bundle after the first show.
 */
using System.ComponentModel;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;

public class MainForm : RendarenChromeForm {
    public PackageView View => packageView;
    private PackageView packageView = null!;

    public MainForm(string? bundlePath = null) {
        InitializeComponent();
        FormClosing += (_, e) => {
            if (packageView.IsOperating && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                RendarenMessageBox.Show(this, Strings.Operation_Running, Text);
            }
        };
        if (!string.IsNullOrWhiteSpace(bundlePath))
            Shown += (_, _) => BeginInvoke(new Action(() => packageView.OpenBundle(bundlePath)));
    }

    private void InitializeComponent() {
        var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        SuspendLayout();
        packageView = new PackageView { Dock = DockStyle.Fill };
        Controls.Add(packageView);
        resources.ApplyResources(this, "$this");
        ClientSize = new Size(1100, 800);
        MinimumSize = new Size(850, 650);
        StartPosition = FormStartPosition.CenterScreen;
        ResumeLayout(false);
    }
}
