using RENDAREN.MMC.Native;
using System.Drawing;
using System.Runtime.InteropServices;
using RENDAREN.MMC.Theming;
using System.Windows.Forms;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Hosts a snap-in extension view's ActiveX control by its CLSID. On high-DPI displays the
/// control's window is created under a GDI-scaled DPI context, and the shell's dark theme
/// colors can be pushed onto the control.
/// </summary>
internal sealed class GenericAxHost : AxHost
{
    private Color? _forcedOriginalBack;
    private Color? _forcedOriginalFore;

    public GenericAxHost(string clsid) : base(clsid)
    {
    }

    public object? GetOcxWrapper() => base.GetOcx();

    // Above 96 DPI the control's HWND is created with mixed DPI hosting and a GDI-scaled
    // unaware context; both thread settings are restored afterwards.
    protected override void CreateHandle()
    {
        if (this.DeviceDpi <= 96)
        {
            base.CreateHandle();
            return;
        }

        int priorHosting = DpiInterop.SetThreadDpiHostingBehavior(
            DpiInterop.DPI_HOSTING_BEHAVIOR_MIXED);
        nint priorContext = DpiInterop.SetThreadDpiAwarenessContext(
            DpiInterop.DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED);
        try
        {
            base.CreateHandle();
        }
        finally
        {
            if (priorContext != IntPtr.Zero)
                DpiInterop.SetThreadDpiAwarenessContext(priorContext);
            if (priorHosting != DpiInterop.DPI_HOSTING_BEHAVIOR_INVALID)
                DpiInterop.SetThreadDpiHostingBehavior(priorHosting);
        }
    }

    /// <summary>
    /// Pushes cpsmmc.exe's dark window colors onto this plug-in control while the dark theme
    /// asks for forced hosted-content colors (and high contrast is off); otherwise restores
    /// the control's own colors.
    /// </summary>
    public void ApplyTheme()
    {
        bool force = AppTheme.IsDark && AppTheme.ForceHostedContentColors &&
                     !SystemInformation.HighContrast;
        try
        {
            if (force)
            {
                _forcedOriginalBack ??= BackColor;
                _forcedOriginalFore ??= ForeColor;
                BackColor = AppTheme.Window;
                ForeColor = AppTheme.WindowText;
            }
            else if (_forcedOriginalBack is { } back)
            {
                BackColor = back;
                ForeColor = _forcedOriginalFore ?? ForeColor;
                _forcedOriginalBack = null;
                _forcedOriginalFore = null;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            SnapInDiagnostics.Trace("GenericAxHost.ApplyTheme failed: " + ex.Message);
        }
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        if (SnapInDiagnostics.IsTracing) TraceMessage(ref m);
        base.WndProc(ref m);
    }

    private void TraceMessage(ref System.Windows.Forms.Message m)
    {
        switch (m.Msg)
        {
            case 0x007B: // WM_CONTEXTMENU
            case 0x0204: // WM_RBUTTONDOWN
            case 0x0205: // WM_RBUTTONUP
                SnapInDiagnostics.Trace($"GenericAxHost {OcxWindowInterop.Describe(Handle)}: msg=0x{m.Msg:X4}");
                break;
            case 0x004E: // WM_NOTIFY
            case 0x204E: // OCM_NOTIFY (reflected)
                if (m.LParam == IntPtr.Zero)
                    break;
                int code = Marshal.ReadInt32(m.LParam, 2 * IntPtr.Size);
                if (OcxWindowInterop.IsNoisyNotifyCode(code))
                    break;
                string kind = m.Msg == 0x004E ? "WM_NOTIFY" : "OCM_NOTIFY (reflected)";
                SnapInDiagnostics.Trace($"GenericAxHost {OcxWindowInterop.Describe(Handle)}: {kind} " +
                                        $"code={OcxWindowInterop.DescribeNotifyCode(code)}");
                break;
            case 0x2111: // OCM_COMMAND (reflected)
                SnapInDiagnostics.Trace($"GenericAxHost {OcxWindowInterop.Describe(Handle)}: " +
                                        $"OCM_COMMAND (reflected) wParam=0x{m.WParam.ToInt64():X}");
                break;
        }
    }

    // The values and the two user32 calls the DPI hosting in CreateHandle needs.
    private static class DpiInterop
    {
        public const int DPI_HOSTING_BEHAVIOR_INVALID = -1;
        public const int DPI_HOSTING_BEHAVIOR_MIXED = 1;

        [DllImport("user32.dll")]
        public static extern int SetThreadDpiHostingBehavior(int value);

        [DllImport("user32.dll")]
        public static extern nint SetThreadDpiAwarenessContext(nint dpiContext);

        public static readonly nint DPI_AWARENESS_CONTEXT_UNAWARE_GDISCALED = (nint)(-5);
    }
}
