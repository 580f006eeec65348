/*
 * Keeps the cells of a FlowLayoutPanel row aligned. Apply attaches one State per panel, and that
 * State re-runs the alignment on the UI thread whenever controls are added or removed, the handle
 * is created, the DPI changes or layout runs. In a horizontal row made only of simple input
 * controls with at least one button, every button gets one shared height: the largest of a 32
 * logical-pixel floor, each button's wrapped content plus padding, and each button's recorded
 * minimum or fixed height. In any other row, the recorded button sizes and margins are restored.
 * Cells still at the default Top|Left anchor are then re-anchored to None.
 */
using System.Runtime.CompilerServices;

namespace RENDAREN.UI.WinForms;

/// <summary>
/// Aligns the cells of ordinary WinForms row containers, whose cells have varying natural
/// heights and would otherwise be top-stacked. In rows made only of simple input controls with
/// at least one button, the buttons are given one uniform height that fits their content; cells
/// left at the default top-left anchor are centered in the row.
/// </summary>
public static class RendarenRowAlignment
{
    /// <summary>
    /// Weak keys let a panel and its State be collected together. GetValue creates a State only on
    /// the first Apply, so the event handlers are subscribed once per panel.
    /// </summary>
    private static readonly ConditionalWeakTable<FlowLayoutPanel, State> Attached = new();

    public static void Apply(FlowLayoutPanel row)
    {
        // Wrap panels get no State and no handlers, so they are never aligned here.
        if (row is RendarenWrapPanel) return;
        Attached.GetValue(row, static panel => new State(panel)).Queue();
    }

    private sealed class State
    {
        private readonly FlowLayoutPanel row;
        /// <summary>
        /// Original sizes of each button, recorded the first time it is aligned and dropped when it
        /// leaves the row, so the restore branch can undo the uniform sizing.
        /// </summary>
        private readonly Dictionary<Button, Metrics> metrics = new();
        /// <summary>
        /// queued merges many triggers into one posted Align; updating stops the events raised by
        /// Align's own property writes from queuing another pass.
        /// </summary>
        private bool queued, updating;

        // The button's original minimum height, fixed height, maximum width and vertical margins,
        // in logical pixels.
        private sealed record Metrics(float MinimumHeight, float FixedHeight, float MaximumWidth)
        {
            public float MarginTop { get; init; }
            public float MarginBottom { get; init; }
        }

        internal State(FlowLayoutPanel row)
        {
            this.row = row;
            row.ControlAdded += delegate { Queue(); };
            row.ControlRemoved += delegate (object? _, ControlEventArgs e)
            {
                if (e.Control is Button b) metrics.Remove(b);
                Queue();
            };
            row.HandleCreated += delegate { Queue(); };
            // Clearing the flag lets HandleCreated queue a fresh pass after the handle is
            // re-created.
            row.HandleDestroyed += delegate { queued = false; };
            row.DpiChangedAfterParent += delegate { Queue(); };
            // Window/layout resize only - never one of the alignment's own property writes.
            row.Layout += delegate { Queue(); };
        }

        internal void Queue()
        {
            // Without a handle BeginInvoke cannot post, so nothing is queued until HandleCreated
            // fires.
            if (updating || queued || !row.IsHandleCreated || ControlLifetime.IsEnding(row)) return;
            queued = true;
            try
            {
                // Posting defers alignment until the current event or layout has finished; the
                // flag is cleared first so that triggers arriving later can queue again.
                row.BeginInvoke(() =>
                {
                    queued = false;
                    Align();
                });
            }
            catch (InvalidOperationException) when (ControlLifetime.IsEnding(row) || !row.IsHandleCreated)
            {
                // The handle vanished or the control began closing between the check and the post;
                // the exception is swallowed only in that case, and clearing the flag lets later
                // triggers queue.
                queued = false;
            }
        }

