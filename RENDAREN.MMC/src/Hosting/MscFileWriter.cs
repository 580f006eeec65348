/*
 * Writes an MscConsoleFile to disk as an MMC console document, reusing the source document's
 * blocks, string tables, binaries and snap-in records where they exist. Write first sets up local
 * pools: string tables, a binary list, reserved node IDs and a snap-in cache. It then serializes
 * the scope tree through local functions that share those pools, assembles the root element in a
 * fixed order and saves it. The node tree and carried blocks must be built before the string table
 * and BinaryStorage are emitted, because building them interns strings and appends binaries.
 * Static helpers write the view, frame and column-settings sections.
 */
using System.Drawing;
using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Serializes an <see cref="MscConsoleFile"/> back to MMC's MSC document format.
/// Root node + snap-in scope tree + per-node blobs + the string/GUID pools.
/// </summary>
internal static class MscFileWriter
{
    // ---- document blocks carried over from the source document (or written as defaults) ----
    private static readonly string[] CarriedBlocks =
        ["VisualAttributes", "Favorites", "ConsoleTaskpads", "ViewSettingsCache"];

    /// <summary>
    /// Only the string table whose GUID element matches this value, compared case-insensitively
    /// after trimming, receives newly interned strings.
    /// </summary>
    const string MmcStringTableGuid = "{71E5B33E-1064-11D2-808F-0000F875A9CE}";

