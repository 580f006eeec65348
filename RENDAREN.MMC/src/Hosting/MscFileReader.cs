/*
 * Loads a saved console XML document and turns it into an MscConsoleFile. Read first builds the
 * file-wide string table and the list of base64 binary blobs, then walks the ScopeTree recursively
 * through CollectSnapIns, which resolves each snap-in node's name, saved streams and bitmaps
 * against those two lookups. A single folder node at the top is unwrapped into the root name and
 * ID. The shared string table and extension selection are then attached to every entry, and the
 * view, frame geometry and column layouts are read separately. Missing elements and unparsable
 * attributes mostly fall back to defaults, but a Binary element that is not valid base64 throws.
 */
using System.Drawing;
using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Reads a saved .msc console file.
///
/// A .msc file is an XML document. The scope tree, the saved snap-in streams, the view,
/// the frame geometry and the column settings are read from it:
///
/// <code>
///   &lt;ScopeTree&gt;
///     &lt;Nodes&gt;
///       &lt;Node CLSID="…"&gt;
///         &lt;ComponentDatas&gt;
///           &lt;ComponentData&gt;
///             &lt;Storage BinaryRefIndex="2"/&gt;
///         &lt;Nodes&gt; …child nodes… &lt;/Nodes&gt;
/// </code>
///
/// Each snap-in node may own a <c>Nodes</c> child, so the scope tree is a real tree and
/// this reader recurses it.
/// </summary>
internal static class MscFileReader
{
    public static MscConsoleFile Read(string path)
    {
        var document = XDocument.Load(path);
        var root = document.Root ?? throw new InvalidOperationException(Strings.MscFileReader_NotAValidMscFileNoRootElement);

        // Both lookups must exist before the scope tree is walked, because nodes refer to strings
        // by ID and to blobs by position.
        var stringTables = ReadStringTables(root);
        var binaries = ReadBinaryStorage(root);

        // Only the first View's ID is used; the fallback "1" decides which Component records
        // CollectSnapIns keeps.
        var viewId = (string?)root.Element("Views")?.Elements("View").FirstOrDefault()?.Attribute("ID") ?? "1";

        var rootNodes = new List<MscSnapInEntry>();

        var scopeRoot = root.Element("ScopeTree")?.Element("Nodes");
        if (scopeRoot is not null)
        {
            // A top-level Node yields no entry of its own when its CLSID is not a snap-in GUID;
            // only its descendants are added.
            foreach (var child in scopeRoot.Elements("Node"))
                rootNodes.AddRange(CollectSnapIns(child, stringTables, binaries, viewId));
        }

        // The top node is the console root folder; the writer adds it back around the snap-ins.
        string rootName = "Console Root";
        // This stays null unless the single root folder is unwrapped below.
        int? rootNodeId = null;
        // The list pattern matches exactly one non-null entry. For example, one folder node with
        // three children makes those three the new top level. Two top-level entries, or one entry
        // that is not a folder, are kept as they are under the default name.
        if (rootNodes is [{ } consoleRoot] && consoleRoot.Clsid == BuiltInSnapIns.FolderClsid)
        {
            // A folder whose Name string could not be resolved keeps "Console Root".
            rootName = consoleRoot.Name ?? rootName;
            rootNodeId = consoleRoot.NodeId;
            rootNodes = consoleRoot.Children.ToList();
        }

        var stringTable = ConsoleStringTable.FromFile(root);
        var extensionSelection = ExtensionSelection.FromConsoleFile(root);
        // This local function recurses, so entries at every depth get the same string table and
        // extension selection objects.
        void UseDocumentState(IEnumerable<MscSnapInEntry> list)
        {
            foreach (var entry in list)
            {
                entry.SavedState.Strings = stringTable;
                entry.SavedState.ExtensionSelection = extensionSelection;
                UseDocumentState(entry.Children);
            }
        }
        UseDocumentState(rootNodes);

        // Source keeps the loaded XDocument alongside the parsed data.
        return new MscConsoleFile(rootNodes)
        {
            StringTable = stringTable,
            View = ReadView(root),
            Frame = ReadFrame(root),
            Columns = ReadColumns(root),
            Source = document,
            RootName = rootName,
            RootNodeId = rootNodeId,
        };
    }

