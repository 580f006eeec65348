/*
 * Converts control trees declared in 96 DPI units to a higher DPI in one manual pass, and adds
 * helpers that keep split containers, scroll viewports and tab fonts consistent afterwards. Fit
 * walks from the root; each control is marked in a shared weak table when first reached, so later
 * walks, newly added children and excluded controls are not scaled again. Every control gets a
 * general pass over padding, margins, limits and bounds, but only while no self-scaling container
 * sits above it. A second, per-type pass then fixes row heights, grid columns, button sizes and
 * tab fonts. Grid columns are scaled through a separate mark and a remembered layout, so a removed
 * and re-added column is not enlarged twice.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RENDAREN.UI.WinForms;

/// <summary>Converts 96 DPI measurements for one cross-platform WinForms declaration.</summary>
public static class DpiLayout
{
    /// <summary>
    /// Presence alone means done: the stored value is the factor used, or 0 for an excluded
    /// control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Seen = new();
    private static readonly Point DefaultTabPadding = new(6, 3);
    /// <summary>
    /// Owns the native font handle created for each user-painted tab control; the handle is
    /// released when the entry is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<TabControl, TabFont> TabFonts = new();
    /// <summary>
    /// Either reflection lookup may be null, and every use goes through ?. so a missing method
    /// simply skips that step.
    /// </summary>
    private static readonly MethodInfo? TreeItemHeightSet = typeof(TreeView)
        .GetMethod("ShouldSerializeItemHeight", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo? GetStyle = typeof(Control)
        .GetMethod("GetStyle", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Marks columns already scaled so ScaleColumn runs at most once per column object.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridViewColumn, object?> ScaledColumns = new();
    /// <summary>
    /// Per grid, the last minimum and width of each column by type, name and data property, so an
    /// equal column that is removed and added back is recognised and left unscaled.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, Dictionary<
            (Type Type, string Name, string Property), (int Minimum, int Width)>>
        ColumnLayouts = new();

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);

    /// <summary>
    /// A class rather than a bare handle, so the finalizer can delete the GDI font once the table
    /// entry is gone.
    /// </summary>
    private sealed class TabFont
    {
        public nint Handle;
        ~TabFont() { if (Handle != 0) DeleteObject(Handle); }
    }

    /// <summary>Converts a 96 DPI declaration. Call before WinForms binds make it hard to distinguish authored values from autosizing output on this platform.</summary>
    public static void Fit(Control root, int dpi)
    {
        // For example 144 DPI gives 1.5; 96 DPI gives 1.0 and returns, leaving the declaration
        // untouched.
        var factor = dpi / 96f;
        if (factor <= 1.01f)
            return;

        // The root's own layout is scaled only when it does not auto-scale itself; children
        // inherit that decision.
        Visit(root, factor, !ScalesItself(root), isRoot: true);
    }

    /// <summary>Keeps intentionally unscaled 96 DPI measurements during shared explicit layout.</summary>
    public static void Exclude(Control control)
    {
        // Marking the control as seen also makes Visit stop there, so its children are not reached
        // through it.
        if (!Seen.TryGetValue(control, out _)) Seen.Add(control, 0f);
    }

    /// <summary>Keeps a scroll viewport's range tied to its fill control's current size.</summary>
    public static void PreserveContentHeight(
        ScrollableControl viewport, Control content, Func<int> minimumHeight)
    {
        // Makes the viewport scroll over the content's required height plus everything stacked
        // around it. For example, padding 8+8, a visible 40-pixel top toolbar and a minimum of 500
        // give a scroll height of 556.
        ArgumentNullException.ThrowIfNull(viewport);
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(minimumHeight);
        if (content.Parent != viewport || content.Dock != DockStyle.Fill)
            throw new ArgumentException("Content must be a fill-docked child of the viewport.", nameof(content));

        viewport.AutoScroll = true;
        // Setting MinimumSize or AutoScrollMinSize raises Layout again; this flag turns those
        // nested calls into no-ops.
        var updating = false;
        bool Detached() => ControlLifetime.IsEnding(viewport) || ControlLifetime.IsEnding(content);

        void Update()
        {
            // Before the handle exists the sizes are not final; HandleCreated calls Update again
            // later.
            if (updating || !viewport.IsHandleCreated || Detached()) return;
            updating = true;
            try
            {
                var zoomedContentHeight = Math.Max(0, minimumHeight());
                var contentMinimum = new Size(content.MinimumSize.Width, zoomedContentHeight);
                // Only the height is replaced and only on change, so a repeat call triggers no
                // extra layout.
                if (content.MinimumSize != contentMinimum) content.MinimumSize = contentMinimum;

                var chrome = viewport.Padding.Vertical;
                foreach (Control control in viewport.Controls)
                {
                    // Top- and bottom-docked visible siblings take height from the viewport, so
                    // they are added to the scroll range.
                    var arrangesVertically = control != content && control.Visible &&
                        control.Dock is DockStyle.Top or DockStyle.Bottom;
                    if (arrangesVertically) chrome += control.Height;
                }

                var scrollableSize = new Size(
                    viewport.AutoScrollMinSize.Width, zoomedContentHeight + chrome);
                // The width part is kept as it was; only the vertical range is managed here.
                if (viewport.AutoScrollMinSize != scrollableSize)
                    viewport.AutoScrollMinSize = scrollableSize;
            }
            finally
            {
                updating = false;
            }
        }

        // Any of these events can change the needed height, so each one recomputes.
        content.Layout += (_, _) => Update();
        viewport.Layout += (_, _) => Update();
        viewport.HandleCreated += (_, _) => Update();
        viewport.DpiChangedAfterParent += (_, _) => Update();
        Update();
    }

    /// <summary>Applies the declared split only after WinForms can honor both minimums together.</summary>
    public static bool SetInitialSplit(
        SplitContainer split, float firstFraction, int firstMinimum96, int secondMinimum96)
    {
        // Returns false without changing anything when the container is still too small, so
        // callers can retry after a resize.
        ArgumentNullException.ThrowIfNull(split);
        if (!float.IsFinite(firstFraction) || firstFraction <= 0 || firstFraction >= 1)
            throw new ArgumentOutOfRangeException(nameof(firstFraction));

        // The extent is the room left for both panels, so the splitter bar is subtracted.
        var extent = (split.Orientation == Orientation.Vertical
                ? split.ClientSize.Width
                : split.ClientSize.Height) - split.SplitterWidth;
        // 320 pixels at 96 DPI, scaled; at 144 DPI the panels need at least 480.
        if (extent < S(320, split.DeviceDpi / 96f)) return false;

        var factor = split.DeviceDpi / 96f;
        // Caps keep the declared minimums within a third and a half of the extent. For example,
        // extent 800 at 96 DPI with 300 and 300 gives 266 and 300, and fraction 0.3 yields 240,
        // which is clamped up to 266.
        var firstMinimum = Math.Max(split.Panel1MinSize, Math.Min(S(firstMinimum96, factor), extent / 3));
        var secondMinimum = Math.Max(split.Panel2MinSize, Math.Min(S(secondMinimum96, factor), extent / 2));
        if (firstMinimum + secondMinimum > extent) return false;

        split.Panel1MinSize = firstMinimum;
        split.Panel2MinSize = secondMinimum;
        split.SplitterDistance = Math.Clamp(
            (int)Math.Round(extent * firstFraction), firstMinimum, extent - secondMinimum);
        return true;
    }

    /// <summary>Keeps responsive splitter minimums proportional without mutating another container.</summary>
    public static void FitSplitMinimums(SplitContainer split, int firstMinimum96, int secondMinimum96)
    {
        // Unlike SetInitialSplit, this always applies something, squeezing the minimums when they
        // do not fit.
        ArgumentNullException.ThrowIfNull(split);
        ArgumentOutOfRangeException.ThrowIfNegative(firstMinimum96);
        ArgumentOutOfRangeException.ThrowIfNegative(secondMinimum96);
        if (ControlLifetime.IsEnding(split)) return;

        var extent = (split.Orientation == Orientation.Vertical
                ? split.ClientSize.Width
                : split.ClientSize.Height) - split.SplitterWidth;
        // A collapsed or splitter-only container has no room to divide.
        if (extent <= 0) return;

        var factor = split.DeviceDpi / 96f;
        var firstMinimum = S(firstMinimum96, factor);
        var secondMinimum = S(secondMinimum96, factor);
        // For example, extent 300 with minimums 200 and 200 gives 150 and 150; long arithmetic
        // avoids overflow in the product.
        if (firstMinimum + secondMinimum > extent)
        {
            // Share the available extent proportionally when both minimums cannot fit.
            firstMinimum = (int)((long)extent * firstMinimum / Math.Max(1, firstMinimum + secondMinimum));
            secondMinimum = extent - firstMinimum;
        }

        var changedMinimums = split.Panel1MinSize != firstMinimum
            || split.Panel2MinSize != secondMinimum;
        // Both are zeroed first so each new minimum is checked against a zero partner rather than
        // the stale one.
        if (changedMinimums)
        {
            split.Panel1MinSize = 0;
            split.Panel2MinSize = 0;
            split.Panel1MinSize = firstMinimum;
            split.Panel2MinSize = secondMinimum;
        }

        // Keeps the current splitter position, only pulling it inside the new limits; otherwise a
        // layout pass applies the new minimums.
        var distance = Math.Clamp(
            split.SplitterDistance, firstMinimum, extent - secondMinimum);
        if (split.SplitterDistance != distance)
            split.SplitterDistance = distance;
        else if (changedMinimums)
            split.PerformLayout();
    }

    /// <summary>
    /// True for forms and other containers that do their own Font or Dpi auto-scaling with known
    /// base dimensions.
    /// </summary>
    private static bool ScalesItself(Control control) => control is ContainerControl
        {
            AutoScaleMode: AutoScaleMode.Font or AutoScaleMode.Dpi,
            AutoScaleDimensions.IsEmpty: false,
        };

    /// <summary>
    /// Once layout is false, no control below it has its layout scaled again, though per-type fixes
    /// in Complete still run.
    /// </summary>
    private static void Visit(Control control, float factor, bool layout, bool isRoot = false)
    {
        if (Seen.TryGetValue(control, out _)) return;
        Seen.Add(control, factor); // Only the first manual pass converts a declaration.
        layout &= isRoot || !ScalesItself(control);

        // Layout is suspended so the many size changes produce one layout pass; finally resumes it
        // even on the early return.
        control.SuspendLayout();
        try
        {
            // Self-laying-out controls get only their outside bounds scaled by the parent walk;
            // their children are not visited.
            if (control is ISelfLayout)
            {
                if (layout && !isRoot) ScaleBounds(control, factor);
                return;
            }

            if (layout) ScaleLayout(control, factor, isRoot);
            Complete(control, factor, layout);

            foreach (Control child in control.Controls)
                Visit(child, factor, layout);
            // Controls added later are converted with the same factor and layout decision.
            control.ControlAdded += (_, added) =>
            {
                if (added.Control is not null) Visit(added.Control, factor, layout);
            };
        }
        finally
        {
            control.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Rounds to nearest, for example 7 at factor 1.25 gives 9.
    /// </summary>
    private static int S(int value, float factor) => (int)Math.Round(value * factor);
    private static Size S(Size size, float factor) => new(S(size.Width, factor), S(size.Height, factor));
    private static Padding S(Padding padding, float factor) => new(
        S(padding.Left, factor), S(padding.Top, factor),
        S(padding.Right, factor), S(padding.Bottom, factor));
    /// <summary>
    /// Only heights smaller than the font are treated as unscaled: height 20 with a 25-pixel font
    /// becomes 30 at 1.5, while 30 stays 30.
    /// </summary>
    private static int Row(int height, Font font, float factor) =>
        height < font.Height ? S(height, factor) : height;

    /// <summary>
    /// Scales only the outer box; inner padding belongs to the control's own layout.
    /// </summary>
    private static void ScaleBounds(Control control, float factor)
    {
        var size = control.Size;
        control.Margin = S(control.Margin, factor);
        if (!control.MinimumSize.IsEmpty) control.MinimumSize = S(control.MinimumSize, factor);

        // Docked edges are sized by the parent, so only the free dimension is scaled.
        if (control.Dock is DockStyle.None or DockStyle.Left or DockStyle.Right) control.Width = S(size.Width, factor);
        if (control.Dock is DockStyle.None or DockStyle.Top or DockStyle.Bottom) control.Height = S(size.Height, factor);
        if (control.Dock is DockStyle.None) control.Location = new(S(control.Left, factor), S(control.Top, factor));
    }

    private static void ScaleLayout(Control control, float factor, bool isRoot)
    {
        var size = control.Size;
        control.Padding = S(control.Padding, factor);
        control.Margin = S(control.Margin, factor);

        // A root form's size limits are left alone; every other control's limits are scaled.
        if (!isRoot || control is not Form)
        {
            if (!control.MinimumSize.IsEmpty) control.MinimumSize = S(control.MinimumSize, factor);
            if (!control.MaximumSize.IsEmpty) control.MaximumSize = S(control.MaximumSize, factor);
        }

        // The root keeps its size, and tab pages and split panels are sized by their owners.
        if (!isRoot && control is not TabPage and not SplitterPanel)
        {
            var autoSized = control.AutoSize;
            switch (control.Dock)
            {
                case DockStyle.None:
                    control.Location = new(S(control.Left, factor), S(control.Top, factor));
                    // Auto-sized controls compute their own size, so only position changes.
                    if (!autoSized) control.Size = S(size, factor);
                    break;
                case DockStyle.Left or DockStyle.Right:
                    if (!autoSized) control.Width = S(size.Width, factor);
                    break;
                case DockStyle.Top or DockStyle.Bottom:
                    if (!autoSized) control.Height = S(size.Height, factor);
                    break;
            }
        }

        switch (control)
        {
            case TableLayoutPanel table:
                // Absolute row and column sizes are float values and are multiplied without
                // rounding; percent and auto styles are left alone.
                foreach (ColumnStyle column in table.ColumnStyles)
                    if (column.SizeType == SizeType.Absolute) column.Width *= factor;
                foreach (RowStyle row in table.RowStyles)
                    if (row.SizeType == SizeType.Absolute) row.Height *= factor;
                break;
            case SplitContainer split:
                ScaleSplit(split, factor);
                break;
            case TreeView tree:
                tree.Indent = S(tree.Indent, factor);
                break;
            case DataGridView grid:
                foreach (DataGridViewColumn column in grid.Columns)
                    ScaleColumn(column, factor);
                ScaleAddedColumns(grid, factor);
                // Automatic row-header modes size the headers themselves.
                if (grid.RowHeadersWidthSizeMode is DataGridViewRowHeadersWidthSizeMode.DisableResizing
                    or DataGridViewRowHeadersWidthSizeMode.EnableResizing)
                    grid.RowHeadersWidth = S(grid.RowHeadersWidth, factor);
                break;
            case ListView listView:
                foreach (ColumnHeader column in listView.Columns)
                    if (column.Width > 0) column.Width = S(column.Width, factor);
                break;
            case TabControl tabs:
                if (tabs.SizeMode == TabSizeMode.Fixed) tabs.ItemSize = S(tabs.ItemSize, factor);
                tabs.Padding = new(S(tabs.Padding.X, factor), S(tabs.Padding.Y, factor));
                break;
            case ToolStrip toolStrip:
                toolStrip.ImageScalingSize = S(toolStrip.ImageScalingSize, factor);
                break;
        }
    }

    /// <summary>
    /// Type-specific adjustments that run whether or not the general layout pass ran.
    /// </summary>
    private static void Complete(Control control, float factor, bool layout)
    {
        switch (control)
        {
            // Applies only when the tree reports through its non-public ShouldSerializeItemHeight
            // that its item height should be serialized.
            case TreeView tree when TreeItemHeightSet?.Invoke(tree, null) is true:
                tree.ItemHeight = Row(tree.ItemHeight, tree.Font, factor);
                break;
            case DataGridView grid:
                // When layout ran, ScaleLayout already scaled the columns and hooked new ones.
                if (!layout)
                {
                    foreach (DataGridViewColumn column in grid.Columns)
                        ScaleColumn(column, factor);
                    ScaleAddedColumns(grid, factor);
                }
                // Row heights are compared against the most specific font that applies to the
                // rows.
                var rowFont = grid.RowTemplate.DefaultCellStyle.Font
                    ?? grid.DefaultCellStyle.Font ?? grid.Font;
                grid.RowTemplate.Height = Row(grid.RowTemplate.Height, rowFont, factor);
                foreach (DataGridViewRow row in grid.Rows)
                    row.Height = Row(row.Height, rowFont, factor);
                // Auto-sized headers measure themselves, so only a fixed height is converted.
                if (grid.ColumnHeadersHeightSizeMode is not DataGridViewColumnHeadersHeightSizeMode.AutoSize)
                    grid.ColumnHeadersHeight = Row(
                        grid.ColumnHeadersHeight,
                        grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font, factor);
                GridHeaderLayout.Attach(grid);
                break;
            // For example, if the preferred width is 80, a width of 112 or more is cut back to 80.
            // Grow-only mode is restored afterwards.
            case Button { AutoSize: true, AutoSizeMode: AutoSizeMode.GrowOnly } button:
                // Shrink buttons whose declared size far exceeds their preferred size.
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                var fitted = button.GetPreferredSize(Size.Empty);
                button.AutoSizeMode = AutoSizeMode.GrowOnly;
                if (button.Width >= fitted.Width * 1.4f || button.Height >= fitted.Height * 1.4f)
                {
                    if (button.Dock is DockStyle.None or DockStyle.Left or DockStyle.Right)
                        button.Width = fitted.Width;
                    if (button.Dock is DockStyle.None or DockStyle.Top or DockStyle.Bottom)
                        button.Height = fitted.Height;
                }
                break;
            case ListBox { DrawMode: DrawMode.OwnerDrawFixed } list:
                list.ItemHeight = Row(list.ItemHeight, list.Font, factor);
                break;
            case TabControl tabs:
                // Default padding is scaled here only when the general pass did not already scale
                // it.
                if (!layout && tabs.Padding == DefaultTabPadding)
                    tabs.Padding = new(S(DefaultTabPadding.X, factor), S(DefaultTabPadding.Y, factor));
                // Only user-painted tab controls get the native font sync.
                if (GetStyle?.Invoke(tabs, [ControlStyles.UserPaint]) is true)
                    SyncTabFont(tabs);
                break;
        }
    }

    /// <summary>
    /// A column's identity across removal and re-adding is its type, name and data property.
    /// </summary>
    private static (Type, string, string) ColumnKey(DataGridViewColumn column) =>
        (column.GetType(), column.Name, column.DataPropertyName);

    private static void RememberColumn(DataGridView grid, DataGridViewColumn column)
    {
        // A column with neither name nor data property cannot be matched later, so it is not
        // remembered.
        if (column.Name.Length == 0 && column.DataPropertyName.Length == 0) return;
        ColumnLayouts.GetOrCreateValue(grid)[ColumnKey(column)] = (column.MinimumWidth, column.Width);
    }

    private static void ScaleAddedColumns(DataGridView grid, float factor)
    {
        // A removed column that had been scaled records its current, scaled sizes so an equal
        // re-add is recognised.
        grid.ColumnRemoved += (_, e) =>
        {
            if (ScaledColumns.TryGetValue(e.Column, out _)) RememberColumn(grid, e.Column);
        };
        grid.ColumnAdded += (_, e) =>
        {
            var column = e.Column;
            void Apply()
            {
                // The column may have been removed or the grid disposed before the deferred call
                // runs.
                if (!grid.IsDisposed && !grid.Disposing && column.DataGridView == grid)
                    ScaleColumn(column, factor);
            }

            // BeginInvoke defers scaling until the current add has finished.
            if (grid.IsHandleCreated)
            {
                grid.BeginInvoke(Apply);
            }
            else
            {
                // Hidden dialogs may add columns before their first paint. Scale once when that owner handle exists.
                EventHandler? created = null;
                created = (_, _) =>
                {
                    // Unsubscribes first so the handler runs only once.
                    grid.HandleCreated -= created;
                    Apply();
                };
                grid.HandleCreated += created;
            }
        };
    }

    private static void ScaleColumn(DataGridViewColumn column, float factor)
    {
        // The column is marked even when the remembered layout skips scaling, so later calls
        // return here.
        if (ScaledColumns.TryGetValue(column, out _)) return;
        var baseline = column.MinimumWidth;
        var baseWidth = column.Width;
        var mode = column.InheritedAutoSizeMode;
        var fixedWidth = mode is DataGridViewAutoSizeColumnMode.None
            or DataGridViewAutoSizeColumnMode.NotSet;
        var grid = column.DataGridView;
        // Scales unless a remembered column with the same key already has these exact sizes. For
        // example, minimum 20 and width 100 at 1.5 become 30 and 150; an equal column re-added
        // with 30 and 150 matches and is kept.
        if (grid is null || !ColumnLayouts.GetOrCreateValue(grid).TryGetValue(ColumnKey(column), out var last) ||
            last.Minimum != baseline || (fixedWidth && last.Width != baseWidth))
        {
            // Widths are clamped to 2 through 65536 pixels.
            int ScaleWidth(int value) => (int)Math.Clamp(Math.Round(value * (double)factor), 2, 65536);
            column.MinimumWidth = ScaleWidth(baseline);
            if (fixedWidth) column.Width = Math.Max(column.MinimumWidth, ScaleWidth(baseWidth));
        }

        ScaledColumns.Add(column, factor);
        if (grid is not null) RememberColumn(grid, column);
    }

    /// <summary>
    /// Targets are computed up front from the declared values; the outer size is used as the room
    /// available.
    /// </summary>
    private static void ScaleSplit(SplitContainer split, float factor)
    {
        var panel1Minimum = S(split.Panel1MinSize, factor);
        var panel2Minimum = S(split.Panel2MinSize, factor);
        var splitterDistance = S(split.SplitterDistance, factor);
        var available = split.Orientation == Orientation.Vertical
            ? split.Width : split.Height;

        void Apply()
        {
            // A temporarily tiny host cannot contain both scaled minimums.
            if (available < panel1Minimum + panel2Minimum + split.SplitterWidth) return;

            split.Panel1MinSize = panel1Minimum;
            split.Panel2MinSize = panel2Minimum;
            var upper = Math.Max(panel1Minimum, available - panel2Minimum - split.SplitterWidth);
            // With no fixed panel the distance is left as it is. With Panel2 fixed, its extent is
            // scaled instead: available 600 and distance 400 at 1.5 give 600 − 300 = 300.
            if (split.FixedPanel == FixedPanel.Panel1)
                split.SplitterDistance = Math.Clamp(splitterDistance, panel1Minimum, upper);
            else if (split.FixedPanel == FixedPanel.Panel2)
                split.SplitterDistance = Math.Clamp(
                    available - S(available - split.SplitterDistance, factor), panel1Minimum, upper);
        }

        try
        {
            Apply();
        }
        catch (InvalidOperationException)
        {
            // A default Fill split can only accept this width once its final client rectangle is known.
        }
    }

    private static void SyncTabFont(TabControl tabs)
    {
        // Only one font record and one set of handlers per tab control.
        if (TabFonts.TryGetValue(tabs, out _)) return;

        var font = new TabFont();
        TabFonts.Add(tabs, font);

        void Apply()
        {
            // Without a native window there is nothing to send to; HandleCreated calls Apply again
            // later.
            if (!tabs.IsHandleCreated || !OperatingSystem.IsWindows()) return;

            // The new handle is created and sent before the old one is deleted; the finalizer
            // frees whichever handle is current when the record is collected.
            var previous = font.Handle;
            font.Handle = tabs.Font.ToHfont();
            SendMessage(tabs.Handle, 0x30, font.Handle, 1);
            if (previous != 0) DeleteObject(previous);
        }

        tabs.HandleCreated += (_, _) => Apply();
        tabs.FontChanged += (_, _) => Apply();
        Apply();
    }
}
