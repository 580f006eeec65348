/*
 * Modal dialog where the user picks which draft fields go into a support package, sees the
 * resulting JSON preview and saves only after an explicit consent check. Each grid row carries its
 * SupportField in Tag; toggling an include box rebuilds the document through draft.Select and
 * refreshes the preview. Every selection change clears consent and disables Save, so consent
 * always applies to the preview currently shown. SaveSelected asks for a path and SaveConfirmed
 * passes the consent state to SupportPackage.Save, which refuses to write without it.
 */
using System.Drawing;
using System.Windows.Forms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
namespace RENDAREN.App;
internal sealed class SupportPackageDialog:RendarenDialog,IPaletteAware
{
    private readonly SupportDraft draft;readonly RendarenDataGridView fields=new(){Name="supportFields",Dock=DockStyle.Fill,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AllowUserToResizeRows=false,RowHeadersVisible=false,AutoGenerateColumns=false,AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.DisplayedCells,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
    readonly RendarenTextBox preview=new(){Name="supportPreview",Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Both,WordWrap=false};
    readonly RendarenCheckBox consent=new(){Name="supportConsent",AutoSize=true,Dock=DockStyle.Fill};readonly RendarenButton save=new(){Name="supportSave",AutoSize=true,MinimumSize=new(120,34),Accent=true,Enabled=false};
    readonly RendarenButton close=new(){Name="supportClose",AutoSize=true,MinimumSize=new(120,34),DialogResult=DialogResult.Cancel};
    /// <summary>
    /// document holds the currently previewed selection; updating suppresses preview rebuilds while
    /// UpdatePreview itself is running.
    /// </summary>
    SupportDocument document;bool updating;
    /// <summary>
    /// Set only after SupportPackage.Save returns without throwing.
    /// </summary>
    internal string? SavedPath{get;private set;}
    internal SupportPackageDialog(SupportDraft draft,ThemePalette palette)
    {
        (this.draft,this.document)=(draft, draft.Select([]));
        Name="SupportPackageDialog";Text=Strings.Support_Title;StartPosition=FormStartPosition.CenterParent;ClientSize=new(920,680);MinimumSize=new(640,480);Font=new("Segoe UI",10F);AutoScaleDimensions=new(96,96);AutoScaleMode=AutoScaleMode.Dpi;ShowInTaskbar=false;TableLayoutPanel layout=new(){Dock=DockStyle.Fill,Padding=new(16),ColumnCount=1,RowCount=4};
        layout.ColumnStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.Percent,100));layout.RowStyles.Add(new(SizeType.AutoSize));layout.RowStyles.Add(new(SizeType.AutoSize));
        layout.Controls.Add(new Label{Text=Strings.Support_SelectionHint,AutoSize=true,Dock=DockStyle.Fill,Margin=new(0,0,0,12)},0,0);
        fields.Columns.Add(new DataGridViewCheckBoxColumn{Name="include",HeaderText=Strings.Support_Include,Width=64});fields.Columns.Add(new DataGridViewTextBoxColumn{Name="kind",HeaderText=Strings.Support_FieldKind,ReadOnly=true,Width=110});fields.Columns.Add(new DataGridViewTextBoxColumn{Name="field",HeaderText=Strings.Support_Field,ReadOnly=true,Width=230});fields.Columns.Add(new DataGridViewTextBoxColumn{Name="value",HeaderText=Strings.Support_Value,ReadOnly=true,AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill,MinimumWidth=160});
        // Credential rows keep their checkbox read-only so they cannot be included, and
        // UpdatePreview also skips them even if their box shows checked.
        foreach(var item in draft.Fields){int row=fields.Rows.Add(item.DefaultIncluded,KindText(item.Kind),item.Key,item.Value);fields.Rows[row].Tag=item;if(item.Kind==SupportFieldKind.Credential)fields.Rows[row].Cells[0].ReadOnly=true;}
        var tabs=new TabControl{Dock=DockStyle.Fill};var selectionTab=new TabPage(Strings.Support_SelectFields);selectionTab.Controls.Add(fields);tabs.TabPages.Add(selectionTab);var previewTab=new TabPage(Strings.Support_Preview);previewTab.Controls.Add(preview);tabs.TabPages.Add(previewTab);layout.Controls.Add(tabs,0,1);
        // The actions flow right to left, so Close, added first, sits at the right edge with Save
        // to its left.
        consent.Text=Strings.Support_Consent;consent.Margin=new(0,12,0,12);layout.Controls.Add(consent,0,2);FlowLayoutPanel actions=new(){Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};close.Text=Strings.Support_Close;save.Text=Strings.Support_Save;actions.Controls.Add(close);actions.Controls.Add(save);layout.Controls.Add(actions,0,3);Controls.Add(layout);CancelButton=close;
        // A checkbox cell change normally stays uncommitted until the cell loses focus; committing
        // on the dirty-state event makes CellValueChanged fire on each click so the preview
        // follows at once. Save is enabled only while consent is checked.
        fields.CurrentCellDirtyStateChanged+=(_,_)=>{if(fields.IsCurrentCellDirty)fields.CommitEdit(DataGridViewDataErrorContexts.Commit);};fields.CellValueChanged+=(_,e)=>{if(e.ColumnIndex==0&&!updating)UpdatePreview();};consent.CheckedChanged+=(_,_)=>save.Enabled=consent.Checked;save.Click+=(_,_)=>SaveSelected();ApplyPalette(palette);UpdatePreview();
    }
    private static string KindText(SupportFieldKind kind)=>kind switch{SupportFieldKind.Identity=>Strings.Support_Identity,SupportFieldKind.Credential=>Strings.Support_Excluded,_=>Strings.Support_Technical};
    private void UpdatePreview()
    {
        updating=true;
        try
        {
            // Collects, in grid order, the keys of rows whose include cell is checked and whose
            // tagged field is not a credential.
            var selected=fields.Rows.Cast<DataGridViewRow>().Where(r=>r.Cells[0].Value is true&&r.Tag is SupportField f&&f.Kind!=SupportFieldKind.Credential).Select(r=>((SupportField)r.Tag!).Key).ToArray();
            // Consent is reset here so a consent given earlier never carries over to changed
            // content.
            document=draft.Select(selected);preview.Text=SupportPackage.Preview(document);consent.Checked=false;save.Enabled=false;
        }
        finally{updating=false;}
    }
    internal void SaveConfirmed(string path)
    {
        // EndEdit commits any pending grid edit first; if that changes the selection,
        // UpdatePreview clears consent and Save throws InvalidOperationException.
        fields.EndEdit();SupportPackage.Save(path,document,consent.Checked);SavedPath=path;
    }
    private void SaveSelected()
    {
        using var dialog=new SaveFileDialog{Title=Strings.Support_Save,Filter=Strings.Support_Filter+" (*.cpssupport)|*.cpssupport",DefaultExt="cpssupport",FileName="rendaren-support.cpssupport"};
        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // Only the listed I/O, validation and consent exceptions are shown in an error dialog and
        // leave this dialog open; any other exception propagates.
        try{SaveConfirmed(dialog.FileName);DialogResult=DialogResult.OK;Close();}catch(Exception exception)when(exception is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException){RendarenErrorDialog.Show(this,Strings.Support_Title,Strings.Support_SaveFailed,exception);}
    }
    public void ApplyPalette(ThemePalette palette)
    {
        // Header visual styles are turned off because the grid otherwise ignores the custom header
        // colors.
        UseTheme(palette);fields.EnableHeadersVisualStyles=false;fields.BackgroundColor=palette.Surface;fields.GridColor=palette.Border;fields.DefaultCellStyle.BackColor=palette.Surface;fields.DefaultCellStyle.ForeColor=palette.Text;fields.DefaultCellStyle.SelectionBackColor=palette.Selection;fields.DefaultCellStyle.SelectionForeColor=palette.Text;fields.ColumnHeadersDefaultCellStyle.BackColor=palette.Header;fields.ColumnHeadersDefaultCellStyle.ForeColor=palette.Text;
    }
}