    /// <summary>
    /// The saved console view – the selected node and the pane layout.
    /// </summary>
    private static MscViewState? ReadView(XElement root)
    {
        // The same first View that supplied viewId in Read.
        var view = root.Element("Views")?.Elements("View").FirstOrDefault();
        if (view is null)
            return null;

        MscBookmark? selectedNode = null;
        var bookmark = view.Elements("BookMark")
            .FirstOrDefault(b => (string?)b.Attribute("Name") == "SelectedNode");
        // A bookmark whose NodeID is missing or not numeric leaves selectedNode null.
        if (bookmark is not null
            && int.TryParse((string?)bookmark.Attribute("NodeID"), out var id))
        {
            // A bookmark without a DynamicPath gets an empty path, not a null one.
            var path = (bookmark.Element("DynamicPath")?.Elements("Segment")
                        ?? Enumerable.Empty<XElement>())
                .Select(segment =>
                {
                    byte[]? custom = null;
                    var encoded = (string?)segment.Attribute("Custom");
                    if (!string.IsNullOrWhiteSpace(encoded))
                    {
                        try
                        {
                            custom = Convert.FromBase64String(encoded);
                        }
                        catch (FormatException)
                        {
                            // Bad base64 in Custom leaves that segment without custom data instead
                            // of aborting the whole read.
                            custom = null;
                        }
                    }

                    // A segment with no String attribute gets an empty string.
                    return new MscPathSegment((string?)segment.Attribute("String") ?? string.Empty, custom);
                })
                .ToList();
            selectedNode = new MscBookmark(id, path);
        }

        var options = view.Element("ViewOptions");
        // Defaults when attributes are absent: scope pane width -1, scope pane visible, "Report"
        // mode, description bar hidden, actions pane visible, actions pane width -1.
        return new MscViewState(
            selectedNode,
            ParseInt((string?)view.Attribute("ScopePaneWidth"), -1),
            ParseBool((string?)options?.Attribute("ScopePaneVisible"), true),
            (string?)options?.Attribute("ViewMode") ?? "Report",
            ParseBool((string?)options?.Attribute("DescriptionBarVisible"), false))
        {
            ActionsPaneVisible = ParseBool((string?)options?.Attribute("ActionsPaneVisible"), true),
            ActionsPaneWidth = ParseInt((string?)view.Attribute("ActionsPaneWidth"), -1),
        };
    }

    /// <summary>
    /// The main console frame geometry, including the status bar visibility.
    /// The rectangle is the normal-state outline.
    /// </summary>
    private static MscFrameState? ReadFrame(XElement root)
    {
        var frame = root.Element("FrameState");
        var placement = frame?.Element("WindowPlacement");
        var normal = placement?.Elements("Rectangle")
            .FirstOrDefault(r => (string?)r.Attribute("Name") == "NormalPosition");
        // Both must exist. A non-null normal implies a non-null placement, which is why placement
        // is dereferenced with ! below.
        if (frame is null || normal is null)
            return null;

        var left = ParseInt((string?)normal.Attribute("Left"), 0);
        var top = ParseInt((string?)normal.Attribute("Top"), 0);
        // Right and Bottom fall back to Left and Top, so Left=100 and Top=50 with no Right or
        // Bottom gives a 0×0 rectangle at (100,50).
        var right = ParseInt((string?)normal.Attribute("Right"), left);
        var bottom = ParseInt((string?)normal.Attribute("Bottom"), top);
        // Only the exact text SW_SHOWMAXIMIZED counts as maximized; any other value, or none,
        // gives false.
        return new MscFrameState(
            (string?)placement!.Attribute("ShowCommand") == "SW_SHOWMAXIMIZED",
            Rectangle.FromLTRB(left, top, right, bottom),
            ParseBool((string?)frame.Attribute("ShowStatusBar"), true));
    }

