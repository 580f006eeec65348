/*
 * Carries per-node extension context and decides, from a console file's XML, which extensions each
 * primary snap-in may load. FromConsoleFile builds a map from primary CLSID to either null (all
 * extensions allowed) or an explicit set. IsEnabled answers lookups against that map and allows
 * anything the map does not mention.
 */
using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Immutable context handed to extensions for a node and its current selection.
/// </summary>
internal sealed record ExtensionContext(
    ExtensionSnapIn SnapIn,
    ExtensionItem? Node,
    ExtensionItem[] Selection,
    string SelectionKind,
    ExtensionConsole Console,
    string Computer)
{
    public int SchemaVersion => 1;
}

/// <summary>
/// Enables a subset of a primary snap-in's extensions for one MSC.
/// </summary>
internal sealed class ExtensionSelection
{
    /// <summary>
    /// Shared instance with an empty map, so IsEnabled returns true for every pair; FromConsoleFile
    /// returns it when no snap-in entry has a parseable CLSID.
    /// </summary>
    public static readonly ExtensionSelection AllowAll = new(new());
    readonly Dictionary<Guid, HashSet<Guid>?> _byPrimary;

    ExtensionSelection(Dictionary<Guid, HashSet<Guid>?> byPrimary) => _byPrimary = byPrimary;

    public static ExtensionSelection FromConsoleFile(XElement? root)
    {
        Dictionary<Guid, HashSet<Guid>?> map = new();
        foreach (XElement snapIn in root?.Element("ScopeTree")?.Element("SnapinCache")?.Elements("Snapin") ??
            Enumerable.Empty<XElement>())
        {
            Guid? primary = ParseClsid((string?)snapIn.Attribute("CLSID"));
            if (primary == null)
                continue;
            // A missing attribute, or any value other than "false" compared case-insensitively,
            // counts as all enabled; a repeated primary CLSID overwrites the earlier entry.
            if (!string.Equals((string?)snapIn.Attribute("AllExtensionsEnabled"), "false",
                    StringComparison.OrdinalIgnoreCase))
                map[primary.Value] = null;
            else
            {
                HashSet<Guid> extensions = new();
                // Collects the CLSID of every descendant element at any depth and skips those
                // without a parseable one.
                foreach (XElement extension in snapIn.Descendants())
                {
                    Guid? id = ParseClsid((string?)extension.Attribute("CLSID"));
                    if (id != null)
                        extensions.Add(id.Value);
                }
                map[primary.Value] = extensions;
            }
        }
        return map.Count == 0 ? AllowAll : new(map);
    }

    public bool IsEnabled(Guid primary, Guid extension) =>
        !_byPrimary.TryGetValue(primary, out HashSet<Guid>? enabled) || enabled == null || enabled.Contains(extension);

    static Guid? ParseClsid(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        // Strips an optional FX: prefix and then any braces, so "FX:{...}" and the bare GUID text
        // yield the same value.
        string text = (value.StartsWith("FX:", StringComparison.OrdinalIgnoreCase) ? value[3..] : value).Trim('{', '}');
        return Guid.TryParse(text, out Guid id) ? id : null;
    }
}
