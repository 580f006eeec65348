namespace TextForms.Presenters;

using System.Drawing;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

/// <summary>
/// Base class for drawing a control into a terminal canvas and handling its keyboard and mouse input.
/// </summary>
public abstract class ControlPresenter : IDisposable
{
    /// <summary>Paints <paramref name="control"/> into <paramref name="canvas"/>.</summary>
    public abstract void Paint(Control control, Canvas canvas, PaintContext context);
    public virtual void Dispose() { }

    public virtual bool UseNativeMouseEvents => true;

    /// <summary>Character cells the control covers; by default its bounds converted to cells.</summary>
    public virtual Rectangle GetCellBounds(Control control, CellMetrics metrics) => metrics.ToCells(control.Bounds);

    public virtual void Prepare(Control control, CellMetrics metrics) { }

    public virtual bool WantsKey(Control control, Keys keyData) => false;
    public virtual bool WantsChar(Control control, char character) => false;
    public virtual void HandleKey(Control control, Keys keyData) { }
    public virtual bool PreviewKey(Control control, Keys keyData) => false;
    public virtual bool HandleCommandKey(Control control, Keys keyData) => false;
    public virtual bool HandleFormKey(Control control, Keys keyData, char character) => false;
    public virtual void HandleWheel(Control control, int delta) { }
    public virtual bool HandleScrollBar(Control control, Size size, Point cell) => false;
    /// <summary>Cell-local press inside the view; <paramref name="size"/> is the view's cell extent.</summary>
    public virtual void HandleMouseDown(Control control, Size size, Point cell) { }
    public virtual void HandleMouseMove(Control control, Size size, Point cell) { }
    public virtual void HandleMouseUp(Control control, Size size, Point cell) { }
    public virtual void HandleChar(Control control, char character) { }
    public virtual void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
        => ControlAccess.OnClick(control, e);
    public virtual void HandleDoubleClick(Control control, Size size, Point cell, MouseEventArgs e)
        => ControlAccess.OnDoubleClick(control, e);
}
