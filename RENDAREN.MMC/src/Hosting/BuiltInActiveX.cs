using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;
using RENDAREN.MMC.Forms;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The ActiveX Control snap-in. The ClsId it carries is the node's Data, and the view is
/// that control, hosted.
/// <para>
/// A saved control is a storage with two streams: "Contents" holds the control's own
/// persisted state and "HostScript" the script text.
/// </para>
/// </summary>
internal sealed class BuiltInActiveX : BuiltInSnapIn, IHostProperties
{
    private const string ControlStateStream = "Contents";
    private const string ScriptStream = "HostScript";

    public BuiltInActiveX(string name)
        : base(BuiltInSnapIns.ActiveXClsid, new Guid("C96401D0-0E17-11D3-885B-00C04F72C717"), name)
    {
    }

    /// <summary>
    /// The control's own persisted state, or null when there is none -- then a fresh
    /// instance is initialised new.
    /// </summary>
    public byte[]? ControlState { get; set; }

    /// <summary>The script text saved with the node, or null for none.</summary>
    public string? Script { get; set; }

    /// <summary>
    /// The live control while its view is alive, or null. Set on MMCN_INITOCX and cleared
    /// when the view is destroyed.
    /// </summary>
    public object? LiveControl { get; set; }

    public byte[]? ComposeViewStorage()
    {
        var streams = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (this.ControlState is { } state)
        {
            streams[ControlStateStream] = state;
        }

        if (!string.IsNullOrEmpty(this.Script))
        {
            streams[ScriptStream] = Encoding.UTF8.GetBytes(this.Script);
        }

        return streams.Count == 0 ? null : SnapInPersistence.ComposeStorage(streams);
    }

    public void LoadViewStorage(byte[] storage)
    {
        this.ControlState = SnapInPersistence.ReadStorageStream(storage, ControlStateStream);
        var script = SnapInPersistence.ReadStorageStream(storage, ScriptStream);
        this.Script = script == null ? null : Encoding.UTF8.GetString(script);
    }

    /// <summary>
    /// Shows the hosted control's own property pages. The control is the one the result
    /// view is hosting when there is one; failing that a fresh instance of the ClsId is
    /// created, loaded with the saved state and released again afterwards.
    /// </summary>
    public void ShowProperties(System.Windows.Forms.IWin32Window owner)
    {
        if (!Guid.TryParse(this.Data, out var clsid))
        {
            return;
        }

        var control = this.LiveControl;
        var temporary = false;
        if (control == null)
        {
            try
            {
                control = OperatingSystem.IsWindows() ? Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true)!) : throw new PlatformNotSupportedException();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                RendarenMessageBox.Show(
                    owner,
                    string.Format(Strings.BuiltInSnapIns_CouldNotCreateTheControl, this.Data, e.Message),
                    this.Name,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            temporary = true;
            if (this.ControlState == null || !SnapInPersistence.LoadControlState(control, this.ControlState, this.Name))
            {
                SnapInPersistence.InitNewControl(control);
            }
        }

        try
        {
            // The state before the dialog opened, which is what Cancel has to get back.
            var originalState = SnapInPersistence.SaveControlState(control, this.Name);

            using var dialog = new ActiveXPropertiesDialog(this.Name, control);
            if (dialog.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
            {
                this.ControlState = SnapInPersistence.SaveControlState(control, this.Name) ?? this.ControlState;
            }
            else if (originalState != null && !temporary)
            {
                SnapInPersistence.LoadControlState(control, originalState, this.Name);
            }
        }
        finally
        {
            // Release a control created only for this dialog.
            if (temporary && Marshal.IsComObject(control))
            {
                Marshal.FinalReleaseComObject(control);
            }
        }
    }

    public override Interop.IComponent CreateView() => new BuiltInActiveXView(this);

    public override bool RunAddWizard(IWin32Window owner)
    {
        using var wizard = new BuiltInSnapInWizard(BuiltInSnapInWizard.Kind.ActiveX);
        if (wizard.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }

        this.SetFromWizard(wizard.ChosenName, wizard.ChosenData);
        return true;
    }
}

/// <summary>
/// The result view of an <see cref="BuiltInActiveX"/> node, which also persists the
/// node's storage.
/// </summary>
internal sealed class BuiltInActiveXView : BuiltInView, SnapInPersistence.IPersistStorage
{
    private const int S_OK = 0;
    private const int S_FALSE = 1;

    public BuiltInActiveXView(BuiltInActiveX owner)
        : base(owner)
    {
    }

    private new BuiltInActiveX Owner => (BuiltInActiveX) base.Owner;

    public override void Notify(object? lpDataObject, Interop.MMC_NOTIFY_TYPE @event, nint arg, nint param)
    {
        if (@event == Interop.MMC_NOTIFY_TYPE.MMCN_INITOCX && param != nint.Zero)
        {
            // The hosted control, as the host hands it over.
            var control = Marshal.GetObjectForIUnknown(param);
            this.Owner.LiveControl = control;
            var state = this.Owner.ControlState;
            if (state != null)
            {
                SnapInPersistence.LoadControlState(control, state, this.Owner.Name);
            }

            return;
        }

        base.Notify(lpDataObject, @event, arg, param);
    }

    /// <summary>
    /// The hosted control is let go with the view.
    /// </summary>
    public override void Destroy(nint cookie)
    {
        this.Owner.LiveControl = null;
        base.Destroy(cookie);
    }

    #region IPersistStorage

    public void GetClassID(out Guid pClassID) => pClassID = this.Owner.Clsid;

    public int IsDirty() => S_FALSE;

    public int InitNew(nint pStg) => S_OK;

    public int Load(nint pStg)
    {
        this.Owner.LoadViewStorage(SnapInPersistence.ReadStorage(pStg));
        return S_OK;
    }

    public int Save(nint pStgSave, bool fSameAsLoad)
    {
        var storage = this.Owner.ComposeViewStorage();
        if (storage != null)
        {
            SnapInPersistence.CopyStorage(storage, pStgSave);
        }

        return S_OK;
    }

    public int SaveCompleted(nint pStgNew) => S_OK;

    public int HandsOffStorage() => S_OK;

    #endregion
}
