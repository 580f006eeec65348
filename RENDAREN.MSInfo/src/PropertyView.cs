/*
 * Turns an InformationResult into a two-column item/value DataTable. Rows are filtered by a search
 * string and grouped by object, each group under a header row. The indexes of those header rows
 * are returned alongside the table.
 */
namespace RENDAREN.MSInfo;

using System.Data;

internal static class PropertyView
    {
        /// <summary>
        /// Property order used only for the display category. Properties not listed here sort after
        /// all listed ones.
        /// </summary>
        private static readonly string[] DisplayOrder =
        {
            Strings.Name, Strings.PNPDeviceID, Strings.AdapterType, Strings.AdapterDescription,
            Strings.AdapterRAMWMI, Strings.InstalledDrivers, Strings.DriverVersion,
            Strings.INFFile, Strings.INFSection, Strings.ColorPlanes, Strings.ColorTableEntries,
            Strings.Resolution, Strings.RefreshRateHz, Strings.BitsPixel, Strings.MemoryAddress,
            Strings.IOPort, Strings.IRQChannel, Strings.Driver, Strings.DriverFileVersion,
            Strings.DriverFileSize, Strings.DriverFileDate
        };

        /// <summary>
        /// Lists the categories shown with per-object header rows; Build does not consult it.
        /// </summary>
        internal static bool UsesGroups(string category) => category is
            "display" or "network" or "volumes" or "devices" or "audio" or "cdrom" or "modem" or "disks" or
            "infrared" or "keyboard" or "pointing" or "parallel" or "serial" or "memory" or "scsi" or "bios" or "ide" or "usb" or "cpu" or "os";

        internal static (DataTable Table, HashSet<int> GroupRows) Build(InformationResult result, string search)
        {
            var table = new DataTable();
            table.Columns.Add(Strings.Item);
            table.Columns.Add(Strings.Value);
            var groups = new HashSet<int>();
            foreach (var group in result.Rows.GroupBy(r => r.Object))
            {
                // The header is the group's first Name row that is not blank and not the
                // not-available marker, or else the object key itself.
                string header = group.FirstOrDefault(r => r.Property == Strings.Name
                    && !string.IsNullOrWhiteSpace(r.Value)
                    && r.Value != Strings.NotAvailable)?.Value ?? group.Key;
                // When the header or the key matches, every row of the object is kept; otherwise
                // only rows whose property or value contain the search. An empty search matches
                // everything, because Contains with an empty string is true.
                bool matchesDevice = header.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || group.Key.Contains(search, StringComparison.CurrentCultureIgnoreCase);
                var rows = group.Where(r => matchesDevice
                    || r.Property.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                    || r.Value.Contains(search, StringComparison.CurrentCultureIgnoreCase)).ToArray();
                // Objects with no matching rows are left out entirely, header included.
                if (rows.Length == 0)
                    continue;

                // The count is read before the header is added, so it is exactly the header row's
                // index.
                groups.Add(table.Rows.Count);
                table.Rows.Add(result.Category == "display" ? Strings.DisplayAdapter : Strings.DeviceArea, header);
                // OrderBy is stable, so unlisted properties, all keyed int.MaxValue, keep their
                // original relative order at the end.
                IEnumerable<InformationRow> source = result.Category == "display"
                    ? rows.OrderBy(r => { int i = Array.IndexOf(DisplayOrder, r.Property); return i < 0 ? int.MaxValue : i; })
                    : rows;
                foreach (var row in source)
                    table.Rows.Add(row.Property, row.Value);
            }
            return (table, groups);
        }
    }