    /// <summary>
    /// Per-snap-in result-pane column layouts.
    /// Only the list view columns with view ID "1" are read.
    /// </summary>
    private static List<MscColumnSettings> ReadColumns(XElement root)
    {
        var result = new List<MscColumnSettings>();
        foreach (var group in root.Element("ColumnSettingsCache")?.Elements("SnapinColumnSettings")
                 ?? Enumerable.Empty<XElement>())
        {
            var clsid = (string?)group.Attribute("Snapin");
            if (clsid is null)
                continue;
            // The FX: prefix is stripped only so the GUID parses; classId does not record it here.
            var clsidText = clsid.StartsWith("FX:", StringComparison.OrdinalIgnoreCase)
                ? clsid["FX:".Length..]
                : clsid;
            if (!Guid.TryParse(clsidText, out var classId))
                continue;

            foreach (var record in group.Elements("ColumnSet"))
            {
                byte[] key;
                // A record whose ID is not valid base64 is skipped.
                try { key = Convert.FromBase64String((string?)record.Attribute("ID") ?? string.Empty); }
                catch (FormatException) { continue; }

                var view = record.Elements("ListViewColumns")
                    .FirstOrDefault(l => (string?)l.Attribute("ViewID") == "1");
                if (view is null)
                    continue;

                // Columns with a missing or negative Index are dropped, and a missing
                // ColumnSettings element gives an empty list.
                var columns = view.Element("ColumnSettings")?.Elements("Column")
                    .Select(c => new MscColumn(
                        ParseInt((string?)c.Attribute("Index"), -1),
                        ParseInt((string?)c.Attribute("Width"), -1),
                        (string?)c.Attribute("Format") ?? "Left"))
                    .Where(c => c.Index >= 0)
                    .ToList()
                    ?? new List<MscColumn>();

                var sort = view.Element("SortSettings");
                // ColumnIndex="2" gives 2. A missing or negative index, or a missing SortSettings
                // element, gives null.
                int? sortIndex = sort != null
                    ? ParseInt((string?)sort.Attribute("ColumnIndex"), -1) is { } index && index >= 0
                        ? index
                        : null
                    : null;
                // Flags goes through ParseInt, so a hex form such as "0x10" fails to parse and
                // becomes 0.
                result.Add(new MscColumnSettings(
                    classId,
                    key,
                    (uint)ParseInt((string?)record.Attribute("Flags"), 0),
                    columns,
                    sortIndex,
                    ParseBool((string?)sort?.Attribute("RSI_DESCENDING"), false)));
            }
        }

        return result;
    }

    /// <summary>
    /// int.TryParse with default styles allows surrounding whitespace and a sign, but not hex.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text, out var value) ? value : fallback;

    /// <summary>
    /// bool.TryParse accepts "true" or "false" in any case, not "1" or "0".
    /// </summary>
    private static bool ParseBool(string? text, bool fallback) =>
        bool.TryParse(text, out var value) ? value : fallback;

    /// <summary>
    /// Builds the ID → text table that <c>String</c> elements anywhere in the file refer to.
    /// </summary>
    private static Dictionary<int, string> ReadStringTables(XElement root)
    {
        var table = new Dictionary<int, string>();
        var tables = root.Element("StringTables");
        if (tables is null)
            return table;

        foreach (var stringTable in tables.Elements("StringTable"))
        {
            var strings = stringTable.Element("Strings");
            if (strings is null)
                continue;

            foreach (var item in strings.Elements("String"))
            {
                // A duplicate ID, even across different StringTable elements, overwrites the
                // earlier text; non-numeric IDs are ignored.
                if (int.TryParse((string?)item.Attribute("ID"), out var id))
                    table[id] = item.Value;
            }
        }

        return table;
    }

    private static List<byte[]> ReadBinaryStorage(XElement root)
    {
        var binaries = new List<byte[]>();
        var storage = root.Element("BinaryStorage");
        if (storage is null)
            return binaries;

        foreach (var item in storage.Elements("Binary"))
        {
            // Empty Binary elements still take a slot, so each blob's list position matches the
            // BinaryRefIndex values that refer to it.
            var text = item.Value.Trim();
            binaries.Add(text.Length == 0 ? Array.Empty<byte>() : Convert.FromBase64String(text));
        }

        return binaries;
    }

