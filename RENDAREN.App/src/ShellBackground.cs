/*
 * Lets several WinForms container controls draw their background through the main form. Each
 * subclass sets the same control styles in its constructor. When painting its background, each
 * subclass first calls ShellBackground.Paint, and only when that returns false does it draw the
 * base control's normal background.
 */
using System.Windows.Forms;

namespace RENDAREN.App;

internal static class ShellBackground
{
    /// <summary>
    /// UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer paints background and content
    /// in one buffered pass, and ResizeRedraw repaints the whole control on every resize.
    /// </summary>
    internal const ControlStyles Styles = ControlStyles.UserPaint
        | ControlStyles.AllPaintingInWmPaint
        | ControlStyles.OptimizedDoubleBuffer
        | ControlStyles.ResizeRedraw;

    internal static bool Paint(Control control, PaintEventArgs e)
    {
        // A control hands painting to the form only when its BackColor has alpha 0 and its
        // containing form is a MainForm. The form's return value decides whether the default
        // background is still drawn. Any other colour, or any other form, returns false.
        if (control.BackColor.A == 0 && control.FindForm() is MainForm form)
        {
            return form.PaintBrandBackground(control, e.Graphics);
        }

        return false;
    }
}

public class ShellPanel : Panel
{
    public ShellPanel() => SetStyle(ShellBackground.Styles, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!ShellBackground.Paint(this, e))
        {
            base.OnPaintBackground(e);
        }
    }
}

public class ShellFlowLayoutPanel : FlowLayoutPanel
{
    public ShellFlowLayoutPanel() => SetStyle(ShellBackground.Styles, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!ShellBackground.Paint(this, e))
        {
            base.OnPaintBackground(e);
        }
    }
}

public class ShellWrapPanel : RENDAREN.UI.WinForms.RendarenWrapPanel
{
    public ShellWrapPanel() => SetStyle(ShellBackground.Styles, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!ShellBackground.Paint(this, e))
        {
            base.OnPaintBackground(e);
        }
    }
}

public class ShellTableLayoutPanel : TableLayoutPanel
{
    public ShellTableLayoutPanel() => SetStyle(ShellBackground.Styles, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!ShellBackground.Paint(this, e))
        {
            base.OnPaintBackground(e);
        }
    }
}

public class ShellTabPage : TabPage
{
    public ShellTabPage() => SetStyle(ShellBackground.Styles, true);

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (!ShellBackground.Paint(this, e))
        {
            base.OnPaintBackground(e);
        }
    }
}
