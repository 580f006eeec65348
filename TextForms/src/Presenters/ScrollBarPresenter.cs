namespace TextForms.Presenters;

using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

/// <summary>Hit-testing for a one-column scroll indicator at the right edge of an area: the end cells
/// step one row, track cells before or after the thumb step a page.</summary>
internal static class ScrollBar
{
    /// <summary>Click position and layout to a scroll offset.</summary>
    /// <returns><see langword="true"/> when the cell hit the indicator; otherwise the offset is only clamped.</returns>
    internal static bool TryScroll(Point cell, Rectangle area, int first, int visible, int total, out int top)
    {
        top = Math.Clamp(first, 0, Math.Max(0, total - visible));
        if (area.Height < 2 || total <= visible || cell.X != area.Right - 1 || cell.Y < area.Top || cell.Y >= area.Bottom) return false;
        int position = cell.Y - area.Top;

        int thumb = 1 + (int)((long)top * Math.Max(0, area.Height - 3) / Math.Max(1, total - visible));
        int delta = position == 0 ? -1 : position == area.Height - 1 ? 1 : position < thumb ? -visible : position > thumb ? visible : 0;
        top = Math.Clamp(top + delta, 0, Math.Max(0, total - visible));
        return true;
    }
}

/// <summary>Renders vertical and horizontal scroll bars as one-cell arrows at both ends, a track and a
/// proportional thumb of at least one cell, emphasized when the bar has focus. Keyboard, wheel and
/// mouse input raise <c>Scroll</c> events and update <c>Value</c>; per-bar input state lives in a
/// <c>ConditionalWeakTable</c> so it does not extend the bar's lifetime.</summary>
internal sealed class ScrollBarPresenter : ControlPresenter
{
    private readonly ConditionalWeakTable<System.Windows.Forms.ScrollBar, State> _states = new();

    private static bool Horizontal(System.Windows.Forms.ScrollBar bar) => bar is HScrollBar;

    private static bool Reversed(System.Windows.Forms.ScrollBar bar) => Horizontal(bar) && bar.RightToLeft == RightToLeft.Yes;

    // The largest reachable value is Maximum - LargeChange + 1, so the thumb reaches the end when
    // the last page is in view.
    private static int Limit(System.Windows.Forms.ScrollBar bar) => (int)Math.Clamp((long)bar.Maximum - Math.Max(0, bar.LargeChange - 1), bar.Minimum, bar.Maximum);

    private static int Axis(System.Windows.Forms.ScrollBar bar, Point point) => Horizontal(bar) ? point.X : point.Y;

    // Returns (size, thumb length, thumb origin, travel) along the bar's axis.
    private static (int Size, int Length, int Origin, int Travel) Geometry(System.Windows.Forms.ScrollBar bar, Size size)
    {
        int extent = Horizontal(bar) ? size.Width : size.Height;
        int trackSize = Math.Max(0, extent - 2);
        long range = (long)bar.Maximum - bar.Minimum + 1;
        int length = trackSize == 0 ? 0 : Math.Clamp((int)((long)trackSize * Math.Max(1, bar.LargeChange) / range), 1, trackSize);
        int travel = trackSize - length;
        long span = (long)Limit(bar) - bar.Minimum;
        int relative = span <= 0 ? 0 : (int)((Math.Clamp((long)bar.Value, bar.Minimum, Limit(bar)) - bar.Minimum) * travel / span);
        if (Reversed(bar)) relative = travel - relative;
        return (trackSize, length, 1 + relative, travel);
    }

    // A Scroll handler may change the new value or dispose the bar; both are respected.
    private static void Change(System.Windows.Forms.ScrollBar bar, ScrollEventType type, long value)
    {
        ScrollEventArgs args = new(type, bar.Value, (int)Math.Clamp(value, bar.Minimum, Limit(bar)), Horizontal(bar) ? ScrollOrientation.HorizontalScroll : ScrollOrientation.VerticalScroll);
        ControlAccess.OnScroll(bar, args);
        if (!bar.IsDisposed) bar.Value = Math.Clamp(args.NewValue, bar.Minimum, bar.Maximum);
    }

