using System.Runtime.CompilerServices;
using RENDAREN.Management;
using RENDAREN.Theming;

namespace RENDAREN.UI.WinForms;

/// <summary>A determinate progress bar painted as a rounded themed track.</summary>
public class RendarenProgressBar : ProgressBar
{
    private ThemeContext? context;

    public RendarenProgressBar() =>
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

    public ThemeContext? ThemeContext
    {
        get => context;
        set
        {
            if (context == value) return;
            if (context != null) context.Changed -= Repaint;
            context = value;
            if (context != null) context.Changed += Repaint;
            Invalidate();
        }
    }

    private void Repaint(object? sender, EventArgs e) => Invalidate();

    protected override void OnPaint(PaintEventArgs e)
    {
        var palette = context?.Current ?? ThemePalette.Light;
        var track = new RectangleF(0, 0, Width, Height);
        e.Graphics.Clear(Parent?.BackColor ?? palette.Surface);
        ThemePainter.Background(e.Graphics, track, Height / 2f, null, palette.Border);
        var share = Maximum > Minimum ? (float)(Value - Minimum) / (Maximum - Minimum) : 0f;
        if (share > 0)
            ThemePainter.Background(e.Graphics, new RectangleF(0, 0, Math.Max(Height, Width * share), Height), Height / 2f, null, palette.Accent);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) ThemeContext = null;
        base.Dispose(disposing);
    }
}

/// <summary>A flow panel that wraps its children onto new rows.</summary>
public class RendarenWrapPanel : FlowLayoutPanel
{
    public RendarenWrapPanel() => WrapContents = true;
}

/// <summary>A date and time picker that RENDAREN row alignment lines up with inputs.</summary>
public class RendarenDateTimePicker : DateTimePicker
{
}

/// <summary>Click-to-sort column headers with the themed sort arrow.</summary>
public static class GridSorting
{
    private static readonly ConditionalWeakTable<DataGridView, object> Attached = new();

    public static void Attach(DataGridView grid)
    {
        if (Attached.TryGetValue(grid, out _)) return;
        Attached.Add(grid, grid);
        grid.CellPainting += GridSortHeader.Paint;
        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0) return;
            var column = grid.Columns[e.ColumnIndex];
            if (column.SortMode == DataGridViewColumnSortMode.NotSortable) return;
            var descending = grid.SortedColumn == column && grid.SortOrder == SortOrder.Ascending;
            grid.Sort(column, descending ? System.ComponentModel.ListSortDirection.Descending : System.ComponentModel.ListSortDirection.Ascending);
        };
    }
}

/// <summary>Management policy checks for the UI: asks for an unlock code where a permission is locked.</summary>
public static class RendarenPermissions
{
    public static bool IsAllowed(string permission) => ManagementClient.IsAllowed(permission);

    /// <summary>True when <paramref name="permission"/> is allowed, or becomes allowed through the unlock dialog.</summary>
    public static bool Demand(IWin32Window? owner, string permission, string title)
    {
        if (IsAllowed(permission)) return true;
        using var dialog = new RendarenUnlockDialog(title);
        return dialog.ShowDialog(owner) == DialogResult.OK && IsAllowed(permission);
    }

    public static bool DemandModule(IWin32Window? owner, string moduleId, string name) =>
        Demand(owner, RendarenPermission.Module(moduleId), name);
}

/// <summary>Shows an error with its details to the user.</summary>
public static class RendarenErrorDialog
{
    public static void Show(IWin32Window? owner, string title, string message, Exception? exception = null) =>
        RendarenMessageBox.Show(owner, exception is null ? message : message + Environment.NewLine + Environment.NewLine + exception.Message,
            title, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
