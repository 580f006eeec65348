/*
 * Shows a dialog of installed memory modules and current memory usage. The constructor builds the
 * layout, then at run time moves the module panel into a tab next to a usage results table. Both
 * the Shown event and the refresh button start LoadAsync. LoadAsync gathers "memory" and "os"
 * information plus a Windows memory snapshot, fills four summary cards and rebuilds one card per
 * module. LayoutModules sizes those cards to the flow panel and runs again whenever that panel
 * resizes.
 */
using RENDAREN.ExternalTools;
using RENDAREN.SDK;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using System.ComponentModel;

namespace RENDAREN.MSInfo;

public class MemoryInfoForm : RendarenDialog, IPaletteAware
{
    private IContainer components = null!;
    private TableLayoutPanel layout = null!;
    private Panel hero = null!;
    private Label title = null!;
    private Label subtitle = null!;
    private TableLayoutPanel metrics = null!;
    private SummaryCard totalCard = null!;
    private SummaryCard modulesCard = null!;
    private SummaryCard speedCard = null!;
    private SummaryCard freeCard = null!;
    private TableLayoutPanel body = null!;
    private InfoCard modulesPanel = null!;
    private Label modulesTitle = null!;
    private FlowLayoutPanel modulesFlow = null!;
    /// <summary>
    /// Built when the field is initialised rather than in InitializeComponent, so it appears only
    /// once the constructor adds it to the usage tab.
    /// </summary>
    private readonly RendarenResultTable memoryUsage = new() { Name = "memoryUsageResults", Dock = DockStyle.Fill };
    private Label status = null!;
    private FlowLayoutPanel buttons = null!;
    private RendarenButton refresh = null!;
    private RendarenButton close = null!;
        public MemoryInfoForm()
        {
            InitializeComponent();
            // The designer sees only the plain layout; the tab rebuild and the event wiring run
            // only at run time.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
            RendarenTabControl workspace = new() { Dock = DockStyle.Fill };
            // The tab caption reuses the module title text that InitializeComponent has already
            // loaded from resources.
            TabPage modulesPage = new(modulesTitle.Text);
            TabPage usagePage = new(Strings.Memory_Usage);
            // The panel is detached from body before it is re-parented, and it switches from Top
            // to Fill docking. Because of that, LayoutModules skips its height adjustment at run
            // time.
            body.Controls.Remove(modulesPanel);
            modulesPanel.Dock = DockStyle.Fill;
            modulesPage.Controls.Add(modulesPanel);
            usagePage.Controls.Add(memoryUsage);
            workspace.TabPages.AddRange([modulesPage, usagePage]);
            body.Controls.Add(workspace, 0, 0);
            refresh.Click += async (_, _) => await LoadAsync();
            Shown += async (_, _) => await LoadAsync();
            modulesFlow.SizeChanged += (_, _) => LayoutModules();
        }

        private async Task LoadAsync()
        {
            // The button stays disabled for the whole load, so repeated clicks cannot start
            // overlapping reloads.
            refresh.Enabled = false;
            try
            {
                InformationResult memory = await SystemInformationCollector.CollectAsync("memory");
                InformationResult system = await SystemInformationCollector.CollectAsync("os");
                // The form may close while collection is awaited, so the method returns without
                // touching any disposed controls.
                if (IsDisposed || Disposing) return;
                // The snapshot runs off the UI thread. A Win32Exception becomes a "failed" result
                // that carries the message, so the table shows the failure; other exceptions still
                // propagate.
                DiagnosticData usage = await Task.Run(() =>
                {
                    try { return WindowsDiagnosticData.SystemMemory(); }
                    catch (System.ComponentModel.Win32Exception exception)
                    {
                        return new("system-memory", "Windows GetPerformanceInfo", "", DateTimeOffset.UtcNow, "failed", [], [], "", exception.Message);
                    }
                });
                if (IsDisposed || Disposing) return;
                RendarenDiagnosticResults.Present(memoryUsage, usage);
                // Rows that share an Object value describe one module, so the number of groups is
                // the module count.
                IGrouping<string, InformationRow>[] groups = [.. memory.Rows.GroupBy(row => row.Object)];
                string SystemValue(string property) => system.Rows.FirstOrDefault(row => row.Property == property)?.Value ?? "–";
                totalCard.Value = SystemValue(Strings.TotalPhysicalMemory);
                modulesCard.Value = groups.Length.ToString();
                // Shows the speed of the first module with a usable clock, or "–" if no module has
                // one.
                speedCard.Value = groups.Select(Clock).FirstOrDefault(value => value != "–") ?? "–";
                freeCard.Value = SystemValue(Strings.AvailablePhysicalMemory);
                modulesFlow.SuspendLayout();
                try
                {
                    // The collection is copied first, because disposing a card removes it from the
                    // Controls collection being iterated.
                    foreach (Control card in modulesFlow.Controls.Cast<Control>().ToArray()) card.Dispose();
                    var index = 1;
                    foreach (IGrouping<string, InformationRow> group in groups)
                    {
                        // The height of 170 logical units matches the row height that
                        // LayoutModules assumes.
                        var card = new InfoCard
                        {
                            Height = this.LogicalToDeviceUnits(170),
                            Margin = new Padding(0, 0, this.LogicalToDeviceUnits(10), this.LogicalToDeviceUnits(10)),
                            Padding = new Padding(this.LogicalToDeviceUnits(14))
                        };
                        RendarenMemoryModule chip = MemoryModulePresentation.Create(group);
                        chip.Dock = DockStyle.Top;
                        chip.Height = this.LogicalToDeviceUnits(78);
                        card.Controls.Add(new Label
                        {
                            Dock = DockStyle.Bottom,
                            Height = this.LogicalToDeviceUnits(62),
                            BackColor = Color.Transparent,
                            Text = $"{Strings.Module} {index++}  ·  {Value(group, Strings.Slot)}\r\n{Value(group, Strings.Manufacturer)}  {Value(group, Strings.PartNumber)}\r\n{Value(group, Strings.Capacity)}  ·  {Clock(group)}"
                        });
                        card.Controls.Add(chip);
                        modulesFlow.Controls.Add(card);
                    }
                }
                finally { modulesFlow.ResumeLayout(true); }
                // Runs after ResumeLayout so the new cards get their width straight away.
                LayoutModules();
                status.Text = string.Format(Strings.AsOf, memory.CollectedAt);
            }
            finally { if (!IsDisposed && !Disposing) refresh.Enabled = true; }
        }

