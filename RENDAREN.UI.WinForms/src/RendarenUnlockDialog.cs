/*
 * Shows a modal unlock dialog that takes an unlock code and submits it through
 * ManagementClient.Unlock. The constructor reads the management status once. If the service is
 * unavailable, it builds only a notice and a cancel button; otherwise it builds the header, code
 * field, message line and accept button. Editing the code refreshes the accept button, while
 * completing the code or clicking accept calls TryUnlock. A successful unlock opens the badge and
 * closes the dialog with OK after a short delay. A failure clears the code, and a retry time from
 * the status blocks input until a one-second timer sees that time pass.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RENDAREN.Management;
using RENDAREN.Theming;
namespace RENDAREN.UI.WinForms;

/// <summary>Asks for the unlock code that authorizes a protected removal.</summary>
public sealed class RendarenUnlockDialog:RendarenDialog
{
    /// <summary>
    /// Logical height at 96 DPI; Load converts it to device pixels once the real DPI is known.
    /// </summary>
    private const int CodeHeight=62;
    private readonly RendarenCodeBox code=new(){Dock=DockStyle.Top,Height=CodeHeight,Margin=new(0,10,0,0),AccessibleName=UiStrings.Unlock_Code};
    private readonly Label message=new(){AutoSize=false,Height=44,Dock=DockStyle.Fill,Margin=new(0,10,0,0),TextAlign=ContentAlignment.TopCenter};private readonly RendarenButton accept=new(){Text=UiStrings.Unlock_Accept,AutoSize=true,Accent=true};
    private readonly LockBadge badge=new(){Size=new(60,60),Margin=new(0,2,16,0)};
    private readonly Rule rule=new(){Height=1,Dock=DockStyle.Fill,Margin=new(0,16,0,16)};
    /// <summary>
    /// waiting polls once a second for the end of a retry wait; opening delays closing by 450 ms
    /// after success so the opened badge is visible.
    /// </summary>
    private readonly System.Windows.Forms.Timer waiting=new(){Interval=1000},opening=new(){Interval=450};
    /// <summary>
    /// A non-null value means throttled, and both UpdateAccept and TryUnlock refuse while it is
    /// set.
    /// </summary>
    private DateTimeOffset? retryAfter;
    /// <summary>Empty action produces the standalone unlock dialog chosen by the user.</summary>
    public RendarenUnlockDialog():this(""){}
    /// <summary>Creates a dialog naming the removal being unlocked.</summary>
    public RendarenUnlockDialog(string action)
    {
        // Read once here; its Unavailable flag decides which of the two layouts is built.
        ManagementStatus status=ManagementClient.Status(true);
        Text=UiStrings.Unlock_Title;
        StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;
        MinimizeBox=MaximizeBox=false;FormBorderStyle=FormBorderStyle.FixedDialog;ClientSize=new(520,340);
        AutoScaleDimensions=new(96,96);AutoScaleMode=AutoScaleMode.Dpi;
        var heading=new Font("Segoe UI Semibold",15);
        Disposed+=(_,_)=>heading.Dispose();
        var body=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(24,22,24,18),ColumnCount=1};
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        var header=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=2,Margin=Padding.Empty};
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Add appends an auto-sized row at RowCount and then increments it. AddHeader puts each
        // line in column 1 and re-spans the badge over every header row so it stays beside all the
        // text.
        header.Controls.Add(badge,0,0);void Add(TableLayoutPanel panel,Control control){panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.Controls.Add(control,0,panel.RowCount++);}
        void AddHeader(Label line){header.RowStyles.Add(new RowStyle(SizeType.AutoSize));header.Controls.Add(line,1,header.RowCount++);header.SetRowSpan(badge,header.RowCount);}
        Add(body,header);
        if(status.Unavailable)
        {
            AddHeader(TextLine(UiStrings.Unlock_NoServiceHeading,heading,4));AddHeader(TextLine(ManagementTexts.NoService,secondary:true));
        }
        else
        {
            AddHeader(TextLine(string.Format(ManagementTexts.Heading,ManagementTexts.Manager(status)),heading,4));
            AddHeader(TextLine(ManagementTexts.Holders(status),gap:10,secondary:true));
            // Ampersands are stripped from the action, so "&Remove" is shown as "Remove".
            if(action.Length>0)AddHeader(TextLine(string.Format(ManagementTexts.Action,action.Replace("&","")),gap:2));
            string contact=ManagementTexts.Contact(status.Contact);
            if(contact is not null&&contact.Length>0)AddHeader(TextLine(contact,gap:0,secondary:true));
            Add(body,rule);
            Label caption=TextLine(UiStrings.Unlock_Code,gap:0,secondary:true);caption.TextAlign=ContentAlignment.MiddleCenter;
            Add(body,caption);
            // The message keeps a fixed height below the code field, so feedback never
            // changes the page layout.
            Add(body,code);Add(body,message);
            code.CodeChanged+=(_,_)=>UpdateAccept();
            code.Completed+=(_,_)=>TryUnlock();
            accept.Click+=(_,_)=>TryUnlock();
            AcceptButton=accept;
            // Applies any throttle already in force, so the code field starts disabled when a
            // retry time is pending.
            ShowRetry(status);
        }
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,AutoSize=true,FlowDirection=FlowDirection.RightToLeft,WrapContents=false,Margin=new(0,6,0,0)};
        var cancel=new RendarenButton{Text=UiStrings.Message_Cancel,AutoSize=true,DialogResult=DialogResult.Cancel};
        buttons.Controls.Add(cancel);
        // accept is created for both layouts but is only shown when the service is available.
        if(!status.Unavailable)buttons.Controls.Add(accept);
        Add(body,buttons);
        Controls.Add(body);CancelButton=cancel;
        // Sets the initial accept state from the empty code and the current retry state.
        UpdateAccept();
        waiting.Tick+=(_,_)=>ShowWaitOver();
        // The timer stops itself first so it fires once; setting DialogResult then closes the
        // modal dialog.
        opening.Tick+=(_,_)=>{opening.Stop();DialogResult=DialogResult.OK;};
        // Automatic sizing waits until the dialog has loaded in its final DPI context.
        // Re-entered layout events cannot resize a dialog that WinForms is already sizing.
        bool loaded=false,fitting=false;
        void Fit()
        {
            // Skips calls made before Load, calls re-entered from its own resize, and calls on a
            // disposed dialog.
            if(!loaded||fitting||IsDisposed||Disposing)return;
            fitting=true;
            try
            {
                // Asks for the preferred height at the current width with height unconstrained;
                // resizing raises Layout again, which the fitting flag absorbs.
                int height=body.GetPreferredSize(new(ClientSize.Width,0)).Height;
                if(ClientSize.Height!=height)ClientSize=new(ClientSize.Width,height);
            }
            finally{fitting=false;}
        }
        body.Layout+=(_,_)=>Fit();
        Load+=(_,_)=>
        {
            // Scale the code field once the dialog knows its DPI.
            code.Height=code.LogicalToDeviceUnits(CodeHeight);
            loaded=true;
            Fit();
        };
        // Focus is the final state operation after every layout event; otherwise a late
        // text/PerformLayout pass can make the native caret appear detached from input.
        Shown+=(_,_)=>
        {
            // Re-applies the danger colour when the dialog opens in a throttled state.
            if(retryAfter is not null)message.ForeColor=Palette.Danger;
            code.Focus();
        };
        Disposed+=(_,_)=>{waiting.Dispose();opening.Dispose();};
    }
    /// <summary>
    /// Enabled only when not throttled, not already unlocked, and a complete code is entered.
    /// </summary>
    private void UpdateAccept()=>accept.Enabled=retryAfter is null&&!badge.Open&&code.IsComplete;
    internal static Label TextLine(string text,Font? font=null,int gap=4,bool secondary=false)
    {
        // Secondary lines use QuietLabel so the theme gives them the muted colour.
        Label label=secondary?new QuietLabel():new Label();
        label.Text=text;label.AutoSize=true;label.Dock=DockStyle.Fill;label.Margin=new(0,0,0,gap);
        if(font is not null)label.Font=font;
        return label;
    }
    private void TryUnlock()
    {
        // Repeats the accept conditions, because the Completed event can call this even while the
        // button is disabled.
        if(retryAfter!=null||badge.Open||!code.IsComplete)return;
        UnlockResult result=ManagementClient.Unlock(code.Code);
        if(result.Outcome==UnlockOutcome.Removed)
        {
            badge.Open=true;code.Enabled=false;
            message.ForeColor=Palette.Success;message.Text=ManagementTexts.Done;
            UpdateAccept();opening.Start();return;
        }
        // Any outcome other than Removed clears the entry, marks the field failed and returns
        // focus for a new attempt.
        code.Clear();code.Failed=true;code.Focus();
        message.ForeColor=Palette.Danger;
        // Retry-after is the sole presentation of throttling and therefore cannot
        // be contradicted by a same-tick message or paint.
        message.Text=result.Outcome==UnlockOutcome.WrongCode?ManagementTexts.WrongCode:result.Outcome==UnlockOutcome.RateLimited?"":ManagementTexts.NoService;
        ShowRetry(result.Status);
    }
    private void ShowRetry(ManagementStatus status)
    {
        retryAfter=status.RetryAfterUtc;
        // Without a retry time the message set by the caller stays, and input remains enabled.
        if(retryAfter is not {} until)return;
        message.ForeColor=Palette.Danger;message.Text=ManagementTexts.Wait(until);code.Enabled=false;waiting.Start();UpdateAccept();
    }
    private void ShowWaitOver()
    {
        // Ticks before the stored time return early; with 30 seconds left, about 30 ticks pass
        // before input is restored.
        if(retryAfter is {} until&&until>DateTimeOffset.UtcNow)return;
        waiting.Stop();retryAfter=null;message.Text="";
        code.Enabled=true;code.Failed=false;code.Focus();
        UpdateAccept();
    }
    private sealed class QuietLabel:Label,IPaletteAware
    {
        public void ApplyPalette(ThemePalette palette)=>ForeColor=palette.Muted;
    }
    private sealed class Rule:Control,IPaletteAware
    {
        public void ApplyPalette(ThemePalette palette)=>BackColor=palette.Border;
    }
    private sealed class LockBadge:Control,IPaletteAware
    {
        private bool open;
        private ThemePalette palette=ThemePalette.Light;
        public LockBadge()=>SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.SupportsTransparentBackColor|ControlStyles.UserPaint,true);
        /// <summary>
        /// Setting the value repaints the badge in the success or warning accent.
        /// </summary>
        public bool Open{get=>open;set{open=value;Invalidate();}}
        public void ApplyPalette(ThemePalette value){palette=value;Invalidate();}
        protected override void OnPaint(PaintEventArgs e)
        {
            // The parent background is painted first because this control paints its own
            // transparent background.
            PaletteControls.PaintParentBackground(this,e.Graphics,palette.Surface);
            e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
            Color accent=open?palette.Success:palette.Warning;
            // d leaves one pixel so the ellipse fits; for a 60×60 badge, d=59 and the icon is
            // g≈30.7 wide, inset about 14.2 on each side.
            float d=Math.Min(Width,Height)-1;
            float g=d*.52f;
            // Classic rendering draws no translucent tint or rim.
            using(var tint=new SolidBrush(Color.FromArgb(palette.ClassicRendering?0:38,accent)))
                e.Graphics.FillEllipse(tint,0,0,d,d);
            // The rim has alpha 110 and scales with DPI: 1 px at 96, 1.5 px at 144, and never less
            // than 1.
            using(var rim=new Pen(Color.FromArgb(palette.ClassicRendering?0:110,accent),Math.Max(1,this.DeviceDpi/96f)))
                e.Graphics.DrawEllipse(rim,.5f,.5f,d-1,d-1);
            LineIcons.Draw(e.Graphics,open?LineIcon.Opened:LineIcon.Closed,new((d-g)/2,(d-g)/2,g,g),accent);
        }
    }
}
