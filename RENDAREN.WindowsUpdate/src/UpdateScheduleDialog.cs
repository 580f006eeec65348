/*
 * Lets an elevated user schedule the updates handed to the dialog for a chosen local time, and
 * cancel scheduled jobs that are still pending. The constructor builds the layout, applies the
 * chrome palette and wires the events. The job list loads when the form is first shown and reloads
 * after each successful create or cancel. Each action disables its button while the service call
 * runs, then re-evaluates it from selection, elevation and job state. Every await is followed by
 * an IsDisposed check, because the dialog may be closed while a call is still in flight.
 */
using System.Runtime.InteropServices;
using RENDAREN.UI.WinForms;
using RENDAREN.WindowsUpdate.ServiceApi;

namespace RENDAREN.WindowsUpdate;

internal sealed class UpdateScheduleDialog:RendarenChromeForm
{
    /// <summary>
    /// The updates passed in are fixed for the dialog's lifetime; their count appears in the
    /// confirmation text, and an empty list keeps scheduling disabled.
    /// </summary>
    readonly IReadOnlyList<UpdateItem> selected;
    readonly RendarenDateTimePicker dateTime=new() { Width=260 };
    readonly ListBox plans=new() { Dock=DockStyle.Fill, IntegralHeight=false };
    readonly RendarenButton schedule=new() { Width=170,Height=34 };
    readonly RendarenButton delete=new() { Width=170,Height=34 };
    readonly Label status=new() { AutoSize=true,MaximumSize=new(570,0) };