    // One step along the bar's axis; reversed bars map the visual direction onto decreasing values.
    private static void Step(System.Windows.Forms.ScrollBar bar, bool increase, bool page)
    {
        if (Reversed(bar)) increase = !increase;
        Change(bar, page ? increase ? ScrollEventType.LargeIncrement : ScrollEventType.LargeDecrement : increase ? ScrollEventType.SmallIncrement : ScrollEventType.SmallDecrement, bar.Value + ((increase ? 1L : -1L) * (page ? bar.LargeChange : bar.SmallChange)));
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        CellStyle style = context.StyleOf(bar);
        canvas.Fill(' ', style);
        bool horizontal = Horizontal(bar);
        int extent = horizontal ? canvas.Size.Width : canvas.Size.Height;
        int cross = horizontal ? canvas.Size.Height / 2 : canvas.Size.Width / 2;
        void Draw(int axis, char glyph, CellStyle cell)
        {
            canvas.Set(horizontal ? axis : cross, horizontal ? cross : axis, glyph, cell);
        }

        (int size, int length, int origin, _) = Geometry(bar, canvas.Size);
        for (int cell = 0; cell < size; cell++) Draw(cell + 1, context.Glyphs.ScrollTrack, style);
        Draw(0, horizontal ? context.Glyphs.ScrollLeft : context.Glyphs.ScrollUp, style);
        Draw(extent - 1, horizontal ? context.Glyphs.ScrollRight : context.Glyphs.ScrollDown, style);

        CellStyle thumb = context.IsFocused(bar) ? style with { Attributes = style.Attributes | TextAttributes.Bold } : style;
        for (int cell = 0; cell < length; cell++) Draw(origin + cell, context.Glyphs.ScrollThumb, thumb);
    }

    public override bool WantsKey(Control control, Keys keyData)
    {
        Keys key = keyData & Keys.KeyCode;
        return key is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown;
    }

    public override void HandleKey(Control control, Keys keyData)
    {
        if ((keyData & (Keys.Control | Keys.Alt)) != 0) return;

        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        switch (keyData & Keys.KeyCode)
        {
            case Keys.Up or Keys.Left: Step(bar, false, false); break;
            case Keys.Down or Keys.Right: Step(bar, true, false); break;
            case Keys.PageUp: Step(bar, false, true); break;
            case Keys.PageDown: Step(bar, true, true); break;
            case Keys.Home: Change(bar, Reversed(bar) ? ScrollEventType.Last : ScrollEventType.First, Reversed(bar) ? Limit(bar) : bar.Minimum); break;
            case Keys.End: Change(bar, Reversed(bar) ? ScrollEventType.First : ScrollEventType.Last, Reversed(bar) ? bar.Minimum : Limit(bar)); break;
            default: return;
        }

        if (!bar.IsDisposed) Change(bar, ScrollEventType.EndScroll, bar.Value);
    }

    public override void HandleWheel(Control control, int delta)
    {
        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        State state = _states.GetOrCreateValue(bar);
        state.Wheel += delta;
        bool stepped = false;
        while (Math.Abs(state.Wheel) >= 120 && !bar.IsDisposed)
        {
            bool increase = state.Wheel < 0;
            state.Wheel += increase ? 120 : -120;
            Step(bar, increase, false);
            stepped = true;
        }

        if (stepped && !bar.IsDisposed) Change(bar, ScrollEventType.EndScroll, bar.Value);
    }

    public override void HandleMouseDown(Control control, Size size, Point cell)
    {
        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        State state = _states.GetOrCreateValue(bar);
        (_, int length, int origin, _) = Geometry(bar, size);
        int axis = Axis(bar, cell);
        int extent = Horizontal(bar) ? size.Width : size.Height;
        state.Pressed = true;

        // A press on the thumb starts a drag, keeping the offset of the press within the thumb.
        state.Dragging = axis >= origin && axis < origin + length;
        state.Offset = axis - origin;
        if (state.Dragging) return;
        if (axis == 0)
            Step(bar, false, false);
        else if (axis == extent - 1)
            Step(bar, true, false);
        else
            Step(bar, axis >= origin + length, true);
    }

    private static int DragValue(System.Windows.Forms.ScrollBar bar, Size size, Point cell, int offset)
    {
        (_, int length, _, int travel) = Geometry(bar, size);
        int relative = Math.Clamp(Axis(bar, cell) - 1 - offset, 0, travel);
        if (Reversed(bar)) relative = travel - relative;
        return travel == 0 ? bar.Minimum : (int)(bar.Minimum + ((relative * ((long)Limit(bar) - bar.Minimum)) + (travel / 2)) / travel);
    }

    public override void HandleMouseMove(Control control, Size size, Point cell)
    {
        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        State state = _states.GetOrCreateValue(bar);
        if (!bar.Enabled || !state.Dragging) return;
        Change(bar, ScrollEventType.ThumbTrack, DragValue(bar, size, cell, state.Offset));
    }

    public override void HandleMouseUp(Control control, Size size, Point cell)
    {
        System.Windows.Forms.ScrollBar bar = (System.Windows.Forms.ScrollBar)control;
        State state = _states.GetOrCreateValue(bar);
        bool pressed = state.Pressed, dragging = state.Dragging;
        state.Pressed = state.Dragging = false;
        if (!bar.Enabled || !pressed) return;
        if (dragging) Change(bar, ScrollEventType.ThumbPosition, DragValue(bar, size, cell, state.Offset));
        if (!bar.IsDisposed) Change(bar, ScrollEventType.EndScroll, bar.Value);
    }

    private sealed class State
    {
        public bool Pressed;

        public bool Dragging;

        public int Offset;

        public long Wheel;
    }
}
