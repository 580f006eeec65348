using System.ComponentModel;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Admin;

/// <summary>
/// The main window hosting the diagnostic information.
/// </summary>
public class MainForm : RendarenChromeForm
{
    private AdminView information;

    /// <summary>
    /// Preselects a check. Unknown identifiers are caught by the separate
    /// parameter evaluation; nothing is redirected here.
    /// </summary>
    public void SelectRecipe(string id)
        => information.SelectRecipe(id);

    public MainForm()
    {
        InitializeComponent();
        InitializeRendarenChrome();
    }

    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(MainForm));
        information = new AdminView();
        SuspendLayout();
        information.Dock = DockStyle.Fill;
        Controls.Add(information);
        resources.ApplyResources(this, "$this");
        ClientSize = new System.Drawing.Size(1100, 800);
        MinimumSize = new System.Drawing.Size(850, 650);
        StartPosition = FormStartPosition.CenterScreen;
        ResumeLayout(false);
    }
}
