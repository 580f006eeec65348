namespace TextForms.Presenters;
using System.Drawing;
using System.Windows.Forms;
using TextForms.Interop;
using TextForms.Terminal;

/// <summary>
/// <see cref="TabControl"/>. Captions run along the top edge of a box, the selected one in
/// inverse video; only the selected page is shown inside the box. Left/Right/Home/End and
/// Ctrl+Tab/Ctrl+PageDown/Ctrl+PageUp select.
/// <para>
/// Selection raises Deselecting/Deselected for the old page, then Selecting/Selected/
/// SelectedIndexChanged for the new one; Deselecting and Selecting can cancel it.
/// </para>
/// </summary>
public class TabControlPresenter : ControlPresenter
{
    // The selected page fills the box inside the border.
    public override void Prepare(Control control, CellMetrics metrics)
    {
        TabControl tabs = (TabControl)control;

        int count = tabs.TabCount;
        if (count == 0)
            return;

        // A selection out of range falls back to the first page
        int selection = ControlAccess.SelectedIndex(tabs);
        if (selection < 0 || selection >= count)
            ControlAccess.SetSelectedIndex(tabs, 0);

        Rectangle page = GetCellBounds(tabs, metrics);
        Rectangle bounds = new Rectangle(
            metrics.ToPixelsX(1),
            metrics.ToPixelsY(1),
            metrics.ToPixelsX(Math.Max(1, page.Width - 2)),
            metrics.ToPixelsY(Math.Max(1, page.Height - 2)));

        ShowSelectedPage(tabs, bounds);
    }

    public override void Paint(Control control, Canvas canvas, PaintContext context)
    {
        TabControl tabs = (TabControl)control;
        CellStyle style = context.StyleOf(tabs);
        canvas.Fill(' ', style);
        canvas.DrawBox(canvas.Bounds, context.Glyphs.GroupBorder, style);

        bool focused = context.IsFocused(tabs);
        int selected = tabs.SelectedIndex;

        // The captions sit on the top edge of the box
        foreach ((int index, int x, MnemonicText caption) in GetCaptions(tabs))
        {
            // A caption runs two cells wider than its text; one that does not fit whole before
            // the right border is not drawn, nor any after it
            if (x + caption.Text.Length + 2 > canvas.Size.Width - 1)
                break;

            CellStyle captionStyle = index == selected
                ? (focused ? context.FocusStyleOf(tabs) : style with
                {
                    Foreground = context.Theme.InactiveSelectionText,
                    Background = context.Theme.InactiveSelectionBackground,
                })
                : style;

            canvas.Set(x, 0, ' ', captionStyle);
            caption.Draw(canvas, x + 1, 0, caption.Text.Length, captionStyle, context.MnemonicColor(tabs, captionStyle));
            canvas.Set(x + 1 + caption.Text.Length, 0, ' ', captionStyle);
        }

        // Only the selected page is visible (see ShowSelectedPage)
        context.PaintChildren(tabs, canvas);
    }

