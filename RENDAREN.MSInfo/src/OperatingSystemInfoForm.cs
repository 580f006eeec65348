/*
 * Builds a WinForms dialog that gathers operating system details through
 * SystemInformationCollector and shows them in a header, four summary cards, a Windows display and
 * two fact lists. The constructor runs LoadAsync when the form is shown and again on each refresh
 * click. Each field is read from the collected rows by its property name through Value.
 * ApplyPalette recolors the surfaces, text and cards from a theme palette. InitializeComponent
 * builds the layout, lets ConfigureCard and ConfigureSection set up the cards and sections, and
 * then applies localized resources.
 */
namespace RENDAREN.MSInfo;

using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

/// <summary>Operating System information rendered in the unified dialog shell.</summary>
public class OperatingSystemInfoForm : RendarenDialog, IPaletteAware
{
    IContainer? components;
    TableLayoutPanel layout = null!;
    Panel hero = null!;
    Label title = null!, subtitle = null!;
    RendarenWindowsDisplay windowsDisplay = null!;
    TableLayoutPanel metrics = null!;
    SummaryCard versionCard = null!, buildCard = null!, archCard = null!, uptimeCard = null!;
    TableLayoutPanel body = null!;
    InfoCard systemPanel = null!, memoryPanel = null!;
    Label systemTitle = null!, memoryTitle = null!;
    RendarenFactList systemFacts = null!, memoryFacts = null!;
    Label status = null!;
    FlowLayoutPanel buttons = null!;
    RendarenButton refresh = null!, close = null!;