    private static List<MscSnapInEntry> CollectSnapIns(
        XElement node,
        Dictionary<int, string> strings,
        List<byte[]> binaries,
        string viewId)
    {
        // Children are collected first. If this node turns out not to be a snap-in, their entries
        // are returned in its place, one level up.
        var children = node.Element("Nodes");
        var collected = new List<MscSnapInEntry>();
        if (children is not null)
        {
            foreach (var child in children.Elements("Node"))
                collected.AddRange(CollectSnapIns(child, strings, binaries, viewId));
        }

        var clsid = (string?)node.Attribute("CLSID");
        var isFx = clsid?.StartsWith("FX:", StringComparison.OrdinalIgnoreCase) ?? false;
        // The ! is sound because isFx is true only when clsid is non-null.
        var clsidText = isFx ? clsid![3..] : clsid;
        if (clsidText is null || !Guid.TryParse(clsidText, out var snapInClass))
            return collected; // not a snap-in node

        string? name = null;
        var nameString = node.Elements("String")
            .FirstOrDefault(e => (string?)e.Attribute("Name") == "Name");
        // The name stays null when the Name string is missing, its ID is not numeric, or the ID is
        // not in the table.
        if (nameString is not null
            && int.TryParse((string?)nameString.Attribute("ID"), out var nameId)
            && strings.TryGetValue(nameId, out var text))
        {
            name = text;
        }

        var savedState = new SnapInSavedState();

        var componentDatas = node.Element("ComponentDatas")?.Elements("ComponentData");
        // Component data and per-view components go into separate dictionaries but share one
        // Storages set; the kind prefix keeps their keys apart.
        ReadStreams(componentDatas, binaries, savedState.ComponentDatas, savedState.Storages, "ComponentData:");
        // Components with no ViewID, or with the view ID chosen in Read, are kept; those saved for
        // other views are dropped.
        var components = node.Element("Components")?.Elements("Component")
            .Where(c => (string?)c.Attribute("ViewID") == null
                        || (string?)c.Attribute("ViewID") == viewId);
        ReadStreams(components, binaries, savedState.Components, savedState.Storages, "Component:");

        // KeyFor builds the same key that ReadStreams stores under through NormalizeKey, so the
        // lookup matches however the GUID was written in the file.
        var savedStateKey = SnapInSavedState.KeyFor(snapInClass, isFx);
        var hasSavedState = savedState.ComponentDatas.TryGetValue(savedStateKey, out var state);
        // For FX snap-ins the raw bytes are withheld even when found, while hasSavedState still
        // reports that they exist.
        var bytes = isFx ? null : state;

        // NodeId is null when the ID attribute is missing or not numeric.
        var entry = new MscSnapInEntry(snapInClass, name, bytes, isFx, hasSavedState, collected)
        {
            NodeId = int.TryParse((string?)node.Attribute("ID"), out var nodeId) ? nodeId : null,
            SavedState = savedState,
            SmallBitmap = BitmapData("Small"),
            LargeBitmap = BitmapData("Large"),
        };

        return new List<MscSnapInEntry> { entry };

        // This local function reads the node's Bitmaps element. A missing entry or an out-of-range
        // BinaryRefIndex gives null instead of throwing.
        byte[]? BitmapData(string name)
        {
            var bitmaps = node.Element("Bitmaps");
            var bitmap = bitmaps?.Elements("BinaryData")
                .FirstOrDefault(b => (string?)b.Attribute("Name") == name);
            int index;
            return bitmap is not null
                && int.TryParse((string?)bitmap.Attribute("BinaryRefIndex"), out index)
                && index >= 0 && index < binaries.Count
                ? binaries[index]
                : null;
        }
    }

    /// <summary>
    /// Resolves <c>{CLSID; BinaryRefIndex}</c> records into blobs keyed by CLSID.
    /// </summary>
    private static void ReadStreams(
        IEnumerable<XElement>? entries,
        List<byte[]> binaries,
        Dictionary<string, byte[]> into,
        HashSet<string> storages,
        string kind)
    {
        foreach (var item in entries ?? Enumerable.Empty<XElement>())
        {
            // The Snapin GUID text is trimmed; a record without it, or without a Stream or Storage
            // element, is skipped.
            var clsid = item.Elements("GUID")
                .FirstOrDefault(g => (string?)g.Attribute("Name") == "Snapin")
                ?.Value.Trim();
            var storage = item.Element("Storage");
            // Stream is preferred over Storage when both are present.
            var stream = item.Element("Stream") ?? storage;
            if (string.IsNullOrEmpty(clsid) || stream is null)
                continue;
            if (!int.TryParse((string?)stream.Attribute("BinaryRefIndex"), out var index)
                || index < 0 || index >= binaries.Count)
            {
                // An index that is missing, non-numeric or outside the blob list drops the record
                // silently.
                continue;
            }

            into[NormalizeKey(clsid)] = binaries[index];
            // Recorded when the data came from the entry's Storage element.
            if (storage is not null && ReferenceEquals(stream, storage))
                storages.Add(kind + NormalizeKey(clsid));
        }
    }

    /// <summary>
    /// Normalizes the CLSID form used in the file, keeping any <c>FX:</c> prefix.
    /// </summary>
    private static string NormalizeKey(string key)
    {
        // Only the prefix check ignores case; the prefix is then removed by length.
        var isFx = key.StartsWith("FX:", StringComparison.OrdinalIgnoreCase);
        var text = isFx ? key[3..] : key;
        // Text that does not parse as a GUID is returned unchanged, prefix included. A parsed GUID
        // is rebuilt through KeyFor, so braced, unbraced and differently cased forms of one GUID
        // map to one key.
        return !Guid.TryParse(text, out var guid)
            ? key
            : SnapInSavedState.KeyFor(guid, isFx);
    }
}
