/*
 * A TabControl whose constructor turns on optimized double buffering through its control styles.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

public class RendarenTabControl : TabControl
{
    public RendarenTabControl()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    }
}
