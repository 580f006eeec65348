#nullable disable

namespace RENDAREN.WinGet;

partial class BundleEditorForm
{
	/// <summary>
	///  Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	///  Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			lifetime.Cancel();
			iconPrefetcher?.Dispose();
			fallbackIcon.Dispose();
			components?.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	///  Required method for Designer support - do not modify
	///  the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BundleEditorForm));
		components = new System.ComponentModel.Container();
		layout = new TableLayoutPanel();
		header = new TableLayoutPanel();
		title = new Label();
		subtitle = new Label();
		metadata = new TableLayoutPanel();
		nameLabel = new Label();
		nameInput = new TextBox();
		descriptionLabel = new Label();
		descriptionInput = new TextBox();
		body = new TableLayoutPanel();
		availablePanel = new TableLayoutPanel();
		searchBar = new TableLayoutPanel();
		availableTitle = new Label();
		searchInput = new TextBox();
		searchButton = new UI.WinForms.RendarenButton();
		candidateCount = new Label();
		candidates = new DataGridView();
		addButton = new UI.WinForms.RendarenButton();
		selectedPanel = new TableLayoutPanel();
		selectionCount = new Label();
		selectionHost = new Panel();
		selection = new DataGridView();
		emptyHint = new Label();
		overrideLabel = new Label();
		overrideInput = new TextBox();
		overrideHint = new Label();
		removeButton = new UI.WinForms.RendarenButton();
		footer = new TableLayoutPanel();
		status = new Label();
		actions = new FlowLayoutPanel();
		saveButton = new UI.WinForms.RendarenButton();
		queueButton = new UI.WinForms.RendarenButton();
		closeButton = new UI.WinForms.RendarenButton();
		layout.SuspendLayout();
		SuspendLayout();
		// 
		// layout
		// 
		layout.ColumnCount = 1;
		layout.RowCount = 4;
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 84F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 116F));
		layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 104F));
		layout.Controls.Add(header, 0, 0);
		layout.Controls.Add(metadata, 0, 1);
		layout.Controls.Add(body, 0, 2);
		layout.Controls.Add(footer, 0, 3);
		layout.Dock = DockStyle.Fill;
		layout.Padding = new Padding(24);
		// 
		// header
		// 
		header.ColumnCount = 1;
		header.RowCount = 2;
		header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
		header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		header.Controls.Add(title, 0, 0);
		header.Controls.Add(subtitle, 0, 1);
		header.Dock = DockStyle.Fill;
		// 
		// title
		// 
		title.Dock = DockStyle.Fill;
		title.Font = new System.Drawing.Font("Segoe UI Semibold", 21F);
		resources.ApplyResources(title, "title");
		// 
		// subtitle
		// 
		subtitle.Dock = DockStyle.Fill;
		resources.ApplyResources(subtitle, "subtitle");
		// 
		// metadata
		// 
		metadata.ColumnCount = 2;
		metadata.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
		metadata.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
		metadata.RowCount = 2;
		metadata.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
		metadata.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		metadata.Controls.Add(nameLabel, 0, 0);
		metadata.Controls.Add(descriptionLabel, 1, 0);
		metadata.Controls.Add(nameInput, 0, 1);
		metadata.Controls.Add(descriptionInput, 1, 1);
		metadata.Dock = DockStyle.Fill;
		// 
		// nameLabel
		// 
		nameLabel.AutoSize = true;
		resources.ApplyResources(nameLabel, "nameLabel");
		// 
		// descriptionLabel
		// 
		descriptionLabel.AutoSize = true;
		resources.ApplyResources(descriptionLabel, "descriptionLabel");
		// 
		// nameInput
		// 
		nameInput.Dock = DockStyle.Top;
		nameInput.MaxLength = 200;
		nameInput.Margin = new Padding(3, 3, 20, 3);
		resources.ApplyResources(nameInput, "nameInput");
		// 
		// descriptionInput
		// 
		descriptionInput.Dock = DockStyle.Fill;
		descriptionInput.Multiline = true;
		descriptionInput.MaxLength = 4000;
		descriptionInput.Margin = new Padding(3, 3, 3, 16);
		resources.ApplyResources(descriptionInput, "descriptionInput");
		// 
		// body
		// 
		body.ColumnCount = 2;
		body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
		body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
		body.Controls.Add(availablePanel, 0, 0);
		body.Controls.Add(selectedPanel, 1, 0);
		body.Dock = DockStyle.Fill;
		body.RowCount = 1;
		// 
		// availablePanel
		// 
		availablePanel.ColumnCount = 1;
		availablePanel.RowCount = 5;
		availablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
		availablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
		availablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
		availablePanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		availablePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
		availablePanel.Controls.Add(availableTitle, 0, 0);
		availablePanel.Controls.Add(searchBar, 0, 1);
		availablePanel.Controls.Add(candidateCount, 0, 2);
		availablePanel.Controls.Add(candidates, 0, 3);
		availablePanel.Controls.Add(addButton, 0, 4);
		availablePanel.Dock = DockStyle.Fill;
		availablePanel.Margin = new Padding(0, 0, 12, 0);
		// 
		// availableTitle
		// 
		availableTitle.Dock = DockStyle.Fill;
		availableTitle.Font = new System.Drawing.Font("Segoe UI Semibold", 13F);
		resources.ApplyResources(availableTitle, "availableTitle");
		// 
		// searchBar
		// 
		searchBar.ColumnCount = 2;
		searchBar.RowCount = 1;
		searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		searchBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
		searchBar.Controls.Add(searchInput, 0, 0);
		searchBar.Controls.Add(searchButton, 1, 0);
		searchBar.Dock = DockStyle.Fill;
		// 
		// searchInput
		// 
		searchInput.Dock = DockStyle.Top;
		searchInput.Margin = new Padding(3, 9, 6, 3);
		resources.ApplyResources(searchInput, "searchInput");
		// 
		// searchButton
		// 
		searchButton.Dock = DockStyle.Top;
		resources.ApplyResources(searchButton, "searchButton");
		searchButton.FlatStyle = FlatStyle.Flat;
		searchButton.Name = "searchButton";
		searchButton.Padding = new Padding(10, 5, 10, 5);
		searchButton.AutoSize = true;
		// 
		// candidateCount
		// 
		candidateCount.Dock = DockStyle.Fill;
		resources.ApplyResources(candidateCount, "candidateCount");
		// 
		// candidates
		// 
		candidates.Name = "candidates";
		candidates.Dock = DockStyle.Fill;
		candidates.AutoGenerateColumns = false;
		candidates.AllowUserToAddRows = false;
		candidates.AllowUserToDeleteRows = false;
		candidates.ReadOnly = true;
		candidates.RowHeadersVisible = false;
		candidates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		candidates.MultiSelect = true;
		candidates.BorderStyle = BorderStyle.None;
		candidates.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
		candidates.EnableHeadersVisualStyles = false;
		candidates.ColumnHeadersHeight = 34;
		candidates.RowTemplate.Height = 48;
		candidates.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		candidatesIcon = new DataGridViewImageColumn();
		candidatesIcon.DataPropertyName = "Icon";
		candidatesIcon.HeaderText = "";
		candidatesIcon.FillWeight = 10F;
		candidatesIcon.ImageLayout = DataGridViewImageCellLayout.Zoom;
		candidatesIcon.DefaultCellStyle.NullValue = null;
		candidatesIcon.DefaultCellStyle.Padding = new Padding(6);
		candidates.Columns.Add(candidatesIcon);
		candidatesName = new DataGridViewTextBoxColumn();
		candidatesName.DataPropertyName = "Name";
		resources.ApplyResources(candidatesName, "candidatesName");
		candidatesName.FillWeight = 35F;
		candidates.Columns.Add(candidatesName);
		candidatesId = new DataGridViewTextBoxColumn();
		candidatesId.DataPropertyName = "Id";
		resources.ApplyResources(candidatesId, "candidatesId");
		candidatesId.FillWeight = 40F;
		candidates.Columns.Add(candidatesId);
		candidatesSource = new DataGridViewTextBoxColumn();
		candidatesSource.DataPropertyName = "Source";
		resources.ApplyResources(candidatesSource, "candidatesSource");
		candidatesSource.FillWeight = 15F;
		candidates.Columns.Add(candidatesSource);
		// 
		// addButton
		// 
		resources.ApplyResources(addButton, "addButton");
		addButton.Anchor = AnchorStyles.Right;
		addButton.FlatStyle = FlatStyle.Flat;
		addButton.Name = "addButton";
		addButton.Padding = new Padding(10, 5, 10, 5);
		addButton.AutoSize = true;
		// 
		// selectedPanel
		// 
		selectedPanel.ColumnCount = 1;
		selectedPanel.RowCount = 6;
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
		selectedPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
		selectedPanel.Controls.Add(selectionCount, 0, 0);
		selectedPanel.Controls.Add(selectionHost, 0, 1);
		selectedPanel.Controls.Add(overrideLabel, 0, 2);
		selectedPanel.Controls.Add(overrideInput, 0, 3);
		selectedPanel.Controls.Add(overrideHint, 0, 4);
		selectedPanel.Controls.Add(removeButton, 0, 5);
		selectedPanel.Dock = DockStyle.Fill;
		selectedPanel.Margin = new Padding(12, 0, 0, 0);
		// 
		// selectionCount
		// 
		selectionCount.Dock = DockStyle.Fill;
		selectionCount.Font = new System.Drawing.Font("Segoe UI Semibold", 13F);
		resources.ApplyResources(selectionCount, "selectionCount");
		// 
		// selectionHost
		// 
		selectionHost.Controls.Add(emptyHint);
		selectionHost.Controls.Add(selection);
		selectionHost.Dock = DockStyle.Fill;
		// 
		// selection
		// 
		selection.Name = "selection";
		selection.Dock = DockStyle.Fill;
		selection.AutoGenerateColumns = false;
		selection.AllowUserToAddRows = false;
		selection.AllowUserToDeleteRows = false;
		selection.ReadOnly = true;
		selection.RowHeadersVisible = false;
		selection.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
		selection.MultiSelect = true;
		selection.BorderStyle = BorderStyle.None;
		selection.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
		selection.EnableHeadersVisualStyles = false;
		selection.ColumnHeadersHeight = 34;
		selection.RowTemplate.Height = 48;
		selection.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
		selectionIcon = new DataGridViewImageColumn();
		selectionIcon.DataPropertyName = "Icon";
		selectionIcon.HeaderText = "";
		selectionIcon.FillWeight = 10F;
		selectionIcon.ImageLayout = DataGridViewImageCellLayout.Zoom;
		selectionIcon.DefaultCellStyle.NullValue = null;
		selectionIcon.DefaultCellStyle.Padding = new Padding(6);
		selection.Columns.Add(selectionIcon);
		selectionName = new DataGridViewTextBoxColumn();
		selectionName.DataPropertyName = "Name";
		resources.ApplyResources(selectionName, "selectionName");
		selectionName.FillWeight = 35F;
		selection.Columns.Add(selectionName);
		selectionId = new DataGridViewTextBoxColumn();
		selectionId.DataPropertyName = "Id";
		resources.ApplyResources(selectionId, "selectionId");
		selectionId.FillWeight = 40F;
		selection.Columns.Add(selectionId);
		selectionSource = new DataGridViewTextBoxColumn();
		selectionSource.DataPropertyName = "Source";
		resources.ApplyResources(selectionSource, "selectionSource");
		selectionSource.FillWeight = 15F;
		selection.Columns.Add(selectionSource);
		// 
		// emptyHint
		// 
		emptyHint.Dock = DockStyle.Fill;
		resources.ApplyResources(emptyHint, "emptyHint");
		emptyHint.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
		// 
		// overrideLabel
		// 
		overrideLabel.AutoSize = true;
		overrideLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		resources.ApplyResources(overrideLabel, "overrideLabel");
		// 
		// overrideInput
		// 
		overrideInput.Name = "overrideInput";
		overrideInput.Dock = DockStyle.Fill;
		overrideInput.MaxLength = 8192;
		resources.ApplyResources(overrideInput, "overrideInput");
		// 
		// overrideHint
		// 
		overrideHint.Dock = DockStyle.Fill;
		overrideHint.AutoEllipsis = true;
		overrideHint.Font = new System.Drawing.Font("Segoe UI", 8.5F);
		resources.ApplyResources(overrideHint, "overrideHint");
		// 
		// removeButton
		// 
		resources.ApplyResources(removeButton, "removeButton");
		removeButton.Anchor = AnchorStyles.Right;
		removeButton.Name = "removeButton";
		removeButton.Padding = new Padding(10, 5, 10, 5);
		removeButton.FlatStyle = FlatStyle.Flat;
		removeButton.AutoSize = true;
		// 
		// footer
		// 
		footer.ColumnCount = 1;
		footer.RowCount = 2;
		footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
		footer.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
		footer.Controls.Add(status, 0, 0);
		footer.Controls.Add(actions, 0, 1);
		footer.Dock = DockStyle.Fill;
		// 
		// status
		// 
		status.AutoEllipsis = true;
		status.Dock = DockStyle.Fill;
		status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		resources.ApplyResources(status, "status");
		// 
		// actions
		// 
		actions.Controls.Add(queueButton);
		actions.Controls.Add(saveButton);
		actions.Controls.Add(closeButton);
		actions.Dock = DockStyle.Fill;
		actions.FlowDirection = FlowDirection.RightToLeft;
		actions.WrapContents = false;
		// 
		// saveButton
		// 
		resources.ApplyResources(saveButton, "saveButton");
		saveButton.Name = "saveButton";
		saveButton.Padding = new Padding(10, 5, 10, 5);
		saveButton.FlatStyle = FlatStyle.Flat;
		saveButton.AutoSize = true;
		// 
		// queueButton
		// 
		resources.ApplyResources(queueButton, "queueButton");
		queueButton.Accent = true;
		queueButton.Name = "queueButton";
		queueButton.Padding = new Padding(10, 5, 10, 5);
		queueButton.AutoSize = true;
		// 
		// closeButton
		// 
		resources.ApplyResources(closeButton, "closeButton");
		closeButton.Name = "closeButton";
		closeButton.Padding = new Padding(10, 5, 10, 5);
		closeButton.FlatStyle = FlatStyle.Flat;
		closeButton.AutoSize = true;
		// 
		// BundleEditorForm
		// 
		AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
		AutoScaleMode = AutoScaleMode.Dpi;
		Controls.Add(layout);
		Font = new System.Drawing.Font("Segoe UI", 10F);
		Text = Strings.BundleEditorForm_EditSoftwareBundle;
		MinimumSize = new System.Drawing.Size(1000, 700);
		ClientSize = new System.Drawing.Size(1200, 800);
		StartPosition = FormStartPosition.CenterParent;
		layout.ResumeLayout(false);
		ResumeLayout(false);
	}

	#endregion

	private readonly System.ComponentModel.BindingList<PackageRow> selected = new();
	private readonly System.Collections.Generic.List<PackageInfo> available = [];
	private System.Collections.Generic.IReadOnlyList<PackageInfo> onlineResults;
	private System.Threading.CancellationTokenSource searchCancellation;
	private readonly System.Drawing.Bitmap fallbackIcon = System.Drawing.SystemIcons.Application.ToBitmap();
	private System.Func<PackageInfo, System.Threading.Tasks.Task<System.Drawing.Image>> iconLoader;
	private IconPrefetcher iconPrefetcher;
	private readonly System.Threading.CancellationTokenSource lifetime = new();
	private bool dirty;
	private bool loading;
	private bool syncingOverride;
	private string filePath;
	private TableLayoutPanel layout;
	private TableLayoutPanel header;
	private Label title;
	private Label subtitle;
	private TableLayoutPanel metadata;
	private Label nameLabel;
	private TextBox nameInput;
	private Label descriptionLabel;
	private TextBox descriptionInput;
	private TableLayoutPanel body;
	private TableLayoutPanel availablePanel;
	private TableLayoutPanel searchBar;
	private Label availableTitle;
	private TextBox searchInput;
	private UI.WinForms.RendarenButton searchButton;
	private Label candidateCount;
	private DataGridView candidates;
	private UI.WinForms.RendarenButton addButton;
	private TableLayoutPanel selectedPanel;
	private Label selectionCount;
	private Panel selectionHost;
	private DataGridView selection;
	private Label emptyHint;
	private Label overrideLabel;
	private TextBox overrideInput;
	private Label overrideHint;
	private UI.WinForms.RendarenButton removeButton;
	private TableLayoutPanel footer;
	private Label status;
	private FlowLayoutPanel actions;
	private UI.WinForms.RendarenButton saveButton;
	private UI.WinForms.RendarenButton queueButton;
	private UI.WinForms.RendarenButton closeButton;
	private DataGridViewImageColumn candidatesIcon;
	private DataGridViewTextBoxColumn candidatesName;
	private DataGridViewTextBoxColumn candidatesId;
	private DataGridViewTextBoxColumn candidatesSource;
	private DataGridViewImageColumn selectionIcon;
	private DataGridViewTextBoxColumn selectionName;
	private DataGridViewTextBoxColumn selectionId;
	private DataGridViewTextBoxColumn selectionSource;
}