        private void Align()
        {
            if (updating || !row.IsHandleCreated || ControlLifetime.IsEnding(row)) return;
            // Only horizontal flows are aligned; TopDown and BottomUp panels are left as they are.
            if (row.FlowDirection is not (FlowDirection.LeftToRight or FlowDirection.RightToLeft)) return;

            updating = true;
            // SuspendLayout batches every property write below into the single layout done by
            // ResumeLayout in the finally block.
            row.SuspendLayout();
            try
            {
                var buttons = row.Controls.OfType<Button>().ToArray();
                // Uniform sizing needs at least one Button and every control in the row to be one
                // of the listed simple types; a single other control sends all buttons to the
                // restore branch.
                if (buttons.Length >= 1 && row.Controls.Cast<Control>()
                    .All(control => control is ButtonBase or ComboBox or TextBoxBase
                        or Label or DateTimePicker or UpDownBase or ProgressBar or RendarenDateTimePicker))
                {
                    // At least 32 logical pixels so a short icon-only button keeps a real hit
                    // target instead of collapsing to its smallest designer minimum.
                    int height = row.LogicalToDeviceUnits(32);
                    foreach (Button button in buttons)
                    {
                        if (!metrics.TryGetValue(button, out var original))
                        {
                            // Sizes are divided by DeviceDpi/96 and stored in logical pixels so
                            // they can be rescaled after a DPI change; for example, a 36-pixel
                            // minimum height at 144 DPI is stored as 24. Auto-sized buttons record
                            // a fixed height of 0, meaning none.
                            float scale = button.DeviceDpi / 96f;
                            metrics.Add(button, original = new Metrics(
                                button.MinimumSize.Height / scale,
                                button.AutoSize ? 0 : button.Height / scale,
                                button.MaximumSize.Width / scale)
                            {
                                MarginTop = button.Margin.Top / scale,
                                MarginBottom = button.Margin.Bottom / scale
                            });
                        }

                        // Width one button could use if it had the row to itself, never below 1; a
                        // recorded maximum width narrows it further, while 0 means no recorded
                        // limit.
                        int columnWidth = Math.Max(
                            1, row.ClientSize.Width - row.Padding.Horizontal - button.Margin.Horizontal);
                        int maximumWidth = original.MaximumWidth > 0
                            ? Math.Min(columnWidth, button.LogicalToDeviceUnits(
                                (int)Math.Ceiling(original.MaximumWidth)))
                            : columnWidth;
                        if (button.MaximumSize.Width != maximumWidth)
                            button.MaximumSize = new Size(maximumWidth, button.MaximumSize.Height);

                        // Horizontal room kept for an icon: 34 logical pixels for a RendarenButton
                        // icon, otherwise the image width plus 4. The text wraps in whatever
                        // remains after padding and a further 12.
                        int reserved = button is RendarenButton { Icon: not LineIcon.None }
                            ? button.LogicalToDeviceUnits(34)
                            : button.Image is Image icon
                                ? icon.Width + button.LogicalToDeviceUnits(4)
                                : 0;
                        int textWidth = Math.Max(
                            1, maximumWidth - button.Padding.Horizontal - reserved -
                               button.LogicalToDeviceUnits(12));
                        // Measures the text word-wrapped to that width, so a long caption on a
                        // narrow row yields several lines; the font height is the floor for empty
                        // text.
                        int naturalHeight = Math.Max(
                            button.Font.Height,
                            TextRenderer.MeasureText(
                                    button.Text, button.Font,
                                    new Size(textWidth, int.MaxValue), TextFormatFlags.WordBreak)
                                .Height);
                        if (button.Image is Image image)
                            naturalHeight = Math.Max(naturalHeight, image.Height);

                        // Content's natural height only ever raises the floor; a button whose
                        // designer padding already clears its text is left at the uniform maximum.
                        height = Math.Max(height, naturalHeight + button.Padding.Vertical +
                                                  button.LogicalToDeviceUnits(12));
                        // A recorded minimum or fixed height also raises the shared height, so no
                        // button ends up shorter than its designer size.
                        height = Math.Max(height, button.LogicalToDeviceUnits(
                            (int)Math.Ceiling(Math.Max(original.MinimumHeight, original.FixedHeight))));
                    }

                    // A second pass is needed because the shared height is known only after every
                    // button has been measured. Each write below happens only when the value
                    // differs.
                    foreach (Button button in buttons)
                    {
                        // With GrowOnly, an auto-sized button could keep a larger earlier size;
                        // GrowAndShrink lets it settle at its preferred size, which MinimumSize
                        // holds up to the shared height.
                        if (button.AutoSize && button.AutoSizeMode != AutoSizeMode.GrowAndShrink)
                            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        var margin = new Padding(
                            button.Margin.Left, button.LogicalToDeviceUnits(2),
                            button.Margin.Right, button.LogicalToDeviceUnits(2));
                        if (button.Margin != margin) button.Margin = margin;
                        if (button.MinimumSize.Height != height)
                            button.MinimumSize = new Size(button.MinimumSize.Width, height);
                        if (button.Height != height)
                            button.Height = height;
                    }
                }
                else
                {
                    // Buttons seen before get their recorded maximum width, minimum height, fixed
                    // height and vertical margins back, rescaled to the current DPI; buttons never
                    // aligned are left untouched.
                    foreach (Button button in buttons)
                        if (metrics.TryGetValue(button, out var original))
                        {
                            int natural = button.LogicalToDeviceUnits(
                                (int)Math.Ceiling(original.MaximumWidth));
                            if (button.MaximumSize.Width != natural)
                                button.MaximumSize = new Size(
                                    natural, button.MaximumSize.Height);
                            int minimum = button.LogicalToDeviceUnits(
                                (int)Math.Ceiling(original.MinimumHeight));
                            if (button.MinimumSize.Height != minimum)
                                button.MinimumSize = new Size(button.MinimumSize.Width, minimum);
                            // Auto-sized buttons recorded 0 here and keep their automatic size.
                            if (original.FixedHeight > 0)
                            {
                                int fixedHeight = button.LogicalToDeviceUnits(
                                    (int)Math.Ceiling(original.FixedHeight));
                                if (button.Height != fixedHeight) button.Height = fixedHeight;
                            }
                            var margin = new Padding(
                                button.Margin.Left,
                                button.LogicalToDeviceUnits((int)Math.Round(original.MarginTop)),
                                button.Margin.Right,
                                button.LogicalToDeviceUnits((int)Math.Round(original.MarginBottom)));
                            if (button.Margin != margin) button.Margin = margin;
                        }
                }

                foreach (Control control in row.Controls)
                {
                    // Runs in both branches. Only controls at the default Dock and Top|Left anchor
                    // are changed, so explicit anchors are kept; once changed, a control no longer
                    // matches on later passes.
                    bool leftAligned = control.Dock == DockStyle.None
                        && control.Anchor == (AnchorStyles.Top | AnchorStyles.Left)
                        && control is ButtonBase or ComboBox or TextBoxBase
                            or Label or DateTimePicker or RendarenDateTimePicker
                            or UpDownBase or ProgressBar;
                    // In a FlowLayoutPanel, an Anchor of None centers the control vertically
                    // within its row.
                    if (leftAligned) control.Anchor = AnchorStyles.None;
                }
            }
            finally
            {
                // ResumeLayout runs while updating is still true, so the Layout event it raises
                // does not queue another pass.
                row.ResumeLayout(true);
                updating = false;
            }
        }
    }
}
