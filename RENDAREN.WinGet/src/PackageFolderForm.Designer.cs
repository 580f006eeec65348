using System.ComponentModel;
using RENDAREN.UI.WinForms;

namespace RENDAREN.WinGet;
partial class PackageFolderForm
{
    IContainer? components = null;

    #region Windows Form Designer generated code

    void InitializeComponent()
    {
        components = new Container();
        introduction = new Label();
        files = new DataGridView();
        pathColumn = new DataGridViewTextBoxColumn();
        sizeColumn = new DataGridViewTextBoxColumn();
        modifiedColumn = new DataGridViewTextBoxColumn();
        noteColumn = new DataGridViewTextBoxColumn();
        status = new Label();
        refresh = new RendarenButton();
        openFolder = new RendarenButton();
        close = new RendarenButton();
        layout = new TableLayoutPanel();
        buttons = new FlowLayoutPanel();
        SuspendLayout();
        layout.SuspendLayout();
        ((ISupportInitialize)files).BeginInit();

        layout.Dock = DockStyle.Fill;
        layout.Padding = new(12);
        layout.ColumnCount = 1;
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        layout.RowCount = 4;
        layout.RowStyles.Add(new());
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.RowStyles.Add(new());
        layout.RowStyles.Add(new());
        introduction.Name = "introduction";
        introduction.Dock = DockStyle.Fill;
        introduction.AutoSize = true;
        introduction.Margin = new(0, 0, 0, 12);
        files.Name = "folderFiles";
        files.Dock = DockStyle.Fill;
        files.ReadOnly = true;
        files.AllowUserToAddRows = false;
        files.AllowUserToDeleteRows = false;
        files.RowHeadersVisible = false;
        files.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        files.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        pathColumn.Name = "path";
        pathColumn.HeaderText = Strings.Folder_Path;
        pathColumn.FillWeight = 55;
        sizeColumn.Name = "bytes";
        sizeColumn.HeaderText = Strings.Folder_Bytes;
        sizeColumn.FillWeight = 15;
        sizeColumn.DefaultCellStyle.Format = "N0";
        sizeColumn.DefaultCellStyle.NullValue = Strings.Local_Unknown;
        modifiedColumn.Name = "modified";
        modifiedColumn.HeaderText = Strings.Folder_Modified;
        modifiedColumn.FillWeight = 20;
        noteColumn.Name = "note";
        noteColumn.HeaderText = Strings.Folder_Note;
        noteColumn.FillWeight = 20;
        files.Columns.AddRange(pathColumn, sizeColumn, modifiedColumn, noteColumn);
        status.Name = "folderStatus";
        status.AutoSize = true;
        status.Dock = DockStyle.Fill;
        buttons.AutoSize = true;
        buttons.Dock = DockStyle.Fill;
        refresh.Name = "refreshFolder";
        refresh.Text = Strings.Folder_Refresh;
        refresh.AutoSize = true;
        openFolder.Name = "openFolder";
        openFolder.Text = Strings.Folder_Open;
        openFolder.AutoSize = true;
        close.Text = Strings.Folder_Close;
        close.DialogResult = DialogResult.Cancel;
        close.AutoSize = true;
        buttons.Controls.AddRange([refresh, openFolder, close]);
        layout.Controls.Add(introduction, 0, 0);
        layout.Controls.Add(files, 0, 1);
        layout.Controls.Add(status, 0, 2);
        layout.Controls.Add(buttons, 0, 3);

        Controls.Add(layout);
        CancelButton = close;
        Text = Strings.Folder_Title;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new(900, 600);
        MinimumSize = new(620, 420);
        StartPosition = FormStartPosition.CenterParent;
        ((ISupportInitialize)files).EndInit();
        layout.ResumeLayout(false);
        layout.PerformLayout();
        ResumeLayout(false);
    }

    Label introduction = null!;
    DataGridView files = null!;
    DataGridViewTextBoxColumn pathColumn = null!;
    DataGridViewTextBoxColumn sizeColumn = null!;
    DataGridViewTextBoxColumn modifiedColumn = null!;
    DataGridViewTextBoxColumn noteColumn = null!;
    Label status = null!;
    RendarenButton refresh = null!;
    RendarenButton openFolder = null!;
    RendarenButton close = null!;
    TableLayoutPanel layout = null!;
    FlowLayoutPanel buttons = null!;

    #endregion
}
