using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace RENDAREN.MMC.Hosting
{
    /// <summary>
    /// Legacy support surface around the <c>Microsoft.Management.UI</c> assembly.
    /// </summary>
    public static class LegacyManagedApplicationSupport
    {
        private static Func<Assembly>? managementUiLoader;

        /// <summary>
        /// The GAC path of <c>Microsoft.Management.UI</c>, or <c>null</c> when the GAC has
        /// no such assembly.
        /// </summary>
        public static string? ManagementUiAssemblyPath => FxSnapInHost.FindGacPath("Microsoft.Management.UI");

        /// <summary>
        /// Installs the assembly resolver used to serve <c>Microsoft.Management.UI</c>.
        /// </summary>
        public static void EnsureResolverRegistered()
        {
            FxSnapInHost.EnsureResolverRegistered();
        }

        /// <summary>
        /// Registers an optional loader for <c>Microsoft.Management.UI</c>. Only the
        /// first registered loader is kept.
        /// </summary>
        public static void RegisterManagementUiLoader(Func<Assembly> loader)
        {
            ArgumentNullException.ThrowIfNull(loader);
            Interlocked.CompareExchange(ref managementUiLoader, loader, null);
        }

        internal static Assembly? LoadManagementUi() => managementUiLoader?.Invoke();
    }

    /// <summary>
    /// Applies MMC's <c>SnapInColumn.Width</c> semantics to a WinForms
    /// <see cref="ColumnHeader"/>: a positive value is a fixed width, the
    /// <c>MMC_SNAPIN_AUTO_WIDTH</c> sentinel sizes to fit the header text and
    /// — for a non-virtual list — the widest item, and the
    /// <c>MMC_SNAPIN_HIDE_WIDTH</c> sentinel hides the column.
    /// </summary>
    internal static class MmcColumnWidth
    {
        public const int Auto = -1;
        public const int Hide = -4;

        public static void Apply(ColumnHeader column, int width)
        {
            if (width > 0)
            {
                column.Width = column.ListView is { } owner ? owner.LogicalToDeviceUnits(width) : width;
            }
            else if (width == Hide)
            {
                column.Width = 0;
            }
            else
            {
                Fit(column);
            }
        }

        public static void Fit(ColumnHeader column)
        {
            var list = column.ListView;
            if (list is null)
            {
                return;
            }

            // Header text width plus padding.
            int header = TextRenderer.MeasureText(column.Text, list.Font).Width + 16;

            // ColumnHeader.AutoResize(ColumnContent) measures every item in
            // the owning list, so it is only used for non-virtual lists.
            int items = 0;
            if (!list.VirtualMode && list.Items.Count > 0)
            {
                column.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
                items = column.Width;
            }

            column.Width = Math.Max(header, items);
        }
    }
}