        private void LayoutModules()
        {
            // Zero sizes, such as before the first layout pass, would give meaningless widths, so
            // nothing is done in that case.
            if (IsDisposed || Disposing || modulesFlow.ClientSize.Width <= 0 || body.ClientSize.Height <= 0) return;
            var spacing = this.LogicalToDeviceUnits(10);
            // Example: a flow width of 900 px at 100% scale gives width min(400, 890) = 400 and
            // columns = 900/410 = 2, so five cards need (5+1)/2 = 3 rows.
            int width = Math.Max(1, Math.Min(this.LogicalToDeviceUnits(400), modulesFlow.ClientSize.Width - spacing));
            foreach (Control card in modulesFlow.Controls) card.Width = width;
            int columns = Math.Max(1, modulesFlow.ClientSize.Width / (width + spacing));
            int rows = Math.Max(1, (modulesFlow.Controls.Count + columns - 1) / columns);
            if (modulesPanel.Dock != DockStyle.Fill)
                modulesPanel.Height = Math.Min(body.ClientSize.Height, modulesPanel.Padding.Vertical + rows * (this.LogicalToDeviceUnits(170) + spacing));
        }

        /// <summary>
        /// Returns the first matching row value in the module's group, or "–" if there is none.
        /// </summary>
        private static string Value(IGrouping<string, InformationRow> group, string property) => group.FirstOrDefault(row => row.Property == property)?.Value ?? "–";

        private static string Clock(IGrouping<string, InformationRow> group)
        {
            string configured = Value(group, Strings.ConfiguredSpeedMTS);
            if (!long.TryParse(configured, out long value) || value <= 0)
                configured = Value(group, Strings.SpeedMTS);
            // The configured speed is used if it is a positive integer; otherwise the rated speed
            // is tried. For example, configured "0" and rated "3200" give "3200 MT/s", while two
            // non-numeric values give "–".
            return long.TryParse(configured, out value) && value > 0 ? $"{configured} MT/s" : "–";
        }

        public void ApplyPalette(ThemePalette palette)
        {
            BackColor = layout.BackColor = hero.BackColor = metrics.BackColor = body.BackColor = buttons.BackColor = palette.Surface;
            ForeColor = palette.Text;
            modulesPanel.BackColor = modulesFlow.BackColor = palette.Surface; modulesPanel.ForeColor = modulesTitle.ForeColor = title.ForeColor = palette.Text;
            status.ForeColor = subtitle.ForeColor = palette.Muted;
            // The results table applies the palette to its own content.
            memoryUsage.ApplyPalette(palette);
        }

        protected override void Dispose(bool disposing) { if (disposing) components?.Dispose(); base.Dispose(disposing); }