    public static void Write(string path, MscConsoleFile console)
    {
        // ---- string pool ----
        // Only our own MMC string table gains entries; the other tables are copied untouched,
        // and newly interned names extend our own table.
        var sourceRoot = console.Source?.Root;
        // Decoded up front so RemapBitmaps can copy a source blob by its original BinaryRefIndex.
        var sourceBinaries = ReadSourceBinaries(sourceRoot);
        // Tables come from the console's own string table if it has one, otherwise from deep
        // copies of the source tables, otherwise an empty list; the copies let the own table be
        // extended without touching the source.
        var stringTables = console.StringTable?.ToXml()
                           ?? sourceRoot?.Element("StringTables")?.Elements("StringTable")
                               .Select(t => new XElement(t)).ToList()
                           ?? [];
        // The highest numeric ID across every table; non-numeric IDs count as 0, and no strings
        // gives 0.
        int maxSourceStringId = stringTables
            .SelectMany(t => t.Element("Strings")?.Elements("String") ?? [])
            .Select(s => int.TryParse((string?)s.Attribute("ID"), out int id) ? id : 0)
            .DefaultIfEmpty(0).Max();
        // New IDs must also clear the string table's NextId; e.g. a source maximum of 12 and
        // NextId 20 give a base of 19, so the first new string gets 20.
        maxSourceStringId = Math.Max(maxSourceStringId, (console.StringTable?.NextId ?? 1) - 1);
        var ownStrings = new List<(int id, string value)>();
        var ownStringIds = new Dictionary<string, int>();
        var ownStringRefs = new Dictionary<int, int>();

        // Returns the existing ID for a known value, otherwise the next ID above the base, and
        // counts one reference per call. With base 19, "A" gets 20 and "B" gets 21; interning "A"
        // again returns 20 and its count becomes 2.
        int InternString(string value)
        {
            if (!ownStringIds.TryGetValue(value, out int id))
            {
                id = maxSourceStringId + ownStrings.Count + 1;
                ownStrings.Add((id, value));
                ownStringIds[value] = id;
            }
            ownStringRefs[id] = ownStringRefs.GetValueOrDefault(id) + 1;
            return id;
        }

        // Values already in the own table reuse their IDs instead of being added again; TryAdd
        // keeps the first ID when a value appears twice.
        foreach (var t in stringTables.Where(t => string.Equals(
            t.Element("GUID")?.Value.Trim(), MmcStringTableGuid, StringComparison.OrdinalIgnoreCase)))
            foreach (var s in t.Element("Strings")?.Elements("String") ?? Enumerable.Empty<XElement>())
                if (int.TryParse((string?)s.Attribute("ID"), out int existingId))
                    ownStringIds.TryAdd(s.Value, existingId);

        // ---- binary storage ----
        var binaries = new List<byte[]>();
        // The returned index is the element's position in the emitted BinaryStorage, because
        // binaries are written in the order they were added.
        int AddBinary(byte[] data)
        {
            binaries.Add(data);
            return binaries.Count - 1;
        }

        // ---- node IDs: reserved IDs are kept, the rest get fresh ones ----
        var usedIds = new HashSet<int>();
        // Every reserved ID in the tree is collected first, so fresh IDs start above all of them;
        // reserved {3, 7} makes the first fresh ID 8.
        foreach (var entry in console.SnapIns)
            CollectNodeIds(entry, usedIds);
        if (console.RootNodeId is { } rootId)
            usedIds.Add(rootId);
        // With no reserved IDs at all, numbering starts at 1.
        int nextNodeId = usedIds.DefaultIfEmpty(0).Max() + 1;
        var assignedIds = new HashSet<int>();
        // Keyed by instance identity, so two entries that compare equal still keep their own IDs.
        var nodeIds = new Dictionary<MscSnapInEntry, int>(ReferenceEqualityComparer.Instance);

        // ---- snap-in cache: every snap-in the scope tree uses ----
        // The source's records are copied verbatim; snap-ins it doesn't know go in bare.
        var sourceSnapinCache = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        // Source records indexed by CLSID case-insensitively; a later record with the same CLSID
        // replaces an earlier one.
        foreach (var source in sourceRoot?.Element("ScopeTree")?.Element("SnapinCache")?.Elements("Snapin")
                                ?? Enumerable.Empty<XElement>())
            if ((string?)source.Attribute("CLSID") is { } sourceClsid)
                sourceSnapinCache[sourceClsid] = source;
        // Every source record is copied, and the sorted dictionary emits the cache in
        // case-insensitive key order.
        var snapinCache = new SortedDictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, el) in sourceSnapinCache)
            snapinCache[key] = new XElement(el); // descendants copied verbatim
        void EnsureSnapinCache(string key)
        {
            // A key not yet in the cache gets the source's record if one exists, otherwise a bare
            // record with all extensions enabled; a key is added only once.
            if (!snapinCache.ContainsKey(key))
                snapinCache[key] = sourceSnapinCache.TryGetValue(key, out var source)
                    ? new XElement(source) // MMC's own record for this snap-in, verbatim
                    : new XElement("Snapin", new XAttribute("CLSID", key),
                        new XAttribute("AllExtensionsEnabled", "true"));
        }

        // ---- node tree ----
        var root = ConsoleRootFolder(console.RootName, console.RootNodeId, console.SnapIns, InternString);
        // Writing the root recursively assigns node IDs, interns names, appends bitmaps and saved
        // state to the binary pool, and registers each snap-in.
        List<XElement> nodes = [WriteNode(root)];

        // ---- carried blocks, visual attributes and column settings ----
        var sections = CarriedBlocks.ToDictionary(
            name => name,
            name => (sourceRoot?.Element(name) is { } carried) ? RemapBitmaps(new XElement(carried)) : DefaultBlock(name, InternString));
        // nodes holds the root element, so this reads the ID assigned to the root folder.
        int snapinNodeId = nodes.Count > 0 ? nodeIds[root] : 1;
        var viewsBlock = new XElement("Views", WriteView(console.View, snapinNodeId));
        var frameState = WriteFrame(console.Frame);
        var columnSettings = WriteColumns(console.Columns, sourceRoot);

        // String elements are written only for newly allocated IDs; values reused from the own
        // table add no entry.
        if (ownStrings.Count > 0)
        {
            // Only our own pool ever gains entries; the source pools are verbatim copies.
            var ownTable = stringTables.FirstOrDefault(t => string.Equals(
                t.Element("GUID")?.Value.Trim(), MmcStringTableGuid, StringComparison.OrdinalIgnoreCase));
            // With no matching table, a new one is created and placed first among the tables.
            if (ownTable is null)
            {
                ownTable = new XElement("StringTable",
                    new XElement("GUID", MmcStringTableGuid),
                    new XElement("Strings"));
                stringTables.Insert(0, ownTable);
            }
            // A table without a Strings child gets one before the new entries are appended.
            var ownStringsEl = ownTable.Element("Strings") ?? new XElement("Strings");
            if (ownStringsEl.Parent is null)
                ownTable.Add(ownStringsEl);
            // Refs is the number of InternString calls for that ID.
            foreach (var (id, value) in ownStrings)
                ownStringsEl.Add(new XElement("String",
                    new XAttribute("ID", id),
                    new XAttribute("Refs", ownStringRefs.GetValueOrDefault(id, 1)),
                    value));
        }

        // NextAvailable is one past the last ID handed out; with base 19 and two new strings it is
        // 22.
        var tableChildren = new List<object> { new XElement("IdentifierPool",
            new XAttribute("AbsoluteMin", 1), new XAttribute("AbsoluteMax", 65535),
            new XAttribute("NextAvailable", maxSourceStringId + ownStrings.Count + 1)) };
        tableChildren.AddRange(stringTables);

        // Sections are emitted in a fixed order; ProgramMode and ConsoleFileID are kept from the
        // source, otherwise Author and a new uppercase braced GUID are used.
        var xml = new XElement("MMC_ConsoleFile",
            new XAttribute("ConsoleVersion", "3.0"),
            new XAttribute("ProgramMode", (string?)sourceRoot?.Attribute("ProgramMode") ?? "Author"),
            new XElement("ConsoleFileID",
                sourceRoot?.Element("ConsoleFileID")?.Value ?? Guid.NewGuid().ToString("B").ToUpperInvariant()),
            frameState,
            viewsBlock,
            sections["VisualAttributes"],
            sections["Favorites"],
            new XElement("ScopeTree",
                new XElement("SnapinCache", snapinCache.Values),
                new XElement("Nodes", nodes)),
            sections["ConsoleTaskpads"],
            sections["ViewSettingsCache"],
            columnSettings,
            new XElement("StringTables", tableChildren),
            new XElement("BinaryStorage", binaries.Select(data => new XElement("Binary", Base64(data)))));

        // The declaration gives only the version, with no encoding or standalone attribute.
        var document = new XDocument(new XDeclaration("1.0", null, null), xml);
        document.Save(path);

        // ---- per-node serialization (one entry of the MSC node tree) ----

        // Node IDs reserved by the entry are kept; otherwise a fresh one is allocated.
        int NextNodeId(MscSnapInEntry entry)
        {
            int id;
            // The first entry to claim a reserved ID keeps it; an entry with no reserved ID, or
            // one already taken, gets the next fresh ID. Fresh IDs begin above every reserved ID,
            // so they never collide; e.g. two entries reserving 5 with maximum 7 get 5 and 8.
            if (entry.NodeId is not { } reserved || !assignedIds.Add(reserved))
            {
                id = nextNodeId++;
                assignedIds.Add(id);
            }
            else
                id = reserved;
            nodeIds[entry] = id;
            return id;
        }

        // One <Node> of the scope tree: the nested <Nodes/>, the name, bitmaps and saved state.
        XElement WriteNode(MscSnapInEntry entry)
        {
            // The ID is assigned before the children are written, so IDs follow pre-order.
            int id = NextNodeId(entry);
            // This key serves as both the node's CLSID attribute and its snap-in cache key.
            string clsid = SnapInSavedState.KeyFor(entry.Clsid, entry.IsFx);
            EnsureSnapinCache(clsid);

            // saved component data, with the entry's own stream under its key
            var states = new Dictionary<string, byte[]>(entry.SavedState.ComponentDatas, StringComparer.OrdinalIgnoreCase);
            if (entry.ComponentDataStream is { } data)
                states[clsid] = data;

            // Children are serialized while this element is built, and the name is interned after
            // them; a missing name falls back to the CLSID key.
            var element = new XElement("Node",
                new XAttribute("ID", id),
                new XAttribute("ImageIdx", 0),
                new XAttribute("CLSID", clsid),
                new XAttribute("Preload", "true"),
                new XElement("Nodes",
                    entry.Children.Select(WriteNode)),
                new XElement("String", new XAttribute("Name", "Name"),
                        new XAttribute("ID", InternString(entry.Name ?? clsid))));

            // Bitmaps are written only when both sizes are present, Small appended to the pool
            // before Large.
            if (entry.SmallBitmap is { } small && entry.LargeBitmap is { } large)
                element.Add(new XElement("Bitmaps",
                    new XElement("BinaryData",
                        new XAttribute("Name", "Small"),
                        new XAttribute("BinaryRefIndex", AddBinary(small))),
                    new XElement("BinaryData",
                        new XAttribute("Name", "Large"),
                        new XAttribute("BinaryRefIndex", AddBinary(large)))));

            // ComponentDatas are written without a ViewID and Components with ViewID 1; both mark
            // keys listed in Storages as Storage rather than Stream.
            element.Add(WriteBlobList("ComponentDatas", "ComponentData", states, false, entry.SavedState.Storages));
            element.Add(WriteBlobList("Components", "Component", entry.SavedState.Components, true, entry.SavedState.Storages));

            return element;
        }

        // <ComponentDatas>/<Components>: one item per snap-in in key order (components with ViewID),
        // each holding its <Stream> or <Storage> reference into the binary pool.
        XElement WriteBlobList(string listName, string itemName,
            Dictionary<string, byte[]> streams, bool withViewId, HashSet<string> storages)
        {
            var list = new XElement(listName);
            // Ordering by key makes the output stable. Each key is also registered in the snap-in
            // cache, and a key appears as Storage when Storages contains the item name, a colon
            // and the key.
            foreach (var (key, data) in streams.OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
            {
                EnsureSnapinCache(key);
                list.Add(new XElement(itemName,
                    withViewId ? new XAttribute("ViewID", 1) : null,
                    new XElement("GUID", new XAttribute("Name", "Snapin"), key),
                    new XElement(storages.Contains($"{itemName}:{key}") ? "Storage" : "Stream",
                        new XAttribute("BinaryRefIndex", AddBinary(data)))));
            }
            return list;
        }

        // A copied block points into the source's binary pool: its references are moved to ours.
        XElement RemapBitmaps(XElement section)
        {
            // Each valid index appends a fresh copy of the source blob and points the attribute at
            // it, so an index used twice yields two copies. Non-numeric or out-of-range indexes
            // are left as they are.
            foreach (var attribute in section.DescendantsAndSelf()
                         .SelectMany(e => e.Attributes("BinaryRefIndex"))
                         .ToList())
            {
                if (int.TryParse(attribute.Value, out int index) && index >= 0 && index < sourceBinaries.Count)
                    attribute.Value = AddBinary(sourceBinaries[index]).ToString();
            }
            return section;
        }
    }

    /// <summary>The console root: a folder node holding the snap-ins.</summary>
    private static MscSnapInEntry ConsoleRootFolder(string name, int? nodeId,
        IReadOnlyList<MscSnapInEntry> children, Func<string, int> internString)
    {
        // A 20-byte blob: the flag value 1 at offset 0, 20 at offset 4, zeros at 8 through 11, the
        // interned name ID at 12 and -1 at 16, each in the platform's byte order.
        var data = new byte[20];
        BitConverter.GetBytes(1).CopyTo(data, 0);              // bitmask: the name is present
        BitConverter.GetBytes(20).CopyTo(data, 4);             // name [StringId]
        BitConverter.GetBytes(internString(name)).CopyTo(data, 12);
        BitConverter.GetBytes(-1).CopyTo(data, 16);            // image index

        return new MscSnapInEntry(BuiltInSnapIns.FolderClsid, name, data,
            false, true, children) { NodeId = nodeId };
    }

    /// <summary>Saved bitmaps, in binary-pool order (empty when the source had none).</summary>
    private static List<byte[]> ReadSourceBinaries(XElement? sourceRoot)
    {
        // Each Binary element keeps one slot, so list positions match the source's BinaryRefIndex
        // values.
        var list = new List<byte[]>();
        foreach (var binary in sourceRoot?.Element("BinaryStorage")?.Elements("Binary") ?? Enumerable.Empty<XElement>())
        {
            string text = binary.Value.Trim();
            try
            {
                // Blank text gives an empty array without calling the decoder.
                list.Add(text.Length == 0 ? [] : Convert.FromBase64String(text));
            }
            catch (FormatException)
            {
                list.Add([]); // undecodable data keeps its slot
            }
        }
        return list;
    }

    /// <summary>
    /// Only Favorites has content: one empty group whose name is interned; any other name becomes
    /// an empty element.
    /// </summary>
    private static XElement DefaultBlock(string name, Func<string, int> internString) => name switch
    {
        // The Favorites root: an empty group
        "Favorites" => new XElement("Favorites",
            new XElement("Favorite", new XAttribute("TYPE", "Group"),
                new XElement("String", new XAttribute("Name", "Name"),
                    new XAttribute("ID", internString("Favorites"))),
                new XElement("Favorites"))),
        _ => new XElement(name),
    };

    /// <summary>
    /// Scope pane width falls back to 250 when there is no view or its width is not positive, and
    /// the actions pane width to -1 with no view. The scope and actions panes default to visible,
    /// while the description bar shows only when explicitly true; the window placement is fixed.
    /// </summary>
    private static XElement WriteView(MscViewState? view, int rootNodeId) =>
        new("View",
            new XAttribute("ID", 1),
            new XAttribute("ScopePaneWidth", view is { ScopePaneWidth: > 0 } ? view.ScopePaneWidth : 250),
            new XAttribute("ActionsPaneWidth", view?.ActionsPaneWidth ?? -1),
            new XElement("BookMark",
                new XAttribute("Name", "RootNode"),
                new XAttribute("NodeID", rootNodeId)),
            // The selected node, with the path of segments leading to it
            WriteBookmark("SelectedNode", view?.SelectedNode, rootNodeId),
            new XElement("WindowPlacement",
                new XAttribute("WPF_RESTORETOMAXIMIZED", "true"),
                new XAttribute("ShowCommand", "SW_SHOWMAXIMIZED"),
                new XElement("Point", new XAttribute("Name", "MinPosition"), new XAttribute("X", -1), new XAttribute("Y", -1)),
                new XElement("Point", new XAttribute("Name", "MaxPosition"), new XAttribute("X", -1), new XAttribute("Y", -1)),
                new XElement("Rectangle", new XAttribute("Name", "NormalPosition"),
                    new XAttribute("Top", 0), new XAttribute("Bottom", 480), new XAttribute("Left", 0), new XAttribute("Right", 800))),
            new XElement("ViewOptions",
                new XAttribute("ViewMode", view?.ViewMode ?? "Report"),
                new XAttribute("ScopePaneVisible", (view?.ScopePaneVisible ?? true) ? "true" : "false"),
                new XAttribute("ActionsPaneVisible", (view?.ActionsPaneVisible ?? true) ? "true" : "false"),
                new XAttribute("DescriptionBarVisible", view?.DescriptionBarVisible == true ? "true" : "false"),
                new XAttribute("DefaultColumn0Width", 200),
                new XAttribute("DefaultColumn1Width", 0)));

    /// <summary>
    /// The bookmark points at the root node when none is given; a DynamicPath is added only for a
    /// non-empty path.
    /// </summary>
    private static XElement WriteBookmark(string name, MscBookmark? bookmark, int rootNodeId)
    {
        var element = new XElement("BookMark",
            new XAttribute("Name", name),
            new XAttribute("NodeID", bookmark?.NodeId ?? rootNodeId));
        if (bookmark?.Path is { Count: > 0 } path)
            element.Add(new XElement("DynamicPath", path.Select(segment =>
            {
                var segmentElement = new XElement("Segment", new XAttribute("String", segment.Name));
                // Custom is written only for segments with non-empty ID bytes.
                if (segment.NodeIdBytes is { Length: > 0 } id)
                    segmentElement.Add(new XAttribute("Custom", Base64(id)));
                return segmentElement;
            })));
        return element;
    }

    private static XElement WriteFrame(MscFrameState? frame)
    {
        // The default rectangle is x 80, y 60, width 820, height 600, so it writes Left 80, Top
        // 60, Right 900 and Bottom 660.
        Rectangle r = frame?.NormalBounds ?? new Rectangle(80, 60, 820, 600);
        return new XElement("FrameState",
            new XAttribute("ShowStatusBar", (frame?.ShowStatusBar ?? true) ? "true" : "false"),
            new XElement("WindowPlacement",
                new XAttribute("ShowCommand", frame?.Maximized == true ? "SW_SHOWMAXIMIZED" : "SW_SHOWNORMAL"),
                new XElement("Point", new XAttribute("Name", "MinPosition"), new XAttribute("X", -1), new XAttribute("Y", -1)),
                new XElement("Point", new XAttribute("Name", "MaxPosition"), new XAttribute("X", -1), new XAttribute("Y", -1)),
                new XElement("Rectangle", new XAttribute("Name", "NormalPosition"),
                    new XAttribute("Top", r.Top), new XAttribute("Bottom", r.Bottom),
                    new XAttribute("Left", r.Left), new XAttribute("Right", r.Right))));
    }

    /// <summary>
    /// Edited settings are written first, grouped under their uppercase braced snap-in GUID. Source
    /// column sets are then appended unless their scope key matches an edited one; grouping by
    /// snap-in string is case-insensitive, so source and edited sets for the same snap-in share one
    /// element.
    /// </summary>
    private static XElement WriteColumns(IReadOnlyList<MscColumnSettings> columns, XElement? sourceRoot)
    {
        var cache = new XElement("ColumnSettingsCache");
        var bySnapin = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        XElement SnapinElement(string snapin)
        {
            if (!bySnapin.TryGetValue(snapin, out var element))
            {
                element = new XElement("SnapinColumnSettings", new XAttribute("Snapin", snapin));
                bySnapin[snapin] = element;
                cache.Add(element);
            }
            return element;
        }

        var edited = new HashSet<string>(StringComparer.Ordinal); // "braceGuid|ID" of scopes we wrote back

        foreach (var settings in columns)
        {
            // The match with source sets holds only when this key has the same braced-GUID, bar,
            // ID form built below.
            edited.Add(settings.Key);
            var columnSet = new XElement("ListViewColumns",
                new XAttribute("ViewID", 1),
                new XAttribute("Age", 0),
                new XElement("ColumnSettings", settings.Columns.Select(c => new XElement("Column",
                    new XAttribute("Index", c.Index),
                    new XAttribute("Width", c.Width),
                    new XAttribute("Format", c.Format)))));
            // SortSettings is written only when a sort column is set, and carries the descending
            // flag only when it is true.
            if (settings.SortColumn is { } index)
            {
                var sort = new XElement("SortSettings", new XAttribute("ColumnIndex", index));
                if (settings.SortDescending)
                    sort.Add(new XAttribute("RSI_DESCENDING", "true"));
                columnSet.Add(sort);
            }
            SnapinElement(settings.Snapin.ToString("B").ToUpperInvariant())
                .Add(new XElement("ColumnSet",
                    new XAttribute("ID", Convert.ToBase64String(settings.ColumnSetId)),
                    new XAttribute("Flags", settings.Flags),
                    columnSet));
        }

        // sets of scopes we didn't write back are carried verbatim from the source document
        foreach (var snapinElement in sourceRoot?.Element("ColumnSettingsCache")?.Elements("SnapinColumnSettings")
                                      ?? Enumerable.Empty<XElement>())
        {
            string snapin = (string?)snapinElement.Attribute("Snapin") ?? string.Empty;
            foreach (var set in snapinElement.Elements("ColumnSet"))
            {
                // An FX: prefix is stripped before parsing; a snap-in value that is not a GUID
                // gives an empty key, which matches only an edited empty key.
                string scopeKey = Guid.TryParse(snapin.StartsWith("FX:", StringComparison.OrdinalIgnoreCase)
                        ? snapin[3..] : snapin, out var brace)
                    ? $"{brace:B}|{(string?)set.Attribute("ID")}"
                    : string.Empty;
                if (!edited.Contains(scopeKey))
                    SnapinElement(snapin).Add(new XElement(set));
            }
        }
        return cache;
    }

    /// <summary>
    /// Base64 text is wrapped at 76 characters with line feeds instead of CRLF.
    /// </summary>
    private static string Base64(byte[] data) =>
        Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks).Replace("\r\n", "\n");

    /// <summary>
    /// Walks the whole tree depth-first, collecting each reserved ID.
    /// </summary>
    private static void CollectNodeIds(MscSnapInEntry entry, HashSet<int> used)
    {
        if (entry.NodeId is { } id)
            used.Add(id);
        foreach (var child in entry.Children)
            CollectNodeIds(child, used);
    }
}
