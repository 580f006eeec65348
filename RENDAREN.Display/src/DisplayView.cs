/*
 * Hosts a monitor arrangement editor: it reads the current display state from a backend, keeps a
 * parallel array of pending per-monitor edits, and shows them in a diagram and a settings panel.
 * Every user change goes through EditSelected or Arrange, which replace the edit array and then
 * redraw the diagram, refill the editor and recompute which controls are enabled. Applying sends
 * the edits to a preview service and asks the user to keep or revert within a countdown, then
 * reloads from the backend. System display-change notifications are debounced by a timer. If edits
 * are pending when such a notification arrives, the view is marked stale instead of being
 * reloaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using RENDAREN.Theming;
using RENDAREN.UI.WinForms;
using static RENDAREN.Display.DisplayTexts;

namespace RENDAREN.Display;

public partial class DisplayView : UserControl, IPaletteAware
{
    /// <summary>
    /// Source of the monitor list; Read runs on a thread-pool thread in ReloadAsync.
    /// </summary>
    private readonly IDisplayBackend backend;
    private readonly IDisplayPreviewService previews;
    /// <summary>
    /// filling is true while controls are filled from code, so their change handlers ignore the
    /// change. busy covers an apply in progress. stale means the system layout changed underneath
    /// pending edits, and it blocks editing until a reload. reflowing blocks re-entry into
    /// ReflowWorkspace.
    /// </summary>
    private bool filling, busy, loaded, stale, subscribed, reflowing;
    /// <summary>
    /// Null until the first reflow, so the first call always picks a layout.
    /// </summary>
    private bool? wideSettings;
    /// <summary>
    /// Empty and not writable until the first successful read, which disables almost every control.
    /// </summary>
    private DisplayState state = new([], false, "Empty");
    /// <summary>
    /// One edit per monitor in state, matched by Id. SetState resets it to the monitors' current
    /// values.
    /// </summary>
    private MonitorEdit[] edits = [];
    private ThemePalette palette = ThemePalette.Light;
    /// <summary>
    /// One-shot debounce: DisplayChanged restarts it, and the Tick handler stops it before acting.
    /// Several notifications within 350 ms therefore cause one reload.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 350 };
    private readonly List<Form> identifiers = [];
    private readonly List<(Label Label, Control Control)> settings = [];
    private readonly ContextMenuStrip monitorMenu = new();
    private readonly ContextMenuStrip arrangeMenu = new();
    private readonly ContextMenuStrip exportMenu = new();

    private static string T(string key) => DisplayTexts.Get(key);
    /// <summary>
    /// SingleOrDefault throws if two monitors share the selected Id, and returns null when nothing
    /// is selected.
    /// </summary>
    private DisplayMonitor? Selected => state.Monitors.SingleOrDefault(m => m.Id == diagram.SelectedMonitorId);
    private MonitorEdit? SelectedEdit => edits.SingleOrDefault(m => m.Id == diagram.SelectedMonitorId);
    /// <summary>
    /// A monitor counts as changed when its edit differs from a fresh MonitorEdit of its current
    /// values, or when it has no edit at all.
    /// </summary>
    public bool HasChanges => state.Monitors.Any(m => edits.SingleOrDefault(e => e.Id == m.Id) != MonitorEdit.From(m));
    public bool IsBusy => busy;
    /// <summary>
    /// Parameterless constructor wires the local display backend and the preview client. The other
    /// constructor lets both be supplied.
    /// </summary>
    public DisplayView() : this(LocalDisplay.Create(), new DisplayPreviewClient()) { }

    public DisplayView(IDisplayBackend backend, IDisplayPreviewService previews)
    {
        this.backend = backend; this.previews = previews; InitializeComponent();
        refresh.Icon = LineIcon.Refresh; identify.Icon = LineIcon.List; export.Text = T("Export");
        export.Icon = LineIcon.Browse; export.Click += (_, _) => exportMenu.Show(export, new(0, export.Height));
        exportMenu.Items.Add(T("SaveProfile"), null, (_, _) => ExportProfile(true, false));
        exportMenu.Items.Add(T("CopyProfile"), null, (_, _) => ExportProfile(false, false));
        exportMenu.Items.Add(T("CopyRestoreCommand"), null, (_, _) => ExportProfile(false, true));
        refresh.Text = T("Refresh"); identify.Text = T("Identify"); arrange.Text = T("Arrange"); extend.Text = T("Extend");
        clone.Text = T("Clone"); apply.Text = T("Apply"); discard.Text = T("Discard"); primary.Text = T("Primary");
        diagram.Text = T("NoMonitors"); diagram.AccessibleName = T("Arrangement");
        // Adds six label/control pairs in a single column first. The loop below moves them into
        // the final grid.
        AddField("Resolution", resolution, 0); AddField("RefreshRate", frequency, 1); AddField("Rotation", rotation, 2);
        AddField("Depth", depth, 3); AddField("PositionX", positionX, 4); AddField("PositionY", positionY, 5);
        fields.Controls.Add(primary,1,6); fields.RowStyles.Add(new(SizeType.AutoSize));
        // Lays the six settings out two per row, label above control. For example i=3 (Depth) goes
        // to column 1, with its label in row 2 and its control in row 3, so rows 0 to 5 are used
        // and row 6 is left for the primary checkbox.
        for (var i = 0; i < settings.Count; i++)
        {
            fields.SetCellPosition(settings[i].Label,new(i % 2,i / 2 * 2));
            fields.SetCellPosition(settings[i].Control,new(i % 2,i / 2 * 2 + 1));
            settings[i].Label.Dock=DockStyle.Fill;settings[i].Label.Margin=new(0,4,8,4); settings[i].Control.Margin=new(0,0,8,10);
        }
        fields.SetCellPosition(primary,new(0,6)); fields.SetColumnSpan(primary,2);
        heading.Text=ToolName; arrangementCard.Title=T("ArrangementTitle"); shortcutsCard.Title=T("ShortcutsTitle");
        // Runs only now because ReflowWorkspace returns early until all six settings exist.
        ReflowWorkspace();
        rotation.Items.AddRange([T("Landscape"),T("Portrait"),T("LandscapeFlipped"),T("PortraitFlipped")]);
        refresh.Click+=async(_,_)=>{if(ConfirmDiscard())await ReloadAsync();};
        identify.Click+=(_,_)=>{try{Identify();}catch(Exception ex){ShowError(ex);}};
        // When stale, the pending edits refer to a layout that no longer exists, so discarding
        // reloads. Otherwise it only resets the edits to the state already held.
        discard.Click+=async(_,_)=>{if(stale)await ReloadAsync();else SetState(state);};
        apply.Click+=async(_,_)=>await ApplyAsync();
        // Extend and Clone must stay the first two items of this menu, because UpdateState skips
        // two menu items and gives its own rule to the arrange items added below.
        arrangeMenu.Items.Add(T("Extend"),null,async(_,_)=>await ApplyAsync("extend"));
        arrangeMenu.Items.Add(T("Clone"),null,async(_,_)=>await ApplyAsync("clone"));
        arrangeMenu.Items.Add(new ToolStripSeparator());
        extend.Click+=async(_,_)=>await ApplyAsync("extend"); clone.Click+=async(_,_)=>await ApplyAsync("clone");
        diagram.SelectedMonitorChanged+=(_,_)=>PopulateEditor();
        diagram.MonitorMoved+=(_,e)=>EditSelected(edit=>edit with{X=e.Position.X,Y=e.Position.Y});
        diagram.EditRequested += (_, _) => { resolution.Focus(); viewport.ScrollControlIntoView(fields); resolution.DroppedDown = resolution.Enabled; };
        diagram.ContextMenuStrip = monitorMenu;
        monitorMenu.Opening += (_, _) => BuildMonitorMenu();
        arrangeMenu.Items.Add(T("SideBySide"),null,(_,_)=>Arrange("side"));
        arrangeMenu.Items.Add(T("AlignTop"),null,(_,_)=>Arrange("top"));
        arrangeMenu.Items.Add(T("AlignBottom"),null,(_,_)=>Arrange("bottom"));
        arrangeMenu.Items.Add(T("AlignCenter"),null,(_,_)=>Arrange("center"));
        arrange.Click+=(_,_)=>arrangeMenu.Show(arrange,new(0,arrange.Height));
        // Choosing a size picks the mode at that size that keeps the current bit depth first, then
        // the refresh rate nearest the current one. With modes 32-bit 144 Hz, 32-bit 59 Hz and
        // 16-bit 60 Hz and a current 32-bit 60 Hz, it picks 32-bit 59 Hz.
        resolution.SelectedIndexChanged+=(_,_)=>{if(filling||resolution.SelectedItem is not ResolutionChoice size||SelectedEdit is null)return;
            var modes=AvailableModes().Where(m=>m.Width==size.Width&&m.Height==size.Height).ToArray();
            var best=modes.OrderBy(m=>m.BitsPerPixel==SelectedEdit!.BitsPerPixel?0:1).ThenBy(m=>Math.Abs(m.Hertz-SelectedEdit!.Hertz)).First();
            EditSelected(value=>value with{Width=best.Width,Height=best.Height,Hertz=best.Hertz,BitsPerPixel=best.BitsPerPixel});};
        frequency.SelectedIndexChanged+=(_,_)=>{if(!filling&&frequency.SelectedItem is int hz)EditSelected(value=>value with{Hertz=hz});};
        depth.SelectedIndexChanged+=(_,_)=>{if(!filling&&depth.SelectedItem is int bits)EditSelected(value=>value with{BitsPerPixel=bits});};
        // A change between landscape and portrait parity swaps width and height. For example,
        // 1920×1080 at rotation 0 set to Portrait (1) becomes 1080×1920, while 0 to 2 keeps the
        // size.
        rotation.SelectedIndexChanged+=(_,_)=>{if(!filling&&rotation.SelectedIndex>=0)EditSelected(value=>value.Rotation%2!=rotation.SelectedIndex%2?value with{Width=value.Height,Height=value.Width,Rotation=rotation.SelectedIndex}:value with{Rotation=rotation.SelectedIndex});};
        positionX.ValueChanged+=(_,_)=>{if(!filling)EditSelected(value=>value with{X=(int)positionX.Value});}; positionY.ValueChanged+=(_,_)=>{if(!filling)EditSelected(value=>value with{Y=(int)positionY.Value});};
        // Only a check is acted on. UpdateState disables the box while it is checked, so it cannot
        // be unchecked directly. Primary moves only by checking it on another monitor.
        primary.CheckedChanged+=(_,_)=>{if(!filling&&primary.Checked&&SelectedEdit is not null){edits=DisplayLayout.NormalizePrimary(edits,SelectedEdit.Id);UpdateDiagram();PopulateEditor();}};
        AddLink("Scale","ms-settings:display"); AddLink("TextSize","ms-settings:easeofaccess-display"); AddLink("Advanced","ms-settings:display-advanced");
        AddLink("ClearType","cttune.exe"); AddLink("ColorManagement","colorcpl.exe");
        var appearanceLinks=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=true,Name="appearanceLinks"};
        var tabs=new RendarenTabControl{Name="displayShortcuts",Dock=DockStyle.Top,Height=160};var first=new TabPage(T("DisplaySettings")){Name="displaySettings",AutoScroll=true};var second=new TabPage(T("Appearance")){Name="appearance",AutoScroll=true};
        shortcutsCard.Controls.Remove(links);links.Dock=DockStyle.Fill;links.FlowDirection=FlowDirection.LeftToRight;links.AutoSize=false;links.AutoScroll=true;first.Controls.Add(links);second.Controls.Add(appearanceLinks);tabs.TabPages.AddRange([first,second]);shortcutsCard.Controls.Add(tabs);PaletteTabPainter.SetIcon(first,"display.settings",LineIcon.List);PaletteTabPainter.SetIcon(second,"display.appearance",LineIcon.Settings);
        AddLink("Themes","ms-settings:themes",container:appearanceLinks);AddLink("Background","ms-settings:personalization-background",container:appearanceLinks);AddLink("Colors","ms-settings:personalization-colors",container:appearanceLinks);
        AddLink("ScreenSaver","rundll32.exe","shell32.dll,Control_RunDLL desk.cpl,,1",appearanceLinks);
        // With pending edits, a system change marks the view stale instead of reloading, so the
        // user's edits are not silently replaced.
        refreshTimer.Tick+=async(_,_)=>{refreshTimer.Stop();if(busy)return;if(HasChanges){stale=true;UpdateState();}else await ReloadAsync();};
        ApplyPalette(ThemeResolver.LoadActive()); UpdateState();
    }

    /// <summary>
    /// Adds a label and control to the given row and records the pair for the constructor's later
    /// grid placement and the six-item check in ReflowWorkspace.
    /// </summary>
    private void AddField(string key,Control control,int row)
    {
        var label=new Label{Text=T(key),AutoSize=true,Anchor=AnchorStyles.Left,Margin=new(0,6,12,6)};
        control.AccessibleName=label.Text;control.Margin=new(0,3,0,3);fields.Controls.Add(label,0,row);fields.Controls.Add(control,1,row);fields.RowStyles.Add(new(SizeType.AutoSize));
        settings.Add((label,control));
    }

    private int LogicalToDeviceUnits(int value) => RendarenWinFormsCompat.LogicalToDeviceUnits(this, value);

    /// <summary>
    /// Switches between two columns (diagram beside a fixed 320-unit editor) at client widths of
    /// 840 logical units or more, and stacked rows below that. Both values are scaled for DPI.
    /// </summary>
    private void ReflowWorkspace()
    {
        if(reflowing||settings.Count!=6)return;
        var wide=ClientSize.Width>=LogicalToDeviceUnits(840);
        // Skips relayout when the width class is unchanged, so most resize events cost nothing.
        if(wideSettings==wide)return;
        reflowing=true;workspace.SuspendLayout();
        try
        {
            workspace.ColumnCount=wide?2:1;workspace.RowCount=wide?1:2;
            workspace.ColumnStyles.Clear();workspace.RowStyles.Clear();
            workspace.ColumnStyles.Add(new(SizeType.Percent,100));
            if(wide)workspace.ColumnStyles.Add(new(SizeType.Absolute,LogicalToDeviceUnits(320)));
            workspace.RowStyles.Add(new(SizeType.AutoSize));if(!wide)workspace.RowStyles.Add(new(SizeType.AutoSize));
            workspace.SetCellPosition(editorCard,new(wide?1:0,wide?0:1));
            arrangementCard.MinimumSize=new(0,LogicalToDeviceUnits(wide?420:340));
            arrangementCard.Margin=new(0,0,wide?LogicalToDeviceUnits(16):0,wide?0:LogicalToDeviceUnits(16));
            wideSettings=wide;
        }
        finally{workspace.ResumeLayout(true);reflowing=false;}
    }

    private void AddLink(string key,string target,string arguments="",FlowLayoutPanel? container=null)
    {var button=new RendarenToolbarButton{Text=T(key),Name="display"+key};button.Click+=(_,_)=>Open(target,arguments);(container??links).Controls.Add(button);}

    /// <summary>
    /// Async void because it overrides an event method. Subscribing and the first read happen once,
    /// and never at design time.
    /// </summary>
    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (loaded || DesignMode || LicenseManager.UsageMode == LicenseUsageMode.Designtime) return;
        // subscribed records the static subscription so Dispose removes it only if it was added.
        loaded = true; SystemEvents.DisplaySettingsChanged += DisplayChanged; subscribed = true; await ReloadAsync();
    }

    /// <summary>
    /// SystemEvents can raise this off the UI thread, so the timer restart is marshalled through
    /// BeginInvoke. InvalidOperationException covers a handle destroyed between the check and the
    /// call.
    /// </summary>
    private void DisplayChanged(object? sender, EventArgs e)
    {
        if (IsDisposed || Disposing || !IsHandleCreated) return;
        try { BeginInvoke((System.Action)(() => { if (!IsDisposed && !busy) { refreshTimer.Stop(); refreshTimer.Start(); } })); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Reads the display state off the UI thread and installs it. On any failure it installs an
    /// empty state with reason "Unavailable" and shows the error, unless the control is already
    /// disposed.
    /// </summary>
    private async Task ReloadAsync()
    {
        filling=true;
        try
        {
            var reloaded=await Task.Run(()=>backend.Read());
            SetState(reloaded);
        }
        catch(Exception error)
        {
            if (!IsDisposed)
            {
                SetState(new([],false,"Unavailable"));
                ShowError(error);
            }
        }
        finally
        {
            filling=false;
            if (!IsDisposed)
            {
                UpdateState();
            }
        }
    }

    /// <summary>
    /// Replaces state and rebuilds every edit from it, dropping pending changes and clearing stale.
    /// </summary>
    internal void SetState(DisplayState next)
    {
        state=next;edits=next.Monitors.Select(MonitorEdit.From).ToArray();stale=false;
        UpdateDiagram();PopulateEditor();
    }

    /// <summary>
    /// Applies the transform to the selected edit only, then re-normalizes primary around the edit
    /// currently marked primary. Single there requires exactly one such edit. Nothing happens while
    /// busy, read-only or with no selection.
    /// </summary>
    private void EditSelected(Func<MonitorEdit,MonitorEdit> edit)
    {
        if(busy||!state.Writable||SelectedEdit is not{} selected)return;
        edits=edits.Select(e=>e.Id==selected.Id?edit(e):e).ToArray();
        edits=DisplayLayout.NormalizePrimary(edits,edits.Single(e=>e.Primary).Id);
        UpdateDiagram();PopulateEditor();
    }

    /// <summary>
    /// Lists the selected monitor's modes, with width and height swapped when the pending rotation
    /// has a different landscape/portrait parity from the monitor's current rotation, so sizes
    /// match the edited orientation.
    /// </summary>
    private IEnumerable<DisplayMode> AvailableModes()
    {
        if(Selected is not{}monitor||SelectedEdit is not{}edit)return[];
        return monitor.Modes.Select(m=>edit.Rotation%2!=monitor.Rotation%2?m with{Width=m.Height,Height=m.Width}:m);
    }

    /// <summary>
    /// Fills the controls as a cascade from the selected edit: all distinct sizes, then the depths
    /// available at the edit's size, then the rates at that size and depth, highest first. filling
    /// keeps each assignment from feeding back into EditSelected.
    /// </summary>
    private void PopulateEditor()
    {
        filling=true;
        try
        {
            if(Selected is not{}monitor||SelectedEdit is not{}edit){selectedTitle.Text=T("NoMonitors");return;}
            selectedTitle.Text=Format("Selected",monitor.Number,monitor.Name)+(monitor.CloneCount>1?Format("CloneGroup",monitor.CloneCount):"");
            var modes=AvailableModes().ToArray();
            resolution.Items.Clear();
            resolution.Items.AddRange(modes.Select(m=>new ResolutionChoice(m.Width,m.Height)).Distinct().Cast<object>().ToArray());
            // ResolutionChoice is a record, so a new instance selects the equal item by value.
            resolution.SelectedItem=new ResolutionChoice(edit.Width,edit.Height);
            depth.Items.Clear();
            depth.Items.AddRange(modes.Where(m=>m.Width==edit.Width&&m.Height==edit.Height).Select(m=>m.BitsPerPixel).Distinct().Order().Cast<object>().ToArray());
            depth.SelectedItem=edit.BitsPerPixel;
            frequency.Items.Clear();
            frequency.Items.AddRange(modes.Where(m=>m.Width==edit.Width&&m.Height==edit.Height&&m.BitsPerPixel==edit.BitsPerPixel)
                .Select(m=>m.Hertz).Distinct().OrderByDescending(hz=>hz).Cast<object>().ToArray());
            frequency.SelectedItem=edit.Hertz;rotation.SelectedIndex=edit.Rotation;
            positionX.Value=edit.X;positionY.Value=edit.Y;primary.Checked=edit.Primary;
            // Facts describe the monitor as read, not the pending edit. Scale 0 or less, a null
            // bit depth and a null HDR value are all shown as unknown.
            facts.Text=Format("Facts",monitor.Hertz.ToString("0.##"),monitor.ScalePercent>0?monitor.ScalePercent+" %":T("Unknown"),
                monitor.BitsPerChannel?.ToString()??T("Unknown"),monitor.Hdr is null?T("Unknown"):monitor.Hdr.Value?T("On"):T("Off"));
        }
        finally{filling=false;UpdateState();}
    }

    /// <summary>
    /// Rebuilds all tiles from the edits. A tile is flagged as changed when its edit differs from
    /// its monitor's current values. Single requires every edit Id to exist in state.
    /// </summary>
    private void UpdateDiagram()
    {
        diagram.SetMonitors(edits.Select(edit=>
        {var monitor=state.Monitors.Single(m=>m.Id==edit.Id);
            return new RendarenMonitorTile(edit.Id,monitor.Number.ToString(),edit.Bounds,
                $"{edit.Width} × {edit.Height}\n{edit.Hertz} Hz · {monitor.ScalePercent} %",edit.Primary,edit!=MonitorEdit.From(monitor));}));
        UpdateState();
    }

    /// <summary>
    /// Recomputes enabled states and texts from state, edits, busy and stale. It is called after
    /// nearly every change, so it must stay cheap and side-effect free apart from the controls.
    /// </summary>
    private void UpdateState()
    {
        if (IsDisposed) return;
        var errors=DisplayLayout.Validate(state,new(state.Fingerprint,edits,null));
        // any gates all editing: the state must be writable, no apply or stale condition may be
        // present, and a monitor must be selected.
        var any=state.Writable&&!busy&&!stale&&Selected is not null;
        diagram.ReadOnly=!any;fields.Enabled=any;export.Enabled=!busy&&state.Monitors.Count>0;refresh.Enabled=!busy;identify.Enabled=!busy&&state.Monitors.Count>0;
        arrange.Enabled=any&&state.Monitors.Sum(m=>m.CloneCount)>1;
        foreach(var item in arrangeMenu.Items.OfType<ToolStripMenuItem>().Skip(2))item.Enabled=any&&edits.Length>1;
        extend.Enabled=clone.Enabled=!busy&&state.Writable&&state.Monitors.Sum(m=>m.CloneCount)>1;
        // Apply also needs the pending layout to pass validation. The primary checkbox is disabled
        // while checked.
        apply.Enabled=any&&HasChanges&&errors.Count==0;discard.Enabled=!busy&&HasChanges;primary.Enabled=any&&!primary.Checked;pending.Text=busy?T("Busy"):HasChanges?T("Pending"):T("Unchanged");
        // Message priority is stale, then the reason the state is read-only, then the first
        // validation error, then the hint.
        message.Text=stale?T("Error_Stale"):!state.Writable?T(state.Reason=="Remote"?"Remote":state.Reason=="Session"?"Session":"Unavailable"):
            HasChanges&&errors.Count>0?T("Error_"+errors[0]):T("Hint");
        // Caps label widths so their AutoSize wraps text. Math.Max keeps the width at least 1 when
        // the client area is very narrow.
        message.MaximumSize=new Size(Math.Max(1,ClientSize.Width-content.Padding.Horizontal),0);
        facts.MaximumSize=new Size(Math.Max(1,editorCard.ClientSize.Width-editorCard.Padding.Horizontal),0);
    }

    /// <summary>
    /// "side" lays all edits out side by side. The other edges align edits relative to the selected
    /// one.
    /// </summary>
    private void Arrange(string edge)
    {
        if(SelectedEdit is null||!state.Writable||busy)return;
        edits=edge=="side"?DisplayLayout.SideBySide(edits):DisplayLayout.Align(edits,SelectedEdit.Id,edge);
        UpdateDiagram();PopulateEditor();
    }

    /// <summary>
    /// Asks only when changes are pending. The default button is No.
    /// </summary>
    private bool ConfirmDiscard()=>!HasChanges||RendarenMessageBox.Show(this,T("DiscardQuestion"),ToolName,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)==DialogResult.Yes;

    public bool CanClose() => !busy && ConfirmDiscard();

    /// <summary>
    /// Topology requests (extend or clone) first ask to discard pending changes. The permission
    /// demand comes last, so it is not shown when another guard already refuses.
    /// </summary>
    private async Task ApplyAsync(string? topology = null)
    {
        if (busy || !state.Writable || stale || (topology is not null && !ConfirmDiscard()) || !RendarenPermissions.Demand(this,"rendaren.display.write",T("Apply"))) return;
        busy = true; refreshTimer.Stop(); UpdateState();
        try
        {
            // The session is disposed after the decision whatever the outcome. A status other than
            // committed or reverted is raised as an error.
            await using var session = await previews.BeginAsync(new(state.Fingerprint, edits, topology));
            var keep = ConfirmPreview(session);
            var result = await session.DecideAsync(keep);
            if (result.Status is not ("committed" or "reverted")) throw new InvalidOperationException(result.Error ?? result.Status);
            if (result.State is not null) SetState(result.State);
            // A keep that did not end in committed means the change was rolled back, and the user
            // is told so.
            if (keep && result.Status != "committed") RendarenMessageBox.Show(this, T("Reverted"), ToolName);
        }
        catch(Exception error)
        {
            if (!IsDisposed) ShowError(error);
        }
        finally
        {
            busy = false;
            if (!IsDisposed)
            {
                UpdateState();
                // Always reloads afterwards, so the view reflects the real layout whether the
                // change was kept, reverted or failed.
                await ReloadAsync();
            }
        }
    }

    /// <summary>
    /// Shows the previewed layout with a countdown and returns true only when Keep is clicked.
    /// Enter and Escape both map to Revert.
    /// </summary>
    private bool ConfirmPreview(IDisplayPreview session)
    {
        using var dialog=new RendarenDialog{Text=T("KeepTitle"),ClientSize=new(560,260),StartPosition=FormStartPosition.CenterParent};
        var panel=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(16),ColumnCount=1,RowCount=3};
        panel.ColumnStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.AutoSize));
        var countdown=new Label{Dock=DockStyle.Fill,AutoSize=true};
        var summary=new RendarenTextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,
            Text=string.Join(Environment.NewLine,session.Preview.State.Monitors.Select(m=>$"{m.Number}: {m.Width} × {m.Height} · {m.Hertz:0.##} Hz · ({m.X}, {m.Y})"))};
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=true};
        var keep=new RendarenToolbarButton{Text=T("Keep"),DialogResult=DialogResult.Yes,Accent=true};
        var revert=new RendarenToolbarButton{Text=T("Revert"),DialogResult=DialogResult.No};buttons.Controls.Add(keep);buttons.Controls.Add(revert);
        panel.Controls.Add(countdown,0,0);panel.Controls.Add(summary,0,1);panel.Controls.Add(buttons,0,2);
        dialog.Controls.Add(panel);dialog.AcceptButton=revert;dialog.CancelButton=revert;dialog.UseTheme(palette);
        var watch=Stopwatch.StartNew();
        // Remaining time is the preview's seconds minus whole elapsed seconds. With 15 s and 4.6 s
        // elapsed it shows 11. The dialog closes as a revert when the time reaches 0 or the
        // session completes on its own.
        void Tick()
        {
            var seconds=Math.Max(0,session.Preview.Seconds-(int)watch.Elapsed.TotalSeconds);
            countdown.Text=Format("Countdown",seconds);
            if(session.Completion.IsCompleted||seconds==0){dialog.DialogResult=DialogResult.No;dialog.Close();}
        }
        // Tick runs once before the timer starts, so the countdown text is set before the dialog
        // appears.
        using var timer=new System.Windows.Forms.Timer{Interval=200};timer.Tick+=(_,_)=>Tick();Tick();timer.Start();
        return dialog.ShowDialog(FindForm()!)==DialogResult.Yes;
    }

    /// <summary>
    /// Rebuilt each time the menu opens. Items set the combo boxes' selection, so the same handlers
    /// and rules as the editor apply. Rates come from the frequency combo, which already holds the
    /// selected edit's rates.
    /// </summary>
    private void BuildMonitorMenu()
    {
        monitorMenu.Items.Clear();if(SelectedEdit is not{}edit)return;
        var resolution=new ToolStripMenuItem(T("Resolution"));
        foreach(var size in AvailableModes().Select(m=>new ResolutionChoice(m.Width,m.Height)).Distinct())
            resolution.DropDownItems.Add(new ToolStripMenuItem(size.ToString(),null,(_,_)=>this.resolution.SelectedItem=size){Checked=size.Width==edit.Width&&size.Height==edit.Height});
        var rate=new ToolStripMenuItem(T("RefreshRate"));
        foreach(var hz in frequency.Items.Cast<int>())rate.DropDownItems.Add(new ToolStripMenuItem(hz+" Hz",null,(_,_)=>frequency.SelectedItem=hz){Checked=hz==edit.Hertz});
        resolution.Enabled=rate.Enabled=state.Writable&&!busy&&!stale;
        monitorMenu.Items.Add(resolution);monitorMenu.Items.Add(rate);PaletteControls.Apply(monitorMenu,palette);
    }

    /// <summary>
    /// Shell execution lets ms-settings: URIs and plain executable names open. Failures are shown,
    /// not thrown.
    /// </summary>
    private void Open(string target, string arguments = "")
    {
        if(!RendarenPermissions.Demand(this,"rendaren.display.write",T("WindowsSettings")))return;
        try { Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true }); }
        catch (Exception error) { ShowError(error); }
    }

    /// <summary>
    /// Pending edits are included only when there are changes. Otherwise the profile reflects the
    /// current state alone.
    /// </summary>
    internal DisplayProfile ExportSnapshot()=>DisplayProfiles.Capture(state,HasChanges?edits:null);

    private void ExportProfile(bool save, bool command)
    {
        try
        {
            var profile=ExportSnapshot();
            if(save)
            {
                using var dialog=new SaveFileDialog{Filter="JSON (*.json)|*.json",DefaultExt="json",AddExtension=true,FileName="display-layout.json",Title=T(HasChanges?"ExportPlanned":"ExportCurrent"),OverwritePrompt=true};
                if(dialog.ShowDialog(this)==DialogResult.OK)DisplayProfiles.Save(dialog.FileName,profile,true);
            }
            else
            {
                Clipboard.SetText(command?DisplayRestoreCommand.Build(profile):DisplayProfiles.Serialize(profile));
                // This text stays until the next UpdateState rewrites the pending label.
                pending.Text=T("ExportCopied");
            }
        }
        catch(Exception error){ShowError(error);}
    }

    /// <summary>
    /// Closes any earlier identifiers and shows one per monitor that closes itself after 3 s. The
    /// copy taken by ToArray is needed because closing removes forms from the list.
    /// </summary>
    private void Identify()
    {
        foreach(var previous in identifiers.ToArray())previous.Close();
        identifiers.Clear();
        foreach(var monitor in state.Monitors)
        {
            var form=new RendarenMonitorIdentifier();identifiers.Add(form);
            form.ShowOnMonitor(FindForm(),monitor.Bounds,monitor.Number.ToString(),palette);
            var timer=new System.Windows.Forms.Timer{Interval=3000};timer.Tick+=(_,_)=>form.Close();
            // Closing, by timer or otherwise, disposes the timer and form and drops the form from
            // the list.
            form.FormClosed+=(_,_)=>{timer.Dispose();identifiers.Remove(form);form.Dispose();};timer.Start();
        }
    }
    private void ShowError(Exception error)=>RendarenMessageBox.Show(this,T("Failed")+Environment.NewLine+error.Message,ToolName,MessageBoxButtons.OK,MessageBoxIcon.Error);

    public void ApplyPalette(ThemePalette value)
    {
        palette=value;BackColor=value.Canvas;ForeColor=value.Text;PaletteControls.Apply(viewport,value);PaletteControls.Apply(footer,value);
        viewport.BackColor=content.BackColor=value.Canvas;
        foreach(var card in new[]{arrangementCard,editorCard,shortcutsCard})card.ApplyPalette(value);
        diagram.ApplyPalette(value);foreach(var form in identifiers.OfType<RendarenMonitorIdentifier>())form.ApplyPalette(value);
        message.ForeColor=facts.ForeColor=pending.ForeColor=value.Muted;
        PaletteControls.Apply(arrangeMenu,value);PaletteControls.Apply(exportMenu,value);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // A size change can arrive from InitializeComponent before the labels exist, so this guard
        // skips the update then.
        if(message!=null)
        {
            ReflowWorkspace();
            UpdateState();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Removing the handler matters because SystemEvents is static and would otherwise keep
            // this control referenced.
            if (subscribed) SystemEvents.DisplaySettingsChanged -= DisplayChanged;
            refreshTimer.Dispose();
            foreach (var form in identifiers.ToArray()) form.Close();
            exportMenu.Dispose();
            monitorMenu.Dispose();
            arrangeMenu.Dispose();
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    private sealed record ResolutionChoice(int Width, int Height)
    {
        public override string ToString() => $"{Width} × {Height}";
    }
}
