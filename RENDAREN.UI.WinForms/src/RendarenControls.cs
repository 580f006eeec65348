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

/// <summary>
/// Click-to-sort column headers with the themed sort arrow. Unbound rows, sortable bound lists (a DataView) and plain
/// bound lists (a BindingList) all sort; <see cref="SetKey"/> makes a column sort by another property than it shows.
/// </summary>
public static class GridSorting
{
    private static readonly ConditionalWeakTable<DataGridView, Dictionary<string, string>> Keys = new();

    public static void Attach(DataGridView grid)
    {
        if (Keys.TryGetValue(grid, out _)) return;
        Keys.Add(grid, new Dictionary<string, string>(StringComparer.Ordinal));
        grid.CellPainting += GridSortHeader.Paint;
        foreach (DataGridViewColumn column in grid.Columns) Programmatic(column);
        grid.ColumnAdded += (_, e) => Programmatic(e.Column);
        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && e.ColumnIndex >= 0) Sort(grid, grid.Columns[e.ColumnIndex]);
        };
    }

    /// <summary>The column showing <paramref name="displayProperty"/> sorts by <paramref name="sortProperty"/>'s value.</summary>
    public static void SetKey(DataGridView grid, string displayProperty, string sortProperty)
    {
        Attach(grid);
        Keys.GetOrCreateValue(grid)[displayProperty] = sortProperty;
    }

    private static void Programmatic(DataGridViewColumn column)
    {
        if (column.SortMode == DataGridViewColumnSortMode.Automatic) column.SortMode = DataGridViewColumnSortMode.Programmatic;
    }

    private static void Sort(DataGridView grid, DataGridViewColumn column)
    {
        if (column.SortMode == DataGridViewColumnSortMode.NotSortable) return;
        var ascending = column.HeaderCell.SortGlyphDirection != SortOrder.Ascending;
        var direction = ascending ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
        if (grid.DataSource is null)
        {
            grid.Sort(column, direction);
            return;
        }
        var list = ListBindingHelper.GetList(grid.DataSource, grid.DataMember) as System.Collections.IList;
        var name = Keys.GetOrCreateValue(grid).TryGetValue(column.DataPropertyName, out var key) ? key : column.DataPropertyName;
        var property = list is null ? null : ListBindingHelper.GetListItemProperties(list).Find(name, false);
        if (list is null || property is null) return;
        if (list is System.ComponentModel.IBindingList { SupportsSorting: true } sortable) sortable.ApplySort(property, direction);
        else
        {
            var items = list.Cast<object>().ToList();
            var ordered = ascending ? items.OrderBy(property.GetValue, Comparer<object?>.Default) : items.OrderByDescending(property.GetValue, Comparer<object?>.Default);
            var rows = ordered.ToList();
            list.Clear();
            foreach (var item in rows) list.Add(item);
        }
        foreach (DataGridViewColumn other in grid.Columns) other.HeaderCell.SortGlyphDirection = SortOrder.None;
        column.HeaderCell.SortGlyphDirection = ascending ? SortOrder.Ascending : SortOrder.Descending;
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
        Show(owner, title, message, exception?.Message);

    /// <summary>Shows <paramref name="message"/>, with <paramref name="details"/> below it when there are any.</summary>
    public static void Show(IWin32Window? owner, string title, string message, string? details) =>
        RendarenMessageBox.Show(owner, string.IsNullOrEmpty(details) ? message : message + Environment.NewLine + Environment.NewLine + details,
            title, MessageBoxButtons.OK, MessageBoxIcon.Error);
}
