using System.Windows.Forms;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;

namespace RENDAREN.Display;

partial class DisplayView
{
    private System.ComponentModel.IContainer components = null!;
    private FlowLayoutPanel toolbar = null!, footer = null!, links = null!;
    private Panel viewport = null!;
    private RendarenCard arrangementCard = null!, editorCard = null!, shortcutsCard = null!;
    private TableLayoutPanel workspace = null!, editor = null!;
    private Label heading = null!; private TableLayoutPanel content = null!, fields = null!;
    private RendarenMonitorLayout diagram = null!;
    private RendarenToolbarButton export = null!, refresh = null!, identify = null!, arrange = null!, extend = null!, clone = null!, apply = null!, discard = null!;
    private RendarenComboBox resolution = null!, frequency = null!, rotation = null!, depth = null!;
    private RendarenNumericUpDown positionX = null!, positionY = null!;
    private RendarenCheckBox primary = null!;
    private Label message = null!, selectedTitle = null!, facts = null!, pending = null!;

    private void InitializeComponent()
    {
        this.components=new System.ComponentModel.Container();
        this.toolbar=new FlowLayoutPanel();this.footer=new FlowLayoutPanel();this.links=new FlowLayoutPanel();this.viewport=new Panel();this.content=new TableLayoutPanel();this.fields=new TableLayoutPanel();
        this.diagram=new RendarenMonitorLayout();this.arrangementCard=new RendarenCard();this.editorCard=new RendarenCard();this.shortcutsCard=new RendarenCard();
        this.workspace=new TableLayoutPanel();this.editor=new TableLayoutPanel();
        this.heading=new Label();this.export=new RendarenToolbarButton();this.refresh=new RendarenToolbarButton();this.identify=new RendarenToolbarButton();this.arrange=new RendarenToolbarButton();
        this.extend=new RendarenToolbarButton();this.clone=new RendarenToolbarButton();this.apply=new RendarenToolbarButton();this.discard=new RendarenToolbarButton();
        this.resolution=new RendarenComboBox();this.frequency=new RendarenComboBox();this.rotation=new RendarenComboBox();this.depth=new RendarenComboBox();
        this.positionX=new RendarenNumericUpDown();this.positionY=new RendarenNumericUpDown();this.primary=new RendarenCheckBox();
        this.message=new Label();this.selectedTitle=new Label();this.facts=new Label();this.pending=new Label();
        this.SuspendLayout();this.toolbar.SuspendLayout();this.footer.SuspendLayout();this.content.SuspendLayout();this.fields.SuspendLayout();
        this.Font=new("Segoe UI",10F);
        this.toolbar.Dock=DockStyle.Top;this.toolbar.AutoSize=true;this.toolbar.AutoSizeMode=AutoSizeMode.GrowAndShrink;this.toolbar.WrapContents=true;this.toolbar.Padding=new(0,0,0,8);
        this.toolbar.Controls.Add(this.identify);this.toolbar.Controls.Add(this.arrange);this.toolbar.Controls.Add(this.refresh);this.toolbar.Controls.Add(this.export);
        this.export.Name="exportDisplay";this.refresh.Name="refresh";this.identify.Name="identify";this.arrange.Name="arrange";this.extend.Name="extend";this.clone.Name="clone";
        this.heading.Name="displayHeading";this.heading.AutoSize=true;this.heading.Dock=DockStyle.Fill;this.heading.UseMnemonic=false;this.heading.Font=new("Segoe UI Semibold",22F);this.heading.Margin=new(0,0,0,4);
        this.message.Name="displayMessage";this.message.Dock=DockStyle.Fill;this.message.AutoSize=true;this.message.Margin=new(0,0,0,18);
        this.viewport.Name="displayViewport";this.viewport.Dock=DockStyle.Fill;this.viewport.AutoScroll=true;
        this.content.Name="displayContent";this.content.Dock=DockStyle.Top;this.content.AutoSize=true;this.content.AutoSizeMode=AutoSizeMode.GrowAndShrink;this.content.ColumnCount=1;this.content.RowCount=4;this.content.Padding=new(20);
        this.content.ColumnStyles.Add(new(SizeType.Percent,100F));for(var i=0;i<4;i++)this.content.RowStyles.Add(new(SizeType.AutoSize));
        this.workspace.Name="displayWorkspace";this.workspace.AutoSize=true;this.workspace.Dock=DockStyle.Fill;this.workspace.ColumnCount=2;this.workspace.RowCount=1;this.workspace.Margin=Padding.Empty;
        this.workspace.ColumnStyles.Add(new(SizeType.Percent,100F));this.workspace.ColumnStyles.Add(new(SizeType.Absolute,320F));this.workspace.RowStyles.Add(new(SizeType.AutoSize));
        this.arrangementCard.Name="arrangementCard";this.arrangementCard.Dock=DockStyle.Fill;this.arrangementCard.MinimumSize=new(0,420);this.arrangementCard.Padding=new(16);this.arrangementCard.Margin=new(0,0,16,0);
        this.diagram.Name="monitorArrangement";this.diagram.Dock=DockStyle.Fill;this.diagram.Margin=Padding.Empty;this.arrangementCard.Controls.Add(this.diagram);this.arrangementCard.Controls.Add(this.toolbar);
        this.editorCard.Name="editorCard";this.editorCard.AutoSize=true;this.editorCard.Dock=DockStyle.Fill;this.editorCard.Padding=new(16);this.editorCard.Margin=Padding.Empty;
        this.editor.AutoSize=true;this.editor.Dock=DockStyle.Top;this.editor.ColumnCount=1;this.editor.RowCount=3;this.editor.Margin=Padding.Empty;this.editor.ColumnStyles.Add(new(SizeType.Percent,100F));for(var i=0;i<3;i++)this.editor.RowStyles.Add(new(SizeType.AutoSize));
        this.selectedTitle.Name="selectedMonitor";this.selectedTitle.AutoSize=true;this.selectedTitle.Dock=DockStyle.Fill;this.selectedTitle.UseMnemonic=false;this.selectedTitle.Font=new("Segoe UI Semibold",12F);this.selectedTitle.Margin=new(0,0,0,16);
        this.fields.Name="monitorSettings";this.fields.AutoSize=true;this.fields.Dock=DockStyle.Fill;this.fields.ColumnCount=2;this.fields.RowCount=7;this.fields.Margin=Padding.Empty;this.fields.ColumnStyles.Add(new(SizeType.Percent,50F));this.fields.ColumnStyles.Add(new(SizeType.Percent,50F));
        this.resolution.Name="resolution";this.frequency.Name="frequency";this.rotation.Name="rotation";this.depth.Name="desktopDepth";this.resolution.Dock=this.frequency.Dock=this.rotation.Dock=this.depth.Dock=DockStyle.Fill;this.resolution.DropDownStyle=this.frequency.DropDownStyle=this.rotation.DropDownStyle=this.depth.DropDownStyle=ComboBoxStyle.DropDownList;
        this.positionX.Name="positionX";this.positionY.Name="positionY";this.positionX.Minimum=this.positionY.Minimum=-131072;this.positionX.Maximum=this.positionY.Maximum=131072;this.positionX.Dock=this.positionY.Dock=DockStyle.Fill;
        this.primary.Name="primaryMonitor";this.primary.AutoSize=true;this.primary.Dock=DockStyle.Fill;this.facts.Name="displayFacts";this.facts.AutoSize=true;this.facts.Dock=DockStyle.Fill;this.facts.Margin=new(0,12,0,0);
        this.editor.Controls.Add(this.selectedTitle,0,0);this.editor.Controls.Add(this.fields,0,1);this.editor.Controls.Add(this.facts,0,2);
        this.editorCard.Controls.Add(this.editor);
        this.workspace.Controls.Add(this.arrangementCard,0,0);this.workspace.Controls.Add(this.editorCard,1,0);
        this.shortcutsCard.Name="shortcutsCard";this.shortcutsCard.AutoSize=true;this.shortcutsCard.Dock=DockStyle.Fill;this.shortcutsCard.Margin=new(0,16,0,0);this.shortcutsCard.Padding=new(16);
        this.links.Name="displayLinks";this.links.AutoSize=true;this.links.AutoSizeMode=AutoSizeMode.GrowAndShrink;this.links.Dock=DockStyle.Top;this.links.WrapContents=true;this.links.Margin=Padding.Empty;this.shortcutsCard.Controls.Add(this.links);
        this.content.Controls.Add(this.heading,0,0);this.content.Controls.Add(this.message,0,1);this.content.Controls.Add(this.workspace,0,2);this.content.Controls.Add(this.shortcutsCard,0,3);
        this.viewport.Controls.Add(this.content);
        this.footer.Dock=DockStyle.Bottom;this.footer.AutoSize=true;this.footer.AutoSizeMode=AutoSizeMode.GrowAndShrink;this.footer.WrapContents=true;this.footer.FlowDirection=FlowDirection.RightToLeft;this.footer.Padding=new(20,12,12,12);
        this.apply.Name="applyDisplay";this.apply.Accent=true;this.discard.Name="discardDisplay";
        this.pending.Name="pendingDisplay";this.pending.AutoSize=true;this.pending.Margin=new(8);
        this.footer.Controls.Add(this.apply);this.footer.Controls.Add(this.discard);this.footer.Controls.Add(this.pending);
        this.Controls.Add(this.viewport);this.Controls.Add(this.footer);
        this.AutoScaleDimensions=new(96F,96F);this.AutoScaleMode=AutoScaleMode.Dpi;this.Size=new(900,680);this.Name="DisplayView";
        this.fields.ResumeLayout(false);this.fields.PerformLayout();this.content.ResumeLayout(false);this.content.PerformLayout();this.toolbar.ResumeLayout(false);this.toolbar.PerformLayout();this.footer.ResumeLayout(false);this.footer.PerformLayout();this.ResumeLayout(false);this.PerformLayout();
    }
}