    internal UpdateScheduleDialog(IReadOnlyList<UpdateItem> updates)
    {
        selected=updates;Text=Strings.Plan_Title;Font=new("Segoe UI",10);ClientSize=new(640,440);MinimumSize=new(600,420);StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.Sizable;MaximizeBox=false;
        // Row 4, which holds the job list, is the only percent row, so it takes whatever height
        // the auto-sized rows leave when the form is resized.
        TableLayoutPanel panel=new() { Dock=DockStyle.Fill,Padding=new(16),ColumnCount=1,RowCount=7 };panel.ColumnStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.Percent,100));panel.RowStyles.Add(new(SizeType.AutoSize));panel.RowStyles.Add(new(SizeType.AutoSize));
        Label description=new() { AutoSize=true,MaximumSize=new(590,0),Text=Strings.Plan_Description,Margin=new(0,0,0,12) };
        FlowLayoutPanel createRow=new() { AutoSize=true,WrapContents=true,Dock=DockStyle.Top };
        createRow.Controls.Add(new Label { Text=Strings.Plan_DueDate,AutoSize=true,Margin=new(0,9,8,0) });createRow.Controls.Add(dateTime);schedule.Text=Strings.Plan_ConfirmButton;schedule.FlatStyle=FlatStyle.Flat;schedule.Enabled=selected.Count>0&&UpdateAgent.IsElevated;createRow.Controls.Add(schedule);
        Label note=new() { AutoSize=true,MaximumSize=new(590,0),Text=Strings.Plan_SessionNote,Margin=new(0,8,0,16) };
        Label existing=new() { AutoSize=true,Text=Strings.Plan_Existing,Font=new(Font,FontStyle.Bold),Margin=new(0,4,0,7) };
        // Delete starts disabled until a pending job is selected; close becomes the form's
        // CancelButton below, so Esc also dismisses the dialog.
        FlowLayoutPanel buttons=new() { AutoSize=true,Dock=DockStyle.Top };delete.Text=Strings.Plan_CancelButton;delete.FlatStyle=FlatStyle.Flat;delete.Enabled=false;buttons.Controls.Add(delete);RendarenButton close=new() { Text=Strings.Plan_CloseButton,Width=110,Height=34 };close.FlatStyle=FlatStyle.Flat;close.DialogResult=DialogResult.Cancel;buttons.Controls.Add(close);
        panel.Controls.Add(description,0,0);panel.Controls.Add(createRow,0,1);panel.Controls.Add(note,0,2);panel.Controls.Add(existing,0,3);panel.Controls.Add(plans,0,4);panel.Controls.Add(buttons,0,5);panel.Controls.Add(status,0,6);
        // Palette is read only after InitializeRendarenChrome has run and all controls are in
        // place, then pushed onto each control by hand.
        Controls.Add(panel);CancelButton=close;InitializeRendarenChrome();var palette=Palette;panel.BackColor=palette.Surface;panel.ForeColor=palette.Text;foreach(var label in new Control[] { description,note,existing,status,createRow,buttons }){label.BackColor=palette.Surface;label.ForeColor=palette.Text;}plans.BackColor=palette.Surface;plans.ForeColor=palette.Text;dateTime.ApplyPalette(palette);foreach(var button in new[] { schedule,delete,close }){button.BackColor=palette.Raised;button.ForeColor=palette.Text;button.FlatAppearance.BorderColor=palette.Border;}
        // Delete is enabled only for a selected PlanItem whose State is exactly "Pending", and
        // only when elevated. Loading on Shown rather than here lets the form appear before the
        // list call finishes.
        plans.SelectedIndexChanged+=(_,_)=>delete.Enabled=plans.SelectedItem is PlanItem { Plan.State: "Pending" }&&UpdateAgent.IsElevated;schedule.Click+=async(_,_)=>await CreatePlanAsync();delete.Click+=async(_,_)=>await CancelPlanAsync();Shown+=async(_,_)=>await ReloadPlansAsync();
    }

    async Task ReloadPlansAsync()
    {
        try
        {
            UpdateServiceJob[] result=await ServiceApi.UpdateServiceClient.ListAsync();
            if(IsDisposed)return;
            // EndUpdate sits in finally so redrawing resumes even if filling the list throws.
            plans.BeginUpdate();
            try
            {
                plans.Items.Clear();
                foreach(UpdateServiceJob plan in result)plans.Items.Add(new PlanItem(plan));
            }
            finally
            {
                plans.EndUpdate();
            }
        }
        catch(Exception ex)
        {
            // List failures, including those from the reload after a create or cancel, go to the
            // status label rather than a message box.
            if(!IsDisposed)status.Text=ex.Message;
        }
    }

    async Task CreatePlanAsync()
    {
        if(!RendarenPermissions.Demand(this,"windowsupdate.write",Strings.Plan_Title))return;
        DateTime localDue;
        try
        {
            localDue=dateTime.Value;
            // Only FormatException or ArgumentException from reading or validating the time become
            // a warning; nothing is sent to the service in that case.
            ScheduledUpdates.ValidateTime(localDue,DateTime.Now);
        }
        catch(Exception ex) when(ex is FormatException or ArgumentException)
        {
            RendarenMessageBox.Show(this,ex.Message,Strings.Plan_Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return;
        }
        // The default button is No; "g" formats the value as a short date plus short time.
        if(RendarenMessageBox.Show(this,string.Format(Strings.Plan_Confirm,selected.Count,localDue.ToString("g")),Strings.Plan_Title,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        schedule.Enabled=false;
        try
        {
            // The DateTimeOffset constructor takes its offset from the DateTime's Kind, so a local
            // or unspecified picker value gets the machine's local offset. Each update is sent as
            // its id and revision.
            UpdateServiceJob created=await ServiceApi.UpdateServiceClient.ScheduleAsync(new DateTimeOffset(localDue),selected.Select(u=>new UpdateSelection(u.Id,u.Revision)));
            if(IsDisposed)return;
            status.Text=string.Format(Strings.Plan_Created,created.DueUtc.ToLocalTime().ToString("g"));
            await ReloadPlansAsync();
        }
        catch(Exception ex)
        {
            if(!IsDisposed)RendarenMessageBox.Show(this,ex.Message,Strings.Plan_Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        finally
        {
            if(!IsDisposed)schedule.Enabled=selected.Count>0&&UpdateAgent.IsElevated;
        }
    }

    async Task CancelPlanAsync()
    {
        // The handler re-checks selection and state itself instead of relying on the button's
        // enabled state.
        if(plans.SelectedItem is not PlanItem item||item.Plan.State!="Pending")return;
        if(!RendarenPermissions.Demand(this,"windowsupdate.write",Strings.Plan_Title))return;
        if(RendarenMessageBox.Show(this,string.Format(Strings.Plan_DeleteConfirm,item.Plan.DueUtc.ToLocalTime().ToString("g")),Strings.Plan_Title,MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
        delete.Enabled=false;
        try
        {
            // Only the job id is sent; on success the status label is updated and the list
            // reloaded.
            await ServiceApi.UpdateServiceClient.CancelAsync(item.Plan.Id);
            if(IsDisposed)return;
            status.Text=Strings.Plan_Deleted;
            await ReloadPlansAsync();
        }
        catch(Exception ex)
        {
            if(!IsDisposed)RendarenMessageBox.Show(this,ex.Message,Strings.Plan_Title,MessageBoxButtons.OK,MessageBoxIcon.Warning);
        }
        finally
        {
            if(!IsDisposed)delete.Enabled=plans.SelectedItem is PlanItem { Plan.State: "Pending" }&&UpdateAgent.IsElevated;
        }
    }

    sealed record PlanItem(UpdateServiceJob Plan)
    {
        /// <summary>
        /// Renders local due time and update count through the format string, then " · " and the
        /// raw state, e.g. "… · Pending".
        /// </summary>
        public override string ToString()=>string.Format(Strings.Plan_ListItem,Plan.DueUtc.ToLocalTime().ToString("g"),Plan.UpdateCount)+" · "+Plan.State;
    }
}
