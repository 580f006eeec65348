/*
 * Draws a track bar as a line of characters with end caps, optional tick marks and a thumb cell,
 * and turns key, wheel and mouse input into value changes. Position maps a value to a cell along
 * the track and ValueAt maps a cell back to a value. Both are mirrored when the bar is vertical or
 * right-to-left, and key directions flip the same way. Every value change goes through Change,
 * which clamps the value and raises the scroll and value-changed notifications. A per-control drag
 * flag, set when the mouse is pressed on the thumb, decides whether mouse moves drag the value.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

namespace TextForms.Presenters;

internal sealed class TrackBarPresenter : ControlPresenter
{
    private static bool Reversed(TrackBar track) =>
        track.Orientation == Orientation.Vertical || track.RightToLeft == RightToLeft.Yes;

    /// <summary>
    /// Two cells are reserved for the end caps, and the result is at least one cell so the position
    /// arithmetic always has a track to work on.
    /// </summary>
    private static int Length(TrackBar track, Size size) =>
        Math.Max(1, (track.Orientation == Orientation.Horizontal ? size.Width : size.Height) - 2);

    private static int Position(TrackBar track, int length, long value)
    {
        long range = (long)track.Maximum - track.Minimum;
        // Scales the offset from Minimum onto cells 0 to length-1, truncating, in long arithmetic
        // so wide int ranges cannot overflow: with Minimum 0, Maximum 100 and length 11, a value
        // of 55 gives 55*10/100 = 5. An empty range puts the thumb on the first cell, and on a
        // reversed bar the cell index is mirrored.
        int position = range == 0 ? 0 : (int)((value - track.Minimum) * Math.Max(0, length - 1) / range);
        return Reversed(track) ? length - 1 - position : position;
    }

    private static int ValueAt(TrackBar track, int length, int position)
    {
        position = Math.Clamp(position, 0, length - 1);
        if (Reversed(track)) position = length - 1 - position;
        long range = (long)track.Maximum - track.Minimum;
        // Inverse of Position, rounded to the nearest value by adding half the divisor: with
        // length 11, range 25 and position 3 this gives (75+5)/10 = 8, where the exact value is
        // 7.5. A one-cell track can only mean Minimum.
        return length > 1
            ? (int)(track.Minimum + (position * range + (length - 1) / 2) / (length - 1))
            : track.Minimum;
    }

    private static void Change(TrackBar track, long value)
    {
        // The clamp is done in long before narrowing, so Value plus or minus a change past the int
        // range cannot wrap. An unchanged value raises nothing.
        int clamped = (int)Math.Clamp(value, track.Minimum, track.Maximum);
        if (clamped == track.Value) return;
        ControlAccess.SetTrackBarValue(track, clamped);
        ControlAccess.OnScroll(track, EventArgs.Empty);
        // A Scroll handler may dispose the control, in which case ValueChanged is skipped.
        if (!track.IsDisposed) ControlAccess.OnValueChanged(track, EventArgs.Empty);
    }

    private sealed class TrackState { public bool Dragging; }
    /// <summary>
    /// One presenter serves many track bars, so drag state is kept per control and held weakly,
    /// letting it go with the control.
    /// </summary>
    private readonly ConditionalWeakTable<TrackBar, TrackState> _states = new();

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        var track = (TrackBar)control;
        var style = context.StyleOf(track);
        canvas.Fill(' ', style);
        bool horizontal = track.Orientation == Orientation.Horizontal;
        int length = Length(track, canvas.Size);
        // The middle row (or column, when vertical) carries the track, and ticks go one cell to
        // either side of it.
        int line = horizontal ? canvas.Size.Height / 2 : canvas.Size.Width / 2;

        void tick(int position)
        {
            if (track.TickStyle is TickStyle.TopLeft or TickStyle.Both)
                canvas.Set(horizontal ? position + 1 : line - 1, horizontal ? line - 1 : position + 1,
                    horizontal ? '│' : '─', style);
            if (track.TickStyle is TickStyle.BottomRight or TickStyle.Both)
                canvas.Set(horizontal ? position + 1 : line + 1, horizontal ? line + 1 : position + 1,
                    horizontal ? '│' : '─', style);
        }

        for (int i = 0; i < length; i++)
            canvas.Set(horizontal ? i + 1 : line, horizontal ? line : i + 1,
                horizontal ? '─' : '│', style);
        canvas.Set(horizontal ? 0 : line, horizontal ? line : 0, horizontal ? '[' : '┬', style);
        canvas.Set(horizontal ? canvas.Size.Width - 1 : line, horizontal ? line : canvas.Size.Height - 1,
            horizontal ? ']' : '┴', style);
        if (track.TickStyle != TickStyle.None)
        {
            long range = (long)track.Maximum - track.Minimum;
            // Count is the number of whole TickFrequency steps in the range. With at least as many
            // steps as cells, every cell gets a tick. Otherwise each step gets one, plus Maximum,
            // since the range may not divide evenly. A frequency of zero or less gives count 0, so
            // only Minimum and Maximum are marked.
            long count = track.TickFrequency <= 0 ? 0 : range / track.TickFrequency;
            if (count >= length)
                for (int i = 0; i < length; i++) tick(i);
            else
            {
                for (long i = 0; i <= count; i++) tick(Position(track, length, track.Minimum + i * track.TickFrequency));
                tick(Position(track, length, track.Maximum));
            }
        }
        int thumb = Position(track, length, track.Value);
        var thumbStyle = !context.IsFocused(track) ? style : style with
        {
            Foreground = context.Theme.SelectionText,
            Background = context.Theme.SelectionBackground,
            Attributes = style.Attributes | TextAttributes.Bold,
        };
        canvas.Set(horizontal ? thumb + 1 : line, horizontal ? line : thumb + 1, '█', thumbStyle);
    }

    /// <summary>
    /// In the Keys enumeration this span holds PageUp, PageDown, End, Home and the four arrows.
    /// </summary>
    public override bool WantsKey(Control control, Keys keyData) =>
        (keyData & Keys.KeyCode) is >= Keys.PageUp and <= Keys.Down;

    public override void HandleKey(Control control, Keys keyData)
    {
        // Combinations with Ctrl or Alt are left unhandled.
        if ((keyData & (Keys.Control | Keys.Alt)) != 0) return;
        var track = (TrackBar)control;
        // Keys act on the drawn thumb rather than the value: Right, Down, PageDown and End move it
        // toward the last cell, so on a reversed bar they lower the value, and Home on a reversed
        // bar goes to Maximum.
        int direction = Reversed(track) ? -1 : 1;
        long value = (keyData & Keys.KeyCode) switch
        {
            Keys.Left or Keys.Up => track.Value - (long)direction * track.SmallChange,
            Keys.Right or Keys.Down => track.Value + (long)direction * track.SmallChange,
            Keys.PageUp => track.Value - (long)direction * track.LargeChange,
            Keys.PageDown => track.Value + (long)direction * track.LargeChange,
            Keys.Home => Reversed(track) ? track.Maximum : track.Minimum,
            Keys.End => Reversed(track) ? track.Minimum : track.Maximum,
            _ => track.Value,
        };
        Change(track, value);
    }

    public override void HandleWheel(Control control, int delta)
    {
        // Shift or Alt with the wheel is ignored. Each event moves one SmallChange in the wheel's
        // direction, whatever the size of delta.
        if (delta == 0 || (Control.ModifierKeys & (Keys.Shift | Keys.Alt)) != 0) return;
        var track = (TrackBar)control;
        Change(track, track.Value + (long)Math.Sign(delta) * track.SmallChange);
    }

    public override void HandleMouseDown(Control control, Size size, Point cell)
    {
        var track = (TrackBar)control;
        int length = Length(track, size);
        // Subtracting 1 skips the start cap, so cell positions line up with Position.
        int position = (track.Orientation == Orientation.Horizontal ? cell.X : cell.Y) - 1;
        int thumb = Position(track, length, track.Value);
        // A drag starts only when the press lands on the thumb, and a press anywhere else clears
        // any stale drag flag.
        _states.GetOrCreateValue(track).Dragging = position == thumb;
        if (position == thumb) return;
        // A click on the track pages toward it.
        int target = ValueAt(track, length, position);
        int sign = Math.Sign((long)target - track.Value);
        long paged = track.Value + (long)sign * track.LargeChange;
        // Paging stops at the clicked value instead of jumping past it: with Value 10, LargeChange
        // 20 and a click at value 25, min(30, 25) gives 25.
        Change(track, sign > 0 ? Math.Min(paged, target) : Math.Max(paged, target));
    }

    public override void HandleMouseMove(Control control, Size size, Point cell)
    {
        var track = (TrackBar)control;
        // Moves are ignored while the control is disabled or when no drag began on the thumb.
        if (!track.Enabled || !_states.GetOrCreateValue(track).Dragging) return;
        int position = (track.Orientation == Orientation.Horizontal ? cell.X : cell.Y) - 1;
        Change(track, ValueAt(track, Length(track, size), position));
    }

    public override void HandleMouseUp(Control control, Size size, Point cell)
    {
        // The release position is applied as a last drag step before the drag ends.
        HandleMouseMove(control, size, cell);
        _states.GetOrCreateValue((TrackBar)control).Dragging = false;
    }
}
