/*
 * Turns on the native tree view's own double buffering on Windows each time a window handle is
 * created, so a recreated handle gets it again; the same bit is sent as both mask and value.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenTreeView : TreeView
{
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // TVM_SETEXTENDEDSTYLE: double buffering
        if (OperatingSystem.IsWindows()) SendMessage(Handle, 0x1100 + 44, (IntPtr)0x0004, (IntPtr)0x0004);
    }
}
