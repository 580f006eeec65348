namespace RENDAREN.Admin;

partial class AdminView
{
  private global::System.Windows.Forms.TableLayoutPanel layout;
  private global::System.Windows.Forms.FlowLayoutPanel toolbar;
  private global::RENDAREN.UI.WinForms.RendarenComboBox recipes;
  private global::RENDAREN.UI.WinForms.RendarenButton run;
  private global::RENDAREN.UI.WinForms.RendarenButton cancel;
  private global::RENDAREN.UI.WinForms.RendarenButton export;
  private global::System.Windows.Forms.Label description;
  private global::System.Windows.Forms.Label summary;
  private global::System.Windows.Forms.SplitContainer split;
  private global::System.Windows.Forms.DataGridView findings;
  private global::System.Windows.Forms.TabPage evidencePage;
  private global::System.Windows.Forms.TabPage scriptPage;
  private global::System.Windows.Forms.TextBox evidence;
  private global::System.Windows.Forms.TextBox script;
  private global::System.Windows.Forms.TextBox search;
  private global::System.Windows.Forms.TextBox nextStep;
  private global::RENDAREN.UI.WinForms.RendarenComboBox statusFilter;
  private global::System.Windows.Forms.TableLayoutPanel filterBar;
  private global::System.Windows.Forms.TableLayoutPanel detailLayout;
  private global::System.Windows.Forms.DataGridView facts;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn factNameColumn;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn factValueColumn;
  private global::System.Windows.Forms.FlowLayoutPanel actions;
  private global::RENDAREN.UI.WinForms.RendarenTabControl detailTabs;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn findingStateColumn;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn findingTimeColumn;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn findingCheckColumn;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn findingEventIdColumn;
  private global::System.Windows.Forms.DataGridViewTextBoxColumn findingSummaryColumn;

