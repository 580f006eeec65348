/*
 * Flattens firmware-volume trees into ParserNode lists and pairs them up. FromRendaren walks this
 * library's evidence report, UefiExtractReport.Parse reads UEFIExtract's text table, and
 * ExternalParserTree.Parse reads an adapter's nested JSON. Compare matches external nodes against
 * local ones as multisets on kind, key and size. Depth and offset are carried along but never
 * decide a match.
 */
using System.Globalization;
using System.Text.Json;

namespace RENDAREN.Firmware.Core.Sources;

/// <summary>A parser-neutral node: Kind Volume/File/Section; Key = the volume's name (else file system) GUID, the file GUID ("Pad" for pad files),
/// the GUIDed section's GUID, else the section type name.</summary>
public sealed record ParserNode(string Kind, string Key, long Size, int Depth = 0, long? Offset = null);

public sealed record ParserDifferentialReport(string ImageSha256, string ExternalParser, IReadOnlyList<string> ComparedKinds,
    IReadOnlyDictionary<string, int> Counts, IReadOnlyList<ParserNode> RendarenOnly, IReadOnlyList<ParserNode> ExternalOnly);

/// <summary>Compares this library's firmware-volume tree with an external parser's, node by node (kind, key, size), as multisets.</summary>
public static class ParserDifferential
{
    public static readonly string[] Kinds = ["Volume", "File", "Section"];

    public static IReadOnlyList<ParserNode> FromRendaren(FirmwareImageEvidenceReport report)
    {
        var nodes = new List<ParserNode>();
        foreach (var volume in report.FirmwareVolumes)
        {
            nodes.Add(new ParserNode("Volume", (volume.Name ?? volume.FileSystemGuid).ToString().ToUpperInvariant(), volume.Length, 1, volume.Offset));
            foreach (var file in volume.Files)
            {
                // Type 0xF0 files key as "Pad", the same key UefiExtractReport gives pad rows.
                // Adding the volume's offset makes the file offset image-absolute.
                nodes.Add(new ParserNode("File", file.Type == 0xF0 ? "Pad" : file.Name.ToString().ToUpperInvariant(), file.Length, 2, volume.Offset + file.Offset));
                // Depth is 3 plus one per dot in Path, so a Path of "1.2" gives depth 4. Sections
                // carry no offset.
                nodes.AddRange(file.Sections.Select(s => new ParserNode("Section", s.DefinitionGuid?.ToString().ToUpperInvariant() ?? s.TypeName, s.Length,
                    3 + s.Path.Count(c => c == '.'))));
            }
        }
        return nodes;
    }

    public static ParserDifferentialReport Compare(IReadOnlyList<ParserNode> rendaren, IReadOnlyList<ParserNode> external, string imageSha256,
        string externalParser, IReadOnlyList<string> valid)
    {
        // valid is matched without regard to case, but node kinds are then compared exactly
        // against the canonical spellings in Kinds. A node whose Kind is "file" therefore takes no
        // part.
        var kinds = Kinds.Where(x => valid.Contains(x, StringComparer.OrdinalIgnoreCase)).ToArray();
        var ours = rendaren.Where(x => kinds.Contains(x.Kind)).ToList();
        var theirs = external.Where(x => kinds.Contains(x.Kind)).ToList();
        var externalOnly = new List<ParserNode>();
        var matched = 0;
        foreach (var node in theirs)
        {
            // Each external node consumes the first unused local node with the same kind and size
            // and a key that is equal without regard to case. With three local pad files of one
            // size and two external ones, two match and one stays Rendaren-only.
            var index = ours.FindIndex(x => x.Kind == node.Kind && string.Equals(x.Key, node.Key, StringComparison.OrdinalIgnoreCase) && x.Size == node.Size);
            if (index < 0) externalOnly.Add(node);
            else
            {
                ours.RemoveAt(index);
                matched++;
            }
        }
        // After the loop, ours holds only unmatched nodes, so rendaren = matched + rendarenOnly
        // and external = matched + externalOnly.
        var counts = new Dictionary<string, int>
        {
            ["rendaren"] = rendaren.Count(x => kinds.Contains(x.Kind)), ["external"] = theirs.Count, ["matched"] = matched,
            ["rendarenOnly"] = ours.Count, ["externalOnly"] = externalOnly.Count,
        };
        return new ParserDifferentialReport(imageSha256, externalParser, kinds, counts, ours, externalOnly);
    }
}

