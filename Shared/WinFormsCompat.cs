// .NET Core WinForms members that Mono's System.Windows.Forms lacks and that the code calls.
// Add a member only when a line of the project's own code calls it.
using System.Windows.Forms;

internal static class RendarenWinFormsCompat
{
    extension(Control control)
    {
        // The screen's DPI, read once; a control's own handle is used only when it already has one.
        public int DeviceDpi
        {
            get
            {
                if (!control.IsHandleCreated) return ScreenDpi.Value;
                using var graphics = control.CreateGraphics();
                return (int)Math.Round(graphics.DpiX);
            }
        }

        /// <summary>Mono raises no per-monitor DPI change; handlers are accepted and never called.</summary>
        public EventHandler? DpiChangedAfterParent { get => null; set { } }

        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * control.DeviceDpi / 96.0);
    }

    // .NET Core made ISupportInitialize public on these controls; Mono implements it explicitly.
    extension(PictureBox box)
    {
        public void BeginInit() => ((System.ComponentModel.ISupportInitialize)box).BeginInit();
        public void EndInit() => ((System.ComponentModel.ISupportInitialize)box).EndInit();
    }

    extension(DataGridView grid)
    {
        public void BeginInit() => ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
        public void EndInit() => ((System.ComponentModel.ISupportInitialize)grid).EndInit();
    }

    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        try
        {
            using var graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
        catch (Exception) { return 96; }
    });

    extension(TextBox textBox)
    {
        /// <summary>Mono's TextBox has no placeholder (cue) text; the value is not shown.</summary>
        public string PlaceholderText { get => ""; set { } }
    }

    extension(PropertyGrid grid)
    {
        /// <summary>Mono's PropertyGrid has no focused-selection colours; the values are not applied.</summary>
        public System.Drawing.Color SelectedItemWithFocusBackColor { get => System.Drawing.SystemColors.Highlight; set { } }
        public System.Drawing.Color SelectedItemWithFocusForeColor { get => System.Drawing.SystemColors.HighlightText; set { } }
    }

    extension(Application)
    {
        /// <summary>Mono has no DPI awareness modes; the mode is not applied.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(MessageBoxButtons)
    {
        public static MessageBoxButtons CancelTryContinue => (MessageBoxButtons)6;
    }

    extension(DialogResult)
    {
        public static DialogResult TryAgain => (DialogResult)10;
        public static DialogResult Continue => (DialogResult)11;
    }

    extension(MessageBoxDefaultButton)
    {
        public static MessageBoxDefaultButton Button4 => (MessageBoxDefaultButton)0x300;
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>Mono's folder dialog shows no title from the description; the value is not applied.</summary>
        public bool UseDescriptionForTitle { get => false; set { } }
    }
}

/// <summary>.NET Core's DPI awareness modes (absent from Mono's WinForms).</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
