/*
 * Main window: a banner holding a title and subtitle sits above a report view that fills the rest
 * of the client area. Report loading is forwarded to the view, and palette changes recolor only
 * the banner.
 */
using RENDAREN.UI.WinForms;
using RENDAREN.Theming;

namespace RENDAREN.MSInfo;

public class MainForm : RendarenChromeForm, IPaletteAware
{
    private System.ComponentModel.IContainer components = null!;
    private SystemInfoView information = null!;
    private Panel banner = null!;
    private Label title = null!;
    private Label subtitle = null!;
        public MainForm()
        {
            InitializeComponent();
        }
        public void LoadReport(string path) => information.LoadReport(path);
        public void ApplyPalette(ThemePalette palette)
        {
            banner.BackColor = palette.Header;
            banner.ForeColor = palette.Text;
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing) components?.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The fill view is added before the banner. WinForms docks later-added controls first, so
        /// the top banner claims its strip and the view takes the remaining space.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.components = new System.ComponentModel.Container();
            this.information = new RENDAREN.MSInfo.SystemInfoView();
            this.banner = new System.Windows.Forms.Panel();
            this.title = new System.Windows.Forms.Label();
            this.subtitle = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.banner.SuspendLayout();
            this.banner.Dock = System.Windows.Forms.DockStyle.Top;
            this.banner.Size = new System.Drawing.Size(1150, 100);
            this.banner.Padding = new System.Windows.Forms.Padding(24, 12, 24, 12);
            this.title.Font = new System.Drawing.Font("Segoe UI Semibold", 23F);
            this.title.Location = new System.Drawing.Point(24, 12);
            this.title.Size = new System.Drawing.Size(700, 42);
            this.subtitle.Location = new System.Drawing.Point(27, 60);
            this.subtitle.Size = new System.Drawing.Size(780, 24);
            this.banner.Controls.Add(this.title);
            this.banner.Controls.Add(this.subtitle);
            this.information.Dock = System.Windows.Forms.DockStyle.Fill;
            this.information.Padding = new System.Windows.Forms.Padding(16);
            this.Controls.Add(this.information);
            this.Controls.Add(this.banner);
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font("Segoe UI", 10F);
            this.ClientSize = new System.Drawing.Size(1150, 800);
            this.MinimumSize = new System.Drawing.Size(980, 640);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            resources.ApplyResources(this.subtitle, "subtitle");
            resources.ApplyResources(this.title, "title");
            resources.ApplyResources(this, "$this");
            this.banner.ResumeLayout(false);
            this.ResumeLayout(false);
        }
}
