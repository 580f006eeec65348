using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// A console file's own string tables: strings registered per owner GUID, each with a
/// reference count, and indexed by id. Id 0 is never handed out.
/// </summary>
internal sealed class ConsoleStringTable
{
    // The owner whose table is written first.
    public static readonly Guid MmcOwner = new("71E5B33E-1064-11D2-808F-0000F875A9CE");

    private sealed class Entry
    {
        public required Guid Owner { get; init; }

        public required string Text { get; init; }

        public int Refs { get; set; }
    }

    private readonly SortedDictionary<int, Entry> _entries = [];

    private int _nextId = 1;

    /// <summary>
    /// Reads a console file's &lt;StringTables&gt;: every owner's strings plus the
    /// IdentifierPool's NextAvailable. A missing element or a malformed id is skipped
    /// rather than faulting the load.
    /// </summary>
    public static ConsoleStringTable FromFile(XElement? root)
    {
        var table = new ConsoleStringTable();
        var wrapper = root?.Element("StringTables");
        if (wrapper == null)
        {
            return table;
        }

        foreach (var stringTable in wrapper.Elements("StringTable"))
        {
            if (!Guid.TryParse(stringTable.Element("GUID")?.Value.Trim(), out var owner))
            {
                continue;
            }

            foreach (var item in stringTable.Element("Strings")?.Elements("String") ?? [])
            {
                if (!int.TryParse((string?) item.Attribute("ID"), out var id) || id <= 0)
                {
                    continue;
                }

                int refs = int.TryParse((string?) item.Attribute("Refs"), out var r) ? r : 1;
                table._entries[id] = new Entry { Owner = owner, Text = item.Value, Refs = Math.Max(refs, 1) };
            }
        }

        int next = int.TryParse((string?) wrapper.Element("IdentifierPool")?.Attribute("NextAvailable"), out var n) ? n : 1;
        table._nextId = Math.Max(next, table._entries.Count == 0 ? 1 : table._entries.Keys.Max() + 1);
        return table;
    }

    /// <summary>Adds a reference to a string, giving it an id if this owner has none for it yet.</summary>
    public int Add(Guid owner, string text)
    {
        if (this.Find(owner, text) is { } existing)
        {
            this._entries[existing].Refs++;
            return existing;
        }

        int id = this._nextId++;
        this._entries[id] = new Entry { Owner = owner, Text = text, Refs = 1 };
        return id;
    }

    /// <summary>The string an id means in this table, or null for an id it does not know.</summary>
    public string? Get(int id) => this._entries.TryGetValue(id, out var entry) ? entry.Text : null;

    /// <summary>The id a string already has in this owner's table, if it does.</summary>
    public int? Find(Guid owner, string text) => this._entries.FirstOrDefault(
        pair => pair.Value.Owner == owner && pair.Value.Text == text).Key is var id && this._entries.ContainsKey(id) ? id : null;

    /// <summary>Releases one reference to <paramref name="id"/>, deleting it when none is left.</summary>
    public bool Delete(Guid owner, int id)
    {
        if (!this._entries.TryGetValue(id, out var entry) || entry.Owner != owner)
        {
            return false;
        }

        if (--entry.Refs <= 0)
        {
            this._entries.Remove(id);
        }

        return true;
    }

    /// <summary>Deletes every string this owner has left.</summary>
    public void DeleteAll(Guid owner)
    {
        foreach (int id in this._entries.Where(pair => pair.Value.Owner == owner).Select(pair => pair.Key).ToList())
        {
            this._entries.Remove(id);
        }
    }

    /// <summary>The strings this owner has left, in id order.</summary>
    public IReadOnlyList<string> Strings(Guid owner) =>
        this._entries.Values.Where(entry => entry.Owner == owner).Select(entry => entry.Text).ToList();

    /// <summary>The id the next Add would hand out (the saved file's IdentifierPool).</summary>
    public int NextId => this._nextId;

    /// <summary>
    /// This table's &lt;StringTables&gt; children: one per owner with strings, MMC's own
    /// first.
    /// </summary>
    public List<XElement> ToXml() =>
        this._entries
            .GroupBy(pair => pair.Value.Owner)
            .OrderBy(group => group.Key == MmcOwner ? 0 : 1)
            .Select(group => new XElement(
                "StringTable",
                new XElement("GUID", group.Key.ToString("B").ToUpperInvariant()),
                new XElement(
                    "Strings",
                    group.Select(pair => new XElement("String", new XAttribute("ID", pair.Key), new XAttribute("Refs", pair.Value.Refs), pair.Value.Text)))))
            .ToList();
}