    public override bool WantsKey(Control control, Keys keyData)
        => (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Home or Keys.End;

    public override void HandleKey(Control control, Keys keyData)
    {
        TabControl tabs = (TabControl)control;
        int count = tabs.TabCount;
        if (count == 0 || (keyData & Keys.Modifiers) != 0)
            return;

        int current = tabs.SelectedIndex;

        switch (keyData & Keys.KeyCode)
        {
            case Keys.Left: Select(tabs, Math.Max(0, current - 1)); break;
            case Keys.Right: Select(tabs, Math.Min(count - 1, current + 1)); break;
            case Keys.Home: Select(tabs, 0); break;
            case Keys.End: Select(tabs, count - 1); break;
        }
    }

    // Ctrl+Tab and Ctrl+PageDown step to the next page, Ctrl+Shift+Tab and Ctrl+PageUp to the
    // previous one, wrapping around at either end.
    public override bool PreviewKey(Control control, Keys keyData)
    {
        TabControl tabs = (TabControl)control;
        int count = tabs.TabCount;
        if (count == 0)
            return false;

        int step = keyData switch
        {
            Keys.Control | Keys.Tab => 1,
            Keys.Control | Keys.PageDown => 1,
            Keys.Control | Keys.PageUp => -1,
            Keys.Control | Keys.Shift | Keys.Tab => -1,
            _ => 0,
        };

        if (step == 0)
            return false;

        Select(tabs, (tabs.SelectedIndex + step + count) % count);
        return true;
    }

    // A press on the caption row selects the tab under it
    public override void HandleClick(Control control, Size size, Point cell, MouseEventArgs e)
    {
        TabControl tabs = (TabControl)control;

        if (cell.Y == 0)
        {
            foreach ((int index, int x, MnemonicText caption) in GetCaptions(tabs))
            {
                // The padding around the text counts
                if (cell.X >= x && cell.X < x + caption.Text.Length + 2)
                {
                    Select(tabs, index);
                    break;
                }
            }
        }

        // A selection handler may have disposed the control
        if (!tabs.IsDisposed)
            base.HandleClick(control, size, cell, e);
    }

    /// <summary>
    /// Selects the page at <paramref name="index"/>, raising the selection events in order.
    /// Returns false when the change was cancelled or focus could not be taken.
    /// </summary>
    public static bool Select(TabControl tabs, int index)
    {
        int current = ControlAccess.SelectedIndex(tabs);
        int pages = tabs.TabCount;
        if (index == current)
            return true;

        if (index < 0 || index >= pages)
        {
            ControlAccess.SetSelectedIndex(tabs, Math.Max(-1, index));
            return true;
        }

        // Focus inside one of the pages moves to the TabControl first, and on into the new page
        // afterwards
        bool recover = tabs.ContainsFocus && !tabs.Focused;

        if (recover)
        {
            IContainerControl host = tabs.GetContainerControl();
            if (host is not null)
            {
                host.ActiveControl = tabs;
                if (!ReferenceEquals(host.ActiveControl, tabs))
                    return false;
            }
        }

        if (current >= 0 && current < pages)
        {
            TabPage leaving = tabs.TabPages[current];
            TabControlCancelEventArgs deselecting = new TabControlCancelEventArgs(leaving, current, false, TabControlAction.Deselecting);

            ControlAccess.OnDeselecting(tabs, deselecting);
            if (deselecting.Cancel)
                return false;

            ControlAccess.OnDeselected(tabs, new TabControlEventArgs(leaving, current, TabControlAction.Deselected));
        }

        TabPage page = tabs.TabPages[index];

        ControlAccess.SetSelectedIndex(tabs, index);

        TabControlCancelEventArgs selecting = new TabControlCancelEventArgs(page, index, false, TabControlAction.Selecting);
        ControlAccess.OnSelecting(tabs, selecting);
        if (selecting.Cancel)
        {
            ControlAccess.SetSelectedIndex(tabs, current);
            return false;
        }

        ControlAccess.OnSelected(tabs, new TabControlEventArgs(page, index, TabControlAction.Selected));
        ControlAccess.OnSelectedIndexChanged(tabs, EventArgs.Empty);

        // A SelectedIndexChanged subscriber may have disposed or hidden the control
        if (!tabs.IsDisposed && tabs.Visible)
        {
            ShowSelectedPage(tabs, null);

            // Put focus on the first eligible control of the selected page
            if (recover)
            {
                TabPage host = tabs.SelectedTab;
                host?.SelectNextControl(null, true, true, true, false);
            }
        }

        return true;
    }

    /// <summary>
    /// Gives the selected page the given bounds (else those of a page already visible, else its
    /// own), hides every other page and shows the selected one.
    /// </summary>
    private static void ShowSelectedPage(TabControl tabs, Rectangle? pageBounds)
    {
        int selected = tabs.SelectedIndex;

        for (int i = 0; i < tabs.TabCount; i++)
        {
            TabPage page = tabs.TabPages[i];

            if (i == selected)
            {
                // The bounds are set before the page is shown
                Rectangle bounds = pageBounds ?? tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Visible)?.Bounds ?? page.Bounds;
                if (page.Bounds != bounds)
                    page.Bounds = bounds;
            }
        }

        for (int i = 0; i < tabs.TabCount; i++)
            if (i != selected && tabs.TabPages[i].Visible)
                ((Control)tabs.TabPages[i]).Visible = false; // Mono's TabPage.Visible setter is a no-op

        if (selected >= 0 && selected < tabs.TabCount && !tabs.TabPages[selected].Visible)
            ((Control)tabs.TabPages[selected]).Visible = true;
    }

    protected virtual string Caption(TabControl tabs, int index) => tabs.TabPages[index].Text;

    private IEnumerable<(int Index, int X, MnemonicText Caption)> GetCaptions(TabControl tabs)
    {
        int x = 2;
        for (int i = 0; i < tabs.TabCount; i++)
        {
            MnemonicText caption = MnemonicText.Parse(Caption(tabs, i), useMnemonic: true);
            yield return (i, x, caption);
            x += caption.Text.Length + 3;
        }
    }
}
