/*
 * Builds the system-information view's controls: a toolbar, a search row, a split with a category
 * tree beside a value grid topped by three summary cards and a related-links strip, a diagnostics
 * box and a status line. The handlers route toolbar clicks, card clicks and Ctrl+C to the view's
 * load, report, export, copy and print methods. Search edits and the all-categories checkbox only
 * restart a debounce timer, whose tick then searches or redisplays. Refresh drops cached state
 * before rebuilding the tree and reloading.
 */
using RENDAREN.ExternalTools.Localization;
using RENDAREN.ExternalTools.SystemInformation;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

public partial class SystemInfoView : UserControl, IPaletteAware
{
    private static readonly RelatedTopic DeviceManager = new RelatedTopic(Strings.DeviceManager, "devices", "devmgmt.msc");
    private static readonly RelatedTopic TaskManager = new RelatedTopic("Task-Manager", "task-manager", "taskmgr.exe");
    private static readonly RelatedTopic Services = new RelatedTopic(Strings.Services, "services", "services.msc");

    /// <summary>
    /// Layout is suspended and the grid and split are put into BeginInit before any setup, then
    /// resumed at the end, so the tree is laid out once rather than after every property change.
    /// The diagnostics row starts at an absolute height of 0, which hides it.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SystemInfoView));
        components = new System.ComponentModel.Container();
        layout = new System.Windows.Forms.TableLayoutPanel();
        toolbar = new System.Windows.Forms.FlowLayoutPanel();
        backButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        forwardButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        refreshButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        openButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        saveButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        exportButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        copyButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        printButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        cancelButton = new RENDAREN.UI.WinForms.RendarenToolbarButton();
        searchPanel = new System.Windows.Forms.TableLayoutPanel();
        heading = new System.Windows.Forms.Label();
        search = new System.Windows.Forms.TextBox();
        allCategories = new System.Windows.Forms.CheckBox();
        split = new System.Windows.Forms.SplitContainer();
        categories = new System.Windows.Forms.TreeView();
        values = new System.Windows.Forms.DataGridView();
        overview = new System.Windows.Forms.TableLayoutPanel();
        windowsCard = new SummaryCard();
        processorCard = new SummaryCard();
        memoryCard = new SummaryCard();
        related = new System.Windows.Forms.FlowLayoutPanel();
        diagnostics = new System.Windows.Forms.TextBox();
        status = new System.Windows.Forms.Label();
        layout.SuspendLayout();
        toolbar.SuspendLayout();
        searchPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)split).BeginInit();
        split.Panel1.SuspendLayout();
        split.Panel2.SuspendLayout();
        split.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)values).BeginInit();
        overview.SuspendLayout();
        SuspendLayout();
        //
        // layout
        //
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(searchPanel, 0, 1);
        layout.Controls.Add(split, 0, 2);
        layout.Controls.Add(diagnostics, 0, 3);
        layout.Controls.Add(status, 0, 4);
        layout.Dock = System.Windows.Forms.DockStyle.Fill;
        layout.Location = new System.Drawing.Point(0, 0);
        layout.Name = "layout";
        layout.RowCount = 5;
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 0F));
        layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 30F));
        layout.Size = new System.Drawing.Size(1100, 700);
        layout.TabIndex = 0;
        //
        // toolbar
        //
        toolbar.Controls.Add(backButton);
        toolbar.Controls.Add(forwardButton);
        toolbar.Controls.Add(refreshButton);
        toolbar.Controls.Add(openButton);
        toolbar.Controls.Add(saveButton);
        toolbar.Controls.Add(exportButton);
        toolbar.Controls.Add(copyButton);
        toolbar.Controls.Add(printButton);
        toolbar.Controls.Add(cancelButton);
        toolbar.Dock = System.Windows.Forms.DockStyle.Fill;
        toolbar.AutoSize = true;
        toolbar.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        toolbar.Location = new System.Drawing.Point(3, 3);
        toolbar.Name = "toolbar";
        toolbar.Size = new System.Drawing.Size(1094, 38);
        toolbar.TabIndex = 0;
        toolbar.WrapContents = true;
        //
        // backButton
        //
        backButton.Enabled = false;
        backButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        backButton.Icon = RENDAREN.UI.WinForms.LineIcon.ArrowLeft;
        backButton.Location = new System.Drawing.Point(3, 3);
        backButton.Name = "backButton";
        backButton.Size = new System.Drawing.Size(38, 23);
        backButton.TabIndex = 0;
        //
        // forwardButton
        //
        forwardButton.Enabled = false;
        forwardButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        forwardButton.Icon = RENDAREN.UI.WinForms.LineIcon.ArrowRight;
        forwardButton.Location = new System.Drawing.Point(47, 3);
        forwardButton.Margin = new System.Windows.Forms.Padding(3, 3, 14, 3);
        forwardButton.Name = "forwardButton";
        forwardButton.Size = new System.Drawing.Size(38, 23);
        forwardButton.TabIndex = 1;
        //
        // refreshButton
        //
        refreshButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        refreshButton.Location = new System.Drawing.Point(102, 3);
        refreshButton.Name = "refreshButton";
        refreshButton.Size = new System.Drawing.Size(108, 23);
        refreshButton.TabIndex = 2;
        //
        // openButton
        //
        openButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        openButton.Location = new System.Drawing.Point(216, 3);
        openButton.Name = "openButton";
        openButton.Size = new System.Drawing.Size(86, 23);
        openButton.TabIndex = 3;
        //
        // saveButton
        //
        saveButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        saveButton.Location = new System.Drawing.Point(308, 3);
        saveButton.Name = "saveButton";
        saveButton.Size = new System.Drawing.Size(102, 23);
        saveButton.TabIndex = 4;
        //
        // exportButton
        //
        exportButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        exportButton.Location = new System.Drawing.Point(416, 3);
        exportButton.Name = "exportButton";
        exportButton.Size = new System.Drawing.Size(110, 23);
        exportButton.TabIndex = 5;
        //
        // copyButton
        //
        copyButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        copyButton.Location = new System.Drawing.Point(532, 3);
        copyButton.Name = "copyButton";
        copyButton.Size = new System.Drawing.Size(82, 23);
        copyButton.TabIndex = 6;
        //
        // printButton
        //
        printButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        printButton.Location = new System.Drawing.Point(620, 3);
        printButton.Name = "printButton";
        printButton.Size = new System.Drawing.Size(88, 23);
        printButton.TabIndex = 7;
        //
        // cancelButton
        //
        cancelButton.Enabled = false;
        cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
        cancelButton.Location = new System.Drawing.Point(714, 3);
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new System.Drawing.Size(92, 23);
        cancelButton.TabIndex = 8;
        //
        // searchPanel
        //
        searchPanel.ColumnCount = 3;
        searchPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
        searchPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 60F));
        searchPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 165F));
        searchPanel.Controls.Add(heading, 0, 0);
        searchPanel.Controls.Add(search, 1, 0);
        searchPanel.Controls.Add(allCategories, 2, 0);
        searchPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        searchPanel.Location = new System.Drawing.Point(3, 47);
        searchPanel.Name = "searchPanel";
        searchPanel.RowCount = 1;
        searchPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
        searchPanel.Size = new System.Drawing.Size(1094, 34);
        searchPanel.TabIndex = 1;
        //
        // heading
        //
        heading.Dock = System.Windows.Forms.DockStyle.Fill;
        heading.Font = new System.Drawing.Font("Segoe UI Semibold", 12F);
        heading.Location = new System.Drawing.Point(3, 0);
        heading.Name = "heading";
        heading.Size = new System.Drawing.Size(365, 34);
        heading.TabIndex = 0;
        heading.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // search
        //
        search.Dock = System.Windows.Forms.DockStyle.Fill;
        search.Location = new System.Drawing.Point(375, 6);
        search.Margin = new System.Windows.Forms.Padding(4, 6, 10, 4);
        search.Name = "search";
        search.Size = new System.Drawing.Size(543, 25);
        search.TabIndex = 1;
        //
        // allCategories
        //
        allCategories.Dock = System.Windows.Forms.DockStyle.Fill;
        allCategories.Location = new System.Drawing.Point(931, 3);
        allCategories.Name = "allCategories";
        allCategories.Size = new System.Drawing.Size(160, 28);
        allCategories.TabIndex = 2;
        //
        // split
        //
        split.Dock = System.Windows.Forms.DockStyle.Fill;
        split.Location = new System.Drawing.Point(3, 87);
        split.Name = "split";
        split.Panel1.Controls.Add(categories);
        split.Panel1MinSize = 180;
        split.Panel2.Controls.Add(values);
        split.Panel2.Controls.Add(overview);
        split.Panel2.Controls.Add(related);
        split.Panel2MinSize = 300;
        split.Size = new System.Drawing.Size(1094, 580);
        split.SplitterDistance = 268;
        split.TabIndex = 2;
        //
        // categories
        //
        categories.BorderStyle = System.Windows.Forms.BorderStyle.None;
        categories.Dock = System.Windows.Forms.DockStyle.Fill;
        categories.FullRowSelect = true;
        categories.HideSelection = false;
        categories.ItemHeight = 28;
        categories.Location = new System.Drawing.Point(0, 0);
        categories.Name = "categories";
        categories.ShowLines = false;
        categories.Size = new System.Drawing.Size(268, 580);
        categories.TabIndex = 0;
        //
        // values
        //
        values.AllowUserToAddRows = false;
        values.AllowUserToDeleteRows = false;
        values.AllowUserToOrderColumns = true;
        values.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
        values.BorderStyle = System.Windows.Forms.BorderStyle.None;
        values.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal;
        values.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
        values.Dock = System.Windows.Forms.DockStyle.Fill;
        values.Location = new System.Drawing.Point(0, 130);
        values.Name = "values";
        values.ReadOnly = true;
        values.RowHeadersVisible = false;
        values.RowTemplate.Height = 27;
        values.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        values.Size = new System.Drawing.Size(822, 450);
        values.TabIndex = 0;
        //
        // overview
        //
        overview.ColumnCount = 3;
        overview.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
        overview.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
        overview.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 33.33333F));
        overview.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        windowsCard.Name = "windowsCard";
        windowsCard.Cursor = System.Windows.Forms.Cursors.Hand;
        windowsCard.Icon = RENDAREN.UI.WinForms.LineIcon.Windows;
        windowsCard.Dock = System.Windows.Forms.DockStyle.Fill;
        windowsCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
        processorCard.Name = "processorCard";
        processorCard.Icon = RENDAREN.UI.WinForms.LineIcon.Processor;
        processorCard.Dock = System.Windows.Forms.DockStyle.Fill;
        processorCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
        processorCard.Cursor = System.Windows.Forms.Cursors.Hand;
        memoryCard.Name = "memoryCard";
        memoryCard.Cursor = System.Windows.Forms.Cursors.Hand;
        memoryCard.Icon = RENDAREN.UI.WinForms.LineIcon.Memory;
        memoryCard.Dock = System.Windows.Forms.DockStyle.Fill;
        memoryCard.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
        overview.Controls.Add(windowsCard, 0, 0);
        overview.Controls.Add(processorCard, 1, 0);
        overview.Controls.Add(memoryCard, 2, 0);
        overview.Dock = System.Windows.Forms.DockStyle.Top;
        overview.Location = new System.Drawing.Point(0, 32);
        overview.Name = "overview";
        overview.Padding = new System.Windows.Forms.Padding(4);
        overview.RowCount = 1;
        overview.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        overview.Size = new System.Drawing.Size(822, 98);
        overview.TabIndex = 1;
        //
        // windowsCard
        //
        windowsCard.Dock = System.Windows.Forms.DockStyle.Fill;
        windowsCard.Location = new System.Drawing.Point(4, 4);
        windowsCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
        windowsCard.Name = "windowsCard";
        windowsCard.Size = new System.Drawing.Size(263, 86);
        windowsCard.TabIndex = 0;
        //
        // processorCard
        //
        processorCard.Dock = System.Windows.Forms.DockStyle.Fill;
        processorCard.Icon = RENDAREN.UI.WinForms.LineIcon.Processor;
        processorCard.Location = new System.Drawing.Point(275, 4);
        processorCard.Margin = new System.Windows.Forms.Padding(0, 0, 8, 4);
        processorCard.Name = "processorCard";
        processorCard.Size = new System.Drawing.Size(263, 86);
        processorCard.TabIndex = 1;
        //
        // memoryCard
        //
        memoryCard.Dock = System.Windows.Forms.DockStyle.Fill;
        memoryCard.Icon = RENDAREN.UI.WinForms.LineIcon.Memory;
        memoryCard.Location = new System.Drawing.Point(546, 4);
        memoryCard.Margin = new System.Windows.Forms.Padding(0, 0, 0, 4);
        memoryCard.Name = "memoryCard";
        memoryCard.Size = new System.Drawing.Size(272, 86);
        memoryCard.TabIndex = 2;
        //
        // related
        //
        related.Dock = System.Windows.Forms.DockStyle.Top;
        related.AutoSize = true;
        related.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        related.Location = new System.Drawing.Point(0, 0);
        related.Name = "related";
        related.Padding = new System.Windows.Forms.Padding(2, 6, 0, 0);
        related.Size = new System.Drawing.Size(822, 32);
        related.TabIndex = 2;
        related.Visible = false;
        related.WrapContents = true;
        //
        // diagnostics
        //
        diagnostics.BorderStyle = System.Windows.Forms.BorderStyle.None;
        diagnostics.Dock = System.Windows.Forms.DockStyle.Fill;
        diagnostics.Location = new System.Drawing.Point(3, 673);
        diagnostics.Multiline = true;
        diagnostics.Name = "diagnostics";
        diagnostics.ReadOnly = true;
        diagnostics.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        diagnostics.Size = new System.Drawing.Size(1094, 1);
        diagnostics.TabIndex = 3;
        //
        // status
        //
        status.Dock = System.Windows.Forms.DockStyle.Fill;
        status.Location = new System.Drawing.Point(3, 670);
        status.Name = "status";
        status.Size = new System.Drawing.Size(1094, 30);
        status.TabIndex = 4;
        status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // SystemInfoView
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        Controls.Add(layout);
        Font = new System.Drawing.Font("Segoe UI", 10F);
        Name = "SystemInfoView";
        Size = new System.Drawing.Size(1100, 700);
        resources.ApplyResources(allCategories, "allCategories");
        resources.ApplyResources(backButton, "backButton");
        resources.ApplyResources(cancelButton, "cancelButton");
        resources.ApplyResources(categories, "categories");
        resources.ApplyResources(copyButton, "copyButton");
        resources.ApplyResources(exportButton, "exportButton");
        resources.ApplyResources(forwardButton, "forwardButton");
        resources.ApplyResources(heading, "heading");
        resources.ApplyResources(memoryCard, "memoryCard");
        resources.ApplyResources(openButton, "openButton");
        resources.ApplyResources(printButton, "printButton");
        resources.ApplyResources(processorCard, "processorCard");
        resources.ApplyResources(refreshButton, "refreshButton");
        resources.ApplyResources(related, "related");
        resources.ApplyResources(saveButton, "saveButton");
        resources.ApplyResources(search, "search");
        resources.ApplyResources(status, "status");
        resources.ApplyResources(values, "values");
        resources.ApplyResources(windowsCard, "windowsCard");
        resources.ApplyResources(this, "$this");
        layout.ResumeLayout(false);
        layout.PerformLayout();
        toolbar.ResumeLayout(false);
        searchPanel.ResumeLayout(false);
        searchPanel.PerformLayout();
        split.Panel1.ResumeLayout(false);
        split.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)split).EndInit();
        split.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)values).EndInit();
        overview.ResumeLayout(false);
        ResumeLayout(false);
    }

    private void Layout_Layout(object? sender, LayoutEventArgs e)
    {
        UpdateDetailsScrollExtent();
    }

    private void Values_Layout(object? sender, LayoutEventArgs e)
    {
        UpdateDetailsScrollExtent();
    }

    private void Categories_DrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        DrawCategory(e);
    }

    private async void Debounce_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per pause in typing.
        debounce.Stop();
        // The cross-category search runs only with the box checked and text entered; a null search
        // box makes the comparison false. Clearing the text falls through to showing the selected
        // category.
        if (allCategories.Checked && search?.Text.Length > 0)
        {
            await SearchAllAsync();
            return;
        }
        DisplaySelected();
    }

    private void AllCategories_CheckedChanged(object? sender, EventArgs e)
    {
        debounce.Stop();
        debounce.Start();
    }

    private void Search_TextChanged(object? sender, EventArgs e)
    {
        debounce.Stop();
        debounce.Start();
    }

    private async void RefreshButton_Click(object? sender, EventArgs e)
    {
        // The generation is bumped and every cached result dropped before the tree is rebuilt.
        displayGeneration++;
        displayTopologyDirty = false;
        openedReport = null;
        backPanelSnapshot = null;
        displaySnapshot = null;
        cache.Clear();
        // A selection that is neither the back panel nor a known category falls back to the
        // summary.
        if (selectedId != "backpanel" && !SystemInformationCollector.Categories.Any(entry => entry.Id == selectedId))
            selectedId = "summary";
        PopulateTree();
        await LoadSelectedAsync();
    }

    private void CancelButton_Click(object? sender, EventArgs e)
    {
        operation?.Cancel();
    }

    private void OpenButton_Click(object? sender, EventArgs e)
    {
        OpenReport();
    }

    private async void SaveButton_Click(object? sender, EventArgs e)
    {
        await SaveReportAsync();
    }

    private void ExportButton_Click(object? sender, EventArgs e)
    {
        ExportVisible();
    }

    private void CopyButton_Click(object? sender, EventArgs e)
    {
        CopySelection();
    }

    private void PrintButton_Click(object? sender, EventArgs e)
    {
        PrintVisible();
    }

    private void Values_KeyDown(object? sender, KeyEventArgs e)
    {
        // SuppressKeyPress stops the grid from also handling the key.
        if (e.Control && e.KeyCode == Keys.C) { e.SuppressKeyPress = true; CopySelection(); }
    }

    private void ProcessorDetails_Click(object? sender, EventArgs e)
    {
        ShowCpuDetails();
    }

    private void MemoryDetails_Click(object? sender, EventArgs e)
    {
        ShowMemoryDetails();
    }

    private void WindowsDetails_Click(object? sender, EventArgs e)
    {
        ShowOperatingSystemDetails();
    }

    private void ShowHistory(object? sender, EventArgs e)
    {
        // A handler returning true has shown history elsewhere; a missing handler or false opens
        // the modal dialog.
        if (OpenHistoryTab?.Invoke() ?? false) return;
        using var form = new SystemHistoryForm(null, HistorySoftware, NavigateContext);
        form.UseTheme(palette);
        form.ShowDialog(this);
    }

    /// <summary>
    /// Depth-first: returns the first node, in tree order, whose Tag equals selectedId, or null.
    /// </summary>
    private TreeNode? FindNode(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Tag as string == selectedId) return node;
            if (FindNode(node.Nodes) is { } found) return found;
        }
        return null;
    }

    internal static string QuoteCsv(string value)
    {
        // Embedded quotes are doubled, so a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