/// <summary>UEFIExtract's "report" text: a table "Type | Subtype | Base | Size | CRC32 | Name", the name prefixed by one dash per depth.</summary>
public static class UefiExtractReport
{
    /// <summary>
    /// Maps UEFIExtract's section subtype text to the type names FromRendaren emits. A subtype not
    /// listed here is kept as written.
    /// </summary>
    private static readonly Dictionary<string, string> SectionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Compressed"] = "Compression", ["GUID defined"] = "GuidDefined", ["Disposable"] = "Disposable", ["PE32 image"] = "PE32", ["PIC image"] = "PIC",
        ["TE image"] = "TE", ["DXE dependency"] = "DxeDepex", ["Version"] = "Version", ["UI"] = "UserInterface", ["Compatibility16"] = "Compatibility16",
        ["Volume image"] = "FirmwareVolumeImage", ["Freeform subtype GUID"] = "FreeformSubtypeGuid", ["Raw"] = "Raw", ["PEI dependency"] = "PeiDepex",
        ["MM dependency"] = "SmmDepex", ["SMM dependency"] = "SmmDepex",
    };

    /// <summary>The nodes, and in <paramref name="valid"/> the node kinds the report holds.</summary>
    public static IReadOnlyList<ParserNode> Parse(string report, out IReadOnlyList<string> valid)
    {
        var nodes = new List<ParserNode>();
        foreach (var line in report.Split('\n').Skip(1))
        {
            var cells = line.Split('|').Select(x => x.Trim()).ToArray();
            // Short rows, and rows whose Size cell is not bare hexadecimal, are skipped rather
            // than treated as errors.
            if (cells.Length < 6 || !long.TryParse(cells[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var size)) continue;
            var name = cells[5].TrimStart('-');
            // Depth counts the leading dashes, so a name cell of "--- Foo" gives depth 3 and,
            // after the trim, the name "Foo".
            var depth = cells[5].Length - name.Length;
            name = name.Trim();
            var key = cells[0] == "Section"
                ? cells[1] == "GUID defined" && Guid.TryParse(name, out var guid) ? guid.ToString().ToUpperInvariant() : SectionNames.GetValueOrDefault(cells[1], cells[1])
                : cells[0] == "File" && cells[1] == "Pad" ? "Pad" : Guid.TryParse(name, out guid) ? guid.ToString().ToUpperInvariant() : name;
            long? offset = long.TryParse(cells[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var at) ? at : null;
            nodes.Add(new ParserNode(cells[0], key, size, depth, offset));
        }
        // valid lists every Type seen, so Compare checks only the kinds this report actually
        // holds. Types outside Kinds are dropped there.
        valid = [.. nodes.Select(x => x.Kind).Distinct()];
        return nodes;
    }
}

/// <summary>An adapter's JSON tree: [{ "kind", "key", "size", "offset"?, "children"? }, …].</summary>
public static class ExternalParserTree
{
    public static IReadOnlyList<ParserNode> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var nodes = new List<ParserNode>();
        // Appends in pre-order, each parent before its children, with the root array at depth 1.
        // GetProperty throws when kind, key or size is missing, while a missing or non-numeric
        // offset becomes null.
        void Add(JsonElement array, int depth)
        {
            foreach (var item in array.EnumerateArray())
            {
                nodes.Add(new ParserNode(item.GetProperty("kind").GetString() ?? "", item.GetProperty("key").GetString() ?? "", item.GetProperty("size").GetInt64(),
                    depth, item.TryGetProperty("offset", out var offset) && offset.ValueKind == JsonValueKind.Number ? offset.GetInt64() : null));
                if (item.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array) Add(children, depth + 1);
            }
        }
        Add(document.RootElement, 1);
        return nodes;
    }
}