        /// <summary>
        /// Layout stays suspended until every control is set up. Resources applied at the end can
        /// set text on the controls named by their keys, such as the empty card captions.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MemoryInfoForm));
            components = new Container();
            layout = new TableLayoutPanel();
            hero = new Panel();
            title = new Label();
            subtitle = new Label();
            metrics = new TableLayoutPanel();
            totalCard = new SummaryCard();
            modulesCard = new SummaryCard();
            speedCard = new SummaryCard();
            freeCard = new SummaryCard();
            body = new TableLayoutPanel();
            modulesPanel = new InfoCard();
            modulesTitle = new Label();
            modulesFlow = new FlowLayoutPanel();
            status = new Label();
            buttons = new FlowLayoutPanel();
            refresh = new RendarenButton();
            close = new RendarenButton();
            layout.SuspendLayout();
            hero.SuspendLayout();
            metrics.SuspendLayout();
            body.SuspendLayout();
            modulesPanel.SuspendLayout();
            buttons.SuspendLayout();
            SuspendLayout();
            layout.ColumnCount = 1;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(hero, 0, 0);
            layout.Controls.Add(metrics, 0, 1);
            layout.Controls.Add(body, 0, 2);
            layout.Controls.Add(status, 0, 3);
            layout.Controls.Add(buttons, 0, 4);
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(20);
            layout.RowCount = 5;
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            hero.Controls.Add(subtitle);
            hero.Controls.Add(title);
            hero.Dock = DockStyle.Fill;
            title.AutoSize = true;
            title.Font = new System.Drawing.Font("Segoe UI Semibold", 18F);
            title.Location = new System.Drawing.Point(2, 4);
            subtitle.AutoSize = true;
            subtitle.Location = new System.Drawing.Point(5, 48);
            metrics.ColumnCount = 4;
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            metrics.Controls.Add(totalCard, 0, 0);
            metrics.Controls.Add(modulesCard, 1, 0);
            metrics.Controls.Add(speedCard, 2, 0);
            metrics.Controls.Add(freeCard, 3, 0);
            metrics.Dock = DockStyle.Fill;
            ConfigureCard(totalCard, "", LineIcon.Memory);
            ConfigureCard(modulesCard, "", LineIcon.Memory);
            ConfigureCard(speedCard, "", LineIcon.DiskSpeed);
            ConfigureCard(freeCard, "", LineIcon.Memory);
            body.ColumnCount = 1;
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.Controls.Add(modulesPanel, 0, 0);
            body.Dock = DockStyle.Fill;
            body.RowCount = 1;
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            modulesPanel.Controls.Add(modulesFlow);
            modulesPanel.Controls.Add(modulesTitle);
            modulesPanel.Dock = DockStyle.Top;
            modulesPanel.Padding = new Padding(16, 42, 16, 12);
            modulesTitle.AutoSize = true;
            modulesTitle.BackColor = Color.Transparent;
            modulesTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 11F);
            modulesTitle.Location = new Point(16, 13);
            modulesFlow.AutoScroll = true;
            modulesFlow.Dock = DockStyle.Fill;
            modulesFlow.WrapContents = true;
            status.Dock = DockStyle.Fill;
            buttons.Controls.Add(close);
            buttons.Controls.Add(refresh);
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            refresh.AutoSize = true;
            close.AutoSize = true;
            close.DialogResult = DialogResult.Cancel;
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = close;
            ClientSize = new Size(820, 520);
            Controls.Add(layout);
            MinimumSize = new Size(720, 520);
            Name = "MemoryInfoForm";
            StartPosition = FormStartPosition.CenterParent;
            resources.ApplyResources(close, "close");
            resources.ApplyResources(freeCard, "freeCard");
            resources.ApplyResources(modulesCard, "modulesCard");
            resources.ApplyResources(modulesTitle, "modulesTitle");
            resources.ApplyResources(refresh, "refresh");
            resources.ApplyResources(speedCard, "speedCard");
            resources.ApplyResources(subtitle, "subtitle");
            resources.ApplyResources(title, "title");
            resources.ApplyResources(totalCard, "totalCard");
            resources.ApplyResources(this, "$this");
            layout.ResumeLayout(false);
            hero.ResumeLayout(false);
            hero.PerformLayout();
            metrics.ResumeLayout(false);
            body.ResumeLayout(false);
            modulesPanel.ResumeLayout(false);
            modulesPanel.PerformLayout();
            buttons.ResumeLayout(false);
            buttons.PerformLayout();
            ResumeLayout(false);
        }

        /// <summary>
        /// Makes a metric card fill its table cell, with a margin on the right and bottom only.
        /// </summary>
        private static void ConfigureCard(SummaryCard card, string caption, LineIcon icon)
        {
            card.Caption = caption;
            card.Dock = DockStyle.Fill;
            card.Icon = icon;
            card.Margin = new Padding(0, 0, 8, 8);
        }
}