  [global::System.Diagnostics.CodeAnalysis.MemberNotNull(
      nameof(detailTabs), nameof(findingStateColumn), nameof(findingTimeColumn),
      nameof(findingCheckColumn), nameof(findingEventIdColumn), nameof(findingSummaryColumn))]
  private void InitializeComponent()
  {
    var resources = new System.ComponentModel.ComponentResourceManager(typeof(AdminView));
    layout = new global::System.Windows.Forms.TableLayoutPanel();
    toolbar = new global::System.Windows.Forms.FlowLayoutPanel();
    recipes = new global::RENDAREN.UI.WinForms.RendarenComboBox();
    run = new global::RENDAREN.UI.WinForms.RendarenButton();
    cancel = new global::RENDAREN.UI.WinForms.RendarenButton();
    export = new global::RENDAREN.UI.WinForms.RendarenButton();
    description = new global::System.Windows.Forms.Label();
    split = new global::System.Windows.Forms.SplitContainer();
    findings = new global::System.Windows.Forms.DataGridView();
    findingStateColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    findingTimeColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    findingCheckColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    findingEventIdColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    findingSummaryColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    filterBar = new global::System.Windows.Forms.TableLayoutPanel();
    search = new global::System.Windows.Forms.TextBox();
    statusFilter = new global::RENDAREN.UI.WinForms.RendarenComboBox();
    detailTabs = new global::RENDAREN.UI.WinForms.RendarenTabControl();
    evidencePage = new global::System.Windows.Forms.TabPage();
    detailLayout = new global::System.Windows.Forms.TableLayoutPanel();
    facts = new global::System.Windows.Forms.DataGridView();
    factNameColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    factValueColumn = new global::System.Windows.Forms.DataGridViewTextBoxColumn();
    evidence = new global::System.Windows.Forms.TextBox();
    nextStep = new global::System.Windows.Forms.TextBox();
    actions = new global::System.Windows.Forms.FlowLayoutPanel();
    scriptPage = new global::System.Windows.Forms.TabPage();
    script = new global::System.Windows.Forms.TextBox();
    summary = new global::System.Windows.Forms.Label();
    layout.SuspendLayout();
    toolbar.SuspendLayout();
    split.BeginInit();
    split.Panel1.SuspendLayout();
    split.Panel2.SuspendLayout();
    split.SuspendLayout();
    ((global::System.ComponentModel.ISupportInitialize)findings).BeginInit();
    filterBar.SuspendLayout();
    detailTabs.SuspendLayout();
    evidencePage.SuspendLayout();
    detailLayout.SuspendLayout();
    ((global::System.ComponentModel.ISupportInitialize)facts).BeginInit();
    scriptPage.SuspendLayout();
    SuspendLayout();
    // layout
    layout.ColumnCount = 1;
    layout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
    layout.Controls.Add(toolbar, 0, 0);
    layout.Controls.Add(description, 0, 1);
    layout.Controls.Add(split, 0, 2);
    layout.Controls.Add(summary, 0, 3);
    layout.Dock = global::System.Windows.Forms.DockStyle.Fill;
    layout.Location = new global::System.Drawing.Point(0, 0);
    layout.Name = "layout";
    // Admin intentionally keeps a fixed four-slot shell, even when toolbar
    // content or description wraps, so the diagnostic grid keeps enough height.
    layout.RowCount = 4;
    layout.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
    layout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 76F));
    layout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
    layout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 32F));
    layout.Size = new global::System.Drawing.Size(960, 650);
    layout.TabIndex = 0;
    // This Flow panel participates in the fixed-height shell and needs height
    // shrink-wrap while a narrower dialog wraps its toolbar.
    toolbar.Controls.Add(recipes);
    toolbar.Controls.Add(run);
    toolbar.Controls.Add(cancel);
    toolbar.Controls.Add(export);
    toolbar.Dock = global::System.Windows.Forms.DockStyle.Fill;
    toolbar.AutoSize = true;
    toolbar.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
    toolbar.Location = new global::System.Drawing.Point(3, 3);
    toolbar.Name = "toolbar";
    toolbar.Padding = new global::System.Windows.Forms.Padding(4);
    toolbar.Size = new global::System.Drawing.Size(954, 42);
    toolbar.TabIndex = 0;
    toolbar.WrapContents = true;
    // recipes
    resources.ApplyResources(recipes, "recipes");
    recipes.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
    recipes.Location = new global::System.Drawing.Point(7, 7);
    recipes.Name = "recipes";
    recipes.Size = new global::System.Drawing.Size(280, 25);
    recipes.TabIndex = 0;
    // run
    run.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
    run.Location = new global::System.Drawing.Point(293, 7);
    run.Name = "run";
    run.Size = new global::System.Drawing.Size(130, 32);
    run.TabIndex = 1;
    resources.ApplyResources(run, "run");
    // cancel
    cancel.Enabled = false;
    cancel.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
    cancel.Location = new global::System.Drawing.Point(429, 7);
    cancel.Name = "cancel";
    cancel.Size = new global::System.Drawing.Size(100, 32);
    cancel.TabIndex = 2;
    resources.ApplyResources(cancel, "cancel");
    // export
    export.Enabled = false;
    export.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
    export.Location = new global::System.Drawing.Point(535, 7);
    export.Name = "export";
    export.Size = new global::System.Drawing.Size(140, 32);
    export.TabIndex = 3;
    resources.ApplyResources(export, "export");
    // description
    description.Dock = global::System.Windows.Forms.DockStyle.Fill;
    description.AutoEllipsis = true;
    description.Location = new global::System.Drawing.Point(3, 48);
    description.Name = "description";
    description.Padding = new global::System.Windows.Forms.Padding(8);
    description.Size = new global::System.Drawing.Size(954, 76);
    description.TabIndex = 1;
    resources.ApplyResources(description, "description");
    // split
    split.Dock = global::System.Windows.Forms.DockStyle.Fill;
    split.Location = new global::System.Drawing.Point(3, 127);
    split.Name = "split";
    split.Orientation = global::System.Windows.Forms.Orientation.Horizontal;
    // split.Panel1
    split.Panel1.Controls.Add(findings);
    split.Panel1.Controls.Add(filterBar);
    // split.Panel2
    split.Panel2.Controls.Add(detailTabs);
    split.Size = new global::System.Drawing.Size(954, 488);
    split.SplitterDistance = 217;
    split.TabIndex = 2;
    // findings
    findings.AllowUserToAddRows = false;
    findings.AllowUserToDeleteRows = false;
    findings.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
    findings.Columns.AddRange(new global::System.Windows.Forms.DataGridViewColumn[] { findingStateColumn, findingTimeColumn, findingCheckColumn, findingEventIdColumn, findingSummaryColumn });
    findings.Dock = global::System.Windows.Forms.DockStyle.Fill;
    findings.Location = new global::System.Drawing.Point(0, 25);
    findings.MultiSelect = false;
    findings.Name = "findings";
    findings.ReadOnly = true;
    findings.RowHeadersVisible = false;
    findings.RowTemplate.Height = 30;
    findings.SelectionMode = global::System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
    findings.ShowCellToolTips = false;
    findings.Size = new global::System.Drawing.Size(954, 192);
    findings.TabIndex = 0;
    // findingStateColumn
    findingStateColumn.DataPropertyName = nameof(Finding.StateText);
    findingStateColumn.FillWeight = 25F;
    resources.ApplyResources(findingStateColumn, "findingStateColumn");
    findingStateColumn.Name = "findingStateColumn";
    findingStateColumn.ReadOnly = true;
    findingStateColumn.Width = 112;
    // findingTimeColumn
    findingTimeColumn.DataPropertyName = nameof(Finding.Time);
    findingTimeColumn.FillWeight = 30F;
    resources.ApplyResources(findingTimeColumn, "findingTimeColumn");
    findingTimeColumn.Name = "findingTimeColumn";
    findingTimeColumn.ReadOnly = true;
    findingTimeColumn.Width = 135;
    // findingCheckColumn
    findingCheckColumn.DataPropertyName = nameof(Finding.Check);
    findingCheckColumn.FillWeight = 45F;
    resources.ApplyResources(findingCheckColumn, "findingCheckColumn");
    findingCheckColumn.Name = "findingCheckColumn";
    findingCheckColumn.ReadOnly = true;
    findingCheckColumn.Width = 203;
    // findingEventIdColumn
    findingEventIdColumn.DataPropertyName = nameof(Finding.EventId);
    findingEventIdColumn.FillWeight = 12F;
    resources.ApplyResources(findingEventIdColumn, "findingEventIdColumn");
    findingEventIdColumn.Name = "findingEventIdColumn";
    findingEventIdColumn.ReadOnly = true;
    findingEventIdColumn.Width = 53;
    // findingSummaryColumn
    findingSummaryColumn.DataPropertyName = nameof(Finding.Summary);
    resources.ApplyResources(findingSummaryColumn, "findingSummaryColumn");
    findingSummaryColumn.Name = "findingSummaryColumn";
    findingSummaryColumn.ReadOnly = true;
    findingSummaryColumn.Width = 450;
    // filterBar
    filterBar.ColumnCount = 2;
    filterBar.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 100F));
    filterBar.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Absolute, 210F));
    filterBar.Controls.Add(search, 0, 0);
    filterBar.Controls.Add(statusFilter, 1, 0);
    filterBar.Dock = global::System.Windows.Forms.DockStyle.Top;
    filterBar.Location = new global::System.Drawing.Point(0, 0);
    filterBar.Margin = new global::System.Windows.Forms.Padding(0);
    filterBar.Name = "filterBar";
    filterBar.RowCount = 1;
    filterBar.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Absolute, 28F));
    filterBar.Size = new global::System.Drawing.Size(954, 28);
    filterBar.TabIndex = 1;
    // search
    resources.ApplyResources(search, "search");
    search.Dock = global::System.Windows.Forms.DockStyle.Fill;
    search.Location = new global::System.Drawing.Point(0, 0);
    search.Margin = new global::System.Windows.Forms.Padding(0, 0, 6, 3);
    search.Name = "search";
    search.Size = new global::System.Drawing.Size(738, 25);
    search.TabIndex = 0;
    // statusFilter
    statusFilter.Dock = global::System.Windows.Forms.DockStyle.Fill;
    statusFilter.DropDownStyle = global::System.Windows.Forms.ComboBoxStyle.DropDownList;
    statusFilter.FlatStyle = global::System.Windows.Forms.FlatStyle.Flat;
    statusFilter.FormattingEnabled = true;
    statusFilter.Location = new global::System.Drawing.Point(747, 0);
    statusFilter.Margin = new global::System.Windows.Forms.Padding(3, 0, 0, 3);
    statusFilter.Name = "statusFilter";
    statusFilter.Size = new global::System.Drawing.Size(207, 25);
    statusFilter.TabIndex = 1;
    // detailTabs
    detailTabs.Controls.Add(evidencePage);
    detailTabs.Controls.Add(scriptPage);
    detailTabs.Dock = global::System.Windows.Forms.DockStyle.Fill;
    detailTabs.Location = new global::System.Drawing.Point(0, 0);
    detailTabs.Name = "detailTabs";
    detailTabs.SelectedIndex = 0;
    detailTabs.Size = new global::System.Drawing.Size(954, 267);
    detailTabs.TabIndex = 0;
    // evidencePage
    evidencePage.Controls.Add(detailLayout);
    evidencePage.AutoScroll = true;
    evidencePage.Location = new global::System.Drawing.Point(4, 26);
    evidencePage.Name = "evidencePage";
    evidencePage.Size = new global::System.Drawing.Size(946, 237);
    evidencePage.TabIndex = 0;
    resources.ApplyResources(evidencePage, "evidencePage");
    // detailLayout
    detailLayout.ColumnCount = 2;
    detailLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 36F));
    detailLayout.ColumnStyles.Add(new global::System.Windows.Forms.ColumnStyle(global::System.Windows.Forms.SizeType.Percent, 64F));
    detailLayout.Controls.Add(facts, 0, 0);
    detailLayout.Controls.Add(evidence, 1, 0);
    detailLayout.Controls.Add(nextStep, 1, 1);
    detailLayout.Controls.Add(actions, 1, 2);
    detailLayout.Dock = global::System.Windows.Forms.DockStyle.Top;
    detailLayout.Location = new global::System.Drawing.Point(0, 0);
    detailLayout.Name = "detailLayout";
    // Evidence one-line rows plus naturally sized action buttons; actions is
    // hidden when no job applies, so this does not reserve a footer gap.
    detailLayout.RowCount = 3;
    detailLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 68F));
    detailLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle(global::System.Windows.Forms.SizeType.Percent, 32F));
    detailLayout.RowStyles.Add(new global::System.Windows.Forms.RowStyle());
    detailLayout.Size = new global::System.Drawing.Size(946, 237);
    detailLayout.TabIndex = 0;
    // facts
    facts.AllowUserToAddRows = false;
    facts.AllowUserToDeleteRows = false;
    facts.AutoSizeColumnsMode = global::System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
    facts.AutoSizeRowsMode = global::System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
    facts.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
    facts.Columns.AddRange(new global::System.Windows.Forms.DataGridViewColumn[] { factNameColumn, factValueColumn });
    facts.Dock = global::System.Windows.Forms.DockStyle.Fill;
    facts.Location = new global::System.Drawing.Point(3, 3);
    facts.Name = "facts";
    facts.ReadOnly = true;
    facts.RowHeadersVisible = false;
    detailLayout.SetRowSpan(facts, 3);
    facts.ShowCellToolTips = false;
    facts.Size = new global::System.Drawing.Size(334, 231);
    facts.TabIndex = 0;
    // factNameColumn
    factNameColumn.FillWeight = 40F;
    resources.ApplyResources(factNameColumn, "factNameColumn");
    factNameColumn.Name = "factNameColumn";
    factNameColumn.ReadOnly = true;
    // factValueColumn
    var factValueCellStyle = new global::System.Windows.Forms.DataGridViewCellStyle();
    factValueCellStyle.WrapMode = global::System.Windows.Forms.DataGridViewTriState.True;
    factValueColumn.DefaultCellStyle = factValueCellStyle;
    factValueColumn.FillWeight = 60F;
    resources.ApplyResources(factValueColumn, "factValueColumn");
    factValueColumn.Name = "factValueColumn";
    factValueColumn.ReadOnly = true;
    // evidence
    evidence.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
    evidence.Dock = global::System.Windows.Forms.DockStyle.Fill;
    evidence.Location = new global::System.Drawing.Point(343, 3);
    evidence.Multiline = true;
    evidence.Name = "evidence";
    evidence.ReadOnly = true;
    evidence.ScrollBars = global::System.Windows.Forms.ScrollBars.Vertical;
    evidence.Size = new global::System.Drawing.Size(600, 151);
    evidence.TabIndex = 1;
    // nextStep
    nextStep.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
    nextStep.Dock = global::System.Windows.Forms.DockStyle.Fill;
    nextStep.Location = new global::System.Drawing.Point(343, 160);
    nextStep.Multiline = true;
    nextStep.Name = "nextStep";
    nextStep.ReadOnly = true;
    nextStep.ScrollBars = global::System.Windows.Forms.ScrollBars.Vertical;
    nextStep.Size = new global::System.Drawing.Size(600, 67);
    nextStep.TabIndex = 2;
    // actions
    actions.AutoSize = true;
    actions.AutoSizeMode = global::System.Windows.Forms.AutoSizeMode.GrowAndShrink;
    actions.Dock = global::System.Windows.Forms.DockStyle.Fill;
    actions.Location = new global::System.Drawing.Point(343, 233);
    actions.Name = "actions";
    actions.Size = new global::System.Drawing.Size(600, 1);
    actions.TabIndex = 3;
    actions.Visible = false;
    // scriptPage
    scriptPage.Controls.Add(script);
    scriptPage.Location = new global::System.Drawing.Point(4, 25);
    scriptPage.Name = "scriptPage";
    scriptPage.Size = new global::System.Drawing.Size(946, 238);
    scriptPage.TabIndex = 1;
    resources.ApplyResources(scriptPage, "scriptPage");
    // script
    script.BorderStyle = global::System.Windows.Forms.BorderStyle.None;
    script.Dock = global::System.Windows.Forms.DockStyle.Fill;
    script.Font = new global::System.Drawing.Font("Consolas", 10F);
    script.Location = new global::System.Drawing.Point(0, 0);
    script.Multiline = true;
    script.Name = "script";
    script.ReadOnly = true;
    script.ScrollBars = global::System.Windows.Forms.ScrollBars.Both;
    script.Size = new global::System.Drawing.Size(946, 238);
    script.TabIndex = 0;
    script.WordWrap = false;
    // summary
    summary.Dock = global::System.Windows.Forms.DockStyle.Fill;
    summary.Location = new global::System.Drawing.Point(3, 618);
    summary.Name = "summary";
    summary.Padding = new global::System.Windows.Forms.Padding(8, 5, 0, 0);
    summary.Size = new global::System.Drawing.Size(954, 32);
    summary.TabIndex = 3;
    resources.ApplyResources(summary, "summary");
    // AdminView
    AutoScaleDimensions = new global::System.Drawing.SizeF(96F, 96F);
    AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Dpi;
    Controls.Add(layout);
    Font = new global::System.Drawing.Font("Segoe UI", 10F);
    Name = "AdminView";
    Size = new global::System.Drawing.Size(960, 650);
    layout.ResumeLayout(false);
    toolbar.ResumeLayout(false);
    split.Panel1.ResumeLayout(false);
    split.Panel1.PerformLayout();
    split.Panel2.ResumeLayout(false);
    split.EndInit();
    split.ResumeLayout(false);
    ((global::System.ComponentModel.ISupportInitialize)findings).EndInit();
    filterBar.ResumeLayout(false);
    filterBar.PerformLayout();
    detailTabs.ResumeLayout(false);
    evidencePage.ResumeLayout(false);
    detailLayout.ResumeLayout(false);
    detailLayout.PerformLayout();
    ((global::System.ComponentModel.ISupportInitialize)facts).EndInit();
    scriptPage.ResumeLayout(false);
    scriptPage.PerformLayout();
    ResumeLayout(false);
  }
}