    public OperatingSystemInfoForm() {
        InitializeComponent();
        // At design time the form is only laid out, so no collection is ever started from the
        // designer.
        if (LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        refresh.Click += async (_, _) => await LoadAsync();
        Shown += async (_, _) => await LoadAsync();
    }

    async System.Threading.Tasks.Task LoadAsync() {
        // Disabling refresh stops a second click from starting an overlapping collection, and the
        // finally block turns it back on even when collection throws.
        refresh.Enabled = false;
        try {
            var result = await SystemInformationCollector.CollectAsync("os");
            // The form can be closed while the collector is awaited, so the method stops before it
            // touches any controls.
            if (IsDisposed || Disposing) return;
            subtitle.Text = Value(result, Strings.Name);
            windowsDisplay.Text = Value(result, Strings.Name);
            windowsDisplay.DeviceName = Value(result, Strings.ComputerName);
            // The architecture and build values are joined with the localized build label, for
            // example "x64  ·  Build 19045".
            windowsDisplay.Detail = $"{Value(result, Strings.Architecture)}  ·  {Strings.Build} {Value(result, Strings.Build)}";
            versionCard.Value = Value(result, Strings.Version);
            buildCard.Value = Value(result, Strings.Build);
            archCard.Value = Value(result, Strings.Architecture);
            // The uptime card holds the last boot value as returned, not a computed duration.
            uptimeCard.Value = Value(result, Strings.LastBoot);
            systemFacts.SetFacts([
                new(Strings.Manufacturer, Value(result, Strings.Manufacturer)),
                new(Strings.Architecture, Value(result, Strings.Architecture)),
                new(Strings.Installed, Value(result, Strings.InstalledOn)),
                new(Strings.BootDevice, Value(result, Strings.BootDevice))]);
            memoryFacts.SetFacts([
                new(Strings.TotalRAM, Value(result, Strings.TotalPhysicalMemory)),
                new(Strings.FreeRAM, Value(result, Strings.AvailablePhysicalMemory)),
                new(Strings.TotalVirtual, Value(result, Strings.TotalVirtualMemory)),
                new(Strings.FreeVirtual, Value(result, Strings.AvailableVirtualMemory)),
                new(Strings.PageFile, Value(result, Strings.PageFileSpace))]);
            status.Text = string.Format(Strings.AsOf, result.CollectedAt);
        } finally { if (!IsDisposed && !Disposing) refresh.Enabled = true; }
    }

    public void ApplyPalette(ThemePalette palette) {
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        layout.BackColor = hero.BackColor = metrics.BackColor = body.BackColor = buttons.BackColor = palette.Surface;
        title.ForeColor = systemTitle.ForeColor = memoryTitle.ForeColor = palette.Text;
        subtitle.ForeColor = status.ForeColor = palette.Muted;
        systemFacts.BackColor = memoryFacts.BackColor = palette.Surface;
        foreach (InfoCard card in new[] { systemPanel, memoryPanel }) { card.BackColor = palette.Surface; card.ForeColor = palette.Text; }
    }

    protected override void Dispose(bool disposing) {
        if (disposing) components?.Dispose();
        base.Dispose(disposing);
    }

    void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(OperatingSystemInfoForm));
        layout = new TableLayoutPanel();
        hero = new Panel();
        windowsDisplay = new RendarenWindowsDisplay();
        subtitle = new Label();
        title = new Label();
        metrics = new TableLayoutPanel();
        versionCard = new SummaryCard();
        buildCard = new SummaryCard();
        archCard = new SummaryCard();
        uptimeCard = new SummaryCard();
        body = new TableLayoutPanel();
        systemPanel = new InfoCard();
        memoryPanel = new InfoCard();
        status = new Label();
        buttons = new FlowLayoutPanel();
        close = new RendarenButton();
        refresh = new RendarenButton();
        systemTitle = new Label();
        memoryTitle = new Label();
        systemFacts = new RendarenFactList();
        memoryFacts = new RendarenFactList();
        layout.SuspendLayout();
        hero.SuspendLayout();
        metrics.SuspendLayout();
        body.SuspendLayout();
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
        layout.Location = new Point(0, 0);
        layout.Name = "layout";
        layout.Padding = new Padding(20);
        layout.RowCount = 5;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        layout.Size = new Size(820, 480);
        layout.TabIndex = 0;
        hero.Controls.Add(subtitle);
        hero.Controls.Add(title);
        hero.Dock = DockStyle.Fill;
        hero.Location = new Point(23, 23);
        hero.Name = "hero";
        hero.Size = new Size(854, 72);
        hero.TabIndex = 0;
        subtitle.AutoSize = true;
        subtitle.Location = new Point(5, 48);
        subtitle.Name = "subtitle";
        subtitle.Size = new Size(0, 15);
        subtitle.TabIndex = 1;
        title.AutoSize = true;
        title.Font = new Font("Segoe UI Semibold", 18F);
        title.Location = new Point(2, 4);
        title.Name = "title";
        title.Size = new Size(145, 41);
        title.TabIndex = 2;
        metrics.ColumnCount = 4;
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        metrics.Controls.Add(versionCard, 0, 0);
        metrics.Controls.Add(buildCard, 1, 0);
        metrics.Controls.Add(archCard, 2, 0);
        metrics.Controls.Add(uptimeCard, 3, 0);
        metrics.Dock = DockStyle.Fill;
        metrics.Location = new Point(23, 101);
        metrics.Name = "metrics";
        metrics.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
        metrics.Size = new Size(854, 106);
        metrics.TabIndex = 1;
        versionCard.Location = new Point(3, 3);
        versionCard.Name = "versionCard";
        versionCard.Size = new Size(0, 0);
        versionCard.TabIndex = 0;
        buildCard.Location = new Point(216, 3);
        buildCard.Name = "buildCard";
        buildCard.Size = new Size(0, 0);
        buildCard.TabIndex = 1;
        archCard.Location = new Point(429, 3);
        archCard.Name = "archCard";
        archCard.Size = new Size(0, 0);
        archCard.TabIndex = 2;
        uptimeCard.Location = new Point(642, 3);
        uptimeCard.Name = "uptimeCard";
        uptimeCard.Size = new Size(0, 0);
        uptimeCard.TabIndex = 3;
        body.ColumnCount = 2;
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42F));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58F));
        body.Controls.Add(windowsDisplay, 0, 0);
        body.SetRowSpan(windowsDisplay, 3);
        body.Controls.Add(systemPanel, 1, 0);
        body.Controls.Add(memoryPanel, 1, 2);
        windowsDisplay.Dock = DockStyle.Fill;
        windowsDisplay.Margin = new Padding(0, 0, 16, 0);
        windowsDisplay.Name = "windowsDisplay";
        body.Dock = DockStyle.Fill;
        body.Location = new Point(23, 213);
        body.Name = "body";
        body.RowCount = 3;
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 10F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
        body.Size = new Size(854, 278);
        body.TabIndex = 2;
        systemPanel.Location = new Point(0, 0);
        systemPanel.Margin = Padding.Empty;
        systemPanel.Name = "systemPanel";
        systemPanel.Padding = new Padding(16);
        systemPanel.Size = new Size(200, 100);
        systemPanel.TabIndex = 0;
        memoryPanel.Location = new Point(498, 3);
        memoryPanel.Name = "memoryPanel";
        memoryPanel.Margin = Padding.Empty;
        memoryPanel.Padding = new Padding(16);
        memoryPanel.Size = new Size(200, 100);
        memoryPanel.TabIndex = 1;
        status.Dock = DockStyle.Fill;
        status.Location = new Point(23, 494);
        status.Name = "status";
        status.Size = new Size(854, 26);
        status.TabIndex = 3;
        buttons.Controls.Add(close);
        buttons.Controls.Add(refresh);
        buttons.Dock = DockStyle.Fill;
        buttons.FlowDirection = FlowDirection.RightToLeft;
        buttons.Location = new Point(23, 523);
        buttons.Name = "buttons";
        buttons.Size = new Size(854, 34);
        buttons.TabIndex = 4;
        buttons.WrapContents = false;
        close.AutoSize = true;
        close.DialogResult = DialogResult.Cancel;
        close.Location = new Point(776, 3);
        close.Name = "close";
        close.Size = new Size(75, 25);
        close.TabIndex = 0;
        refresh.AutoSize = true;
        refresh.Location = new Point(685, 3);
        refresh.Name = "refresh";
        refresh.Size = new Size(85, 25);
        refresh.TabIndex = 1;
        systemTitle.Location = new Point(0, 0);
        systemTitle.Name = "systemTitle";
        systemTitle.Size = new Size(100, 23);
        systemTitle.TabIndex = 0;
        memoryTitle.Location = new Point(0, 0);
        memoryTitle.Name = "memoryTitle";
        memoryTitle.Size = new Size(100, 23);
        memoryTitle.TabIndex = 0;
        systemFacts.Location = new Point(0, 0);
        systemFacts.Name = "systemFacts";
        systemFacts.Size = new Size(200, 100);
        systemFacts.TabIndex = 0;
        memoryFacts.Location = new Point(0, 0);
        memoryFacts.Name = "memoryFacts";
        memoryFacts.Size = new Size(200, 100);
        memoryFacts.TabIndex = 0;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = close;
        ClientSize = new Size(920, 700);
        Controls.Add(layout);
        MinimumSize = new Size(900, 690);
        Name = "OperatingSystemInfoForm";
        StartPosition = FormStartPosition.CenterParent;
        ConfigureCard(versionCard, "", LineIcon.Info);
        ConfigureCard(buildCard, "", LineIcon.Info);
        ConfigureCard(archCard, "", LineIcon.OperatingSystem);
        ConfigureCard(uptimeCard, "", LineIcon.History);
        ConfigureSection(systemPanel, systemTitle, systemFacts, "");
        ConfigureSection(memoryPanel, memoryTitle, memoryFacts, "");
        resources.ApplyResources(versionCard, "versionCard");
        resources.ApplyResources(buildCard, "buildCard");
        resources.ApplyResources(archCard, "archCard");
        resources.ApplyResources(uptimeCard, "uptimeCard");
        resources.ApplyResources(systemTitle, "systemTitle");
        resources.ApplyResources(memoryTitle, "memoryTitle");
        resources.ApplyResources(close, "close");
        resources.ApplyResources(refresh, "refresh");
        resources.ApplyResources(title, "title");
        resources.ApplyResources(this, "$this");
        layout.ResumeLayout(false);
        hero.ResumeLayout(false);
        hero.PerformLayout();
        metrics.ResumeLayout(false);
        body.ResumeLayout(false);
        buttons.ResumeLayout(false);
        buttons.PerformLayout();
        ResumeLayout(false);
    }

    static void ConfigureCard(SummaryCard card, string caption, LineIcon icon) { card.Caption = caption; card.Dock = DockStyle.Fill; card.Icon = icon; card.Margin = new Padding(0, 0, 8, 8); }
    /// <summary>
    /// The top padding of 42 reserves a band above the Fill-docked list for the heading placed at y
    /// 13. BringToFront keeps that heading drawn above the list.
    /// </summary>
    static void ConfigureSection(InfoCard card, Label heading, RendarenFactList flow, string text) {
        card.Controls.Add(flow);
        card.Controls.Add(heading);
        card.Dock = DockStyle.Fill;
        card.Padding = new Padding(16, 42, 16, 12);
        heading.AutoSize = true;
        heading.BackColor = Color.Transparent;
        heading.Font = new Font("Segoe UI Semibold", 11f);
        heading.Location = new Point(16, 13);
        heading.Text = text;
        flow.Dock = DockStyle.Fill;
        heading.BringToFront();
    }

    /// <summary>
    /// The first row whose property name matches exactly wins. A missing row or a null value shows
    /// as an en dash, so every card and fact has text.
    /// </summary>
    static string Value(InformationResult result, string property) => result.Rows.FirstOrDefault(row => row.Property == property)?.Value ?? "–";
}
