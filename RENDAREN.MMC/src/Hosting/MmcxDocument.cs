/*
 * Converts MMCX console documents between XML and an in-memory model, and reads and writes them as
 * Open Packaging Convention packages. FromXml parses the content XML into a document and keeps the
 * parsed XDocument as Source. ToXml rebuilds the Console and Mount elements from the model and
 * carries everything else over from Source. WritePackage and ReadPackage link the content part to
 * the package through a typed relationship, and ReadPackage caps part and total sizes while
 * collecting the other parts. Pack and Unpack move parts between a folder and a package, and every
 * part name passes NormalizePartPath and ResolveContainedPath before any file is touched.
 */
using System.IO.Packaging;
using System.Xml.Linq;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// In-memory shape of an MMCX console document.
///
/// The original <see cref="Source"/> document is round-tripped so anything outside
/// <c>MMCX/Console</c> and <c>MMCX/Mount</c> - unknown elements, foreign
/// attributes, comments - survives a load/save cycle untouched.
/// </summary>
internal sealed class MmcxDocument
{
    /// <summary>Part name of <c>content.mxl</c> inside the package.</summary>
    public const string ContentPartName = "/content.mxl";

    /// <summary>Part name of the embedded main console.</summary>
    public const string MainConsolePartName = "/consoles/main.msc";

    /// <summary>
    /// Namespace that qualifies every element name this class reads or writes; FromXml rejects a
    /// root element outside it.
    /// </summary>
    public static readonly XNamespace Ns = "urn:schemas-mmcx:console:{6F1C2B7E-4D9A-4E3B-9A51-0C8D2E7F4B13}";

    /// <summary>
    /// Relationship type the reader locates the content part by, instead of assuming it is named
    /// <see cref="ContentPartName"/>. The writer emits it on the package itself.
    /// </summary>
    public const string ContentRelationshipType = "urn:schemas-mmcx:relationships:{6F1C2B7E-4D9A-4E3B-9A51-0C8D2E7F4B13}/content";

    /// <summary>Content type of the content part.</summary>
    private const string ContentType = "application/vnd.mmcx.content+xml";

    /// <summary>Content type of console (<c>.msc</c>) parts.</summary>
    private const string ConsoleContentType = "application/vnd.microsoft.mmc.console+xml";

    /// <summary>
    /// Publish-part payload cap. 256MB keeps corrupted or hostile packages from materializing
    /// unbounded managed byte arrays.
    /// </summary>
    private const long MaxPartBytes = 256L * 1024 * 1024;

    /// <summary>Total non-relationship package payload cap.</summary>
    private const long MaxPackagePayloadBytes = 512L * 1024 * 1024;

    /// <summary>The console's own GUID.</summary>
    public Guid ConsoleId { get; init; } = Guid.NewGuid();

    /// <summary>Primary console body path.</summary>
    public string? ConsolePart { get; init; }

    /// <summary>User-facing host description.</summary>
    public string? ConsoleSource { get; init; }

    /// <summary>
    /// ToXml writes mounts in list order, each after the Console element and after any preserved
    /// root children.
    /// </summary>
    public IReadOnlyList<MmcxMount> Mounts { get; init; } = Array.Empty<MmcxMount>();

    /// <summary>
    /// Original parsed document, retained for the untouched-remainder round-trip.
    /// Null when built in memory rather than loaded from disk.
    /// </summary>
    public XDocument? Source { get; init; }

    /// <summary>
    /// Serializes back to an <c>&lt;MMCX&gt;</c> document. If <see cref="Source"/> is set, unknown
    /// sibling/attribute/comment data is preserved, while repeated <c>Console</c> nodes are
    /// rebuilt as one normalized node here.
    /// </summary>
    public XDocument ToXml()
    {
        // Works on a deep copy of the old root, so Source itself is never mutated; Version is
        // overwritten with 1.0 either way.
        var root = Source?.Root is { } oldRoot ? new XElement(oldRoot) : new XElement(Ns + "MMCX");
        root.SetAttributeValue("Version", "1.0");
        // All Console and Mount elements are dropped here and rebuilt below. A Console whose Id
        // differs from ConsoleId is lost, and so is a Mount missing from Mounts.
        root.Elements(Ns + "Console").Remove();
        root.Elements(Ns + "Mount").Remove();

        // Reuses the source Console with a matching Id so its unknown attributes and children
        // survive; otherwise a bare element is created.
        var console = CopySourceElement("Console", ConsoleId);
        console.SetAttributeValue("Id", ConsoleId.ToString("B"));
        // SetAttributeValue with null removes the attribute, so a null ConsolePart or
        // ConsoleSource leaves no attribute behind.
        console.SetAttributeValue("Part", ConsolePart);
        console.SetAttributeValue("Source", ConsoleSource);
        // AddFirst keeps Console ahead of any preserved siblings, while mounts are appended at the
        // end.
        root.AddFirst(console);

        foreach (var mount in Mounts)
        {
            var element = CopySourceElement("Mount", mount.Id);
            var parent = element.Element(Ns + "Parent") is { } p ? new XElement(p) : new XElement(Ns + "Parent");
            // Old Item rows are snapshotted before removal and reused by position. With 3 old rows
            // and 2 new items the third row is dropped; with 1 old row and 2 items the second item
            // gets a fresh element.
            var oldItems = parent.Elements(Ns + "Item")
                .Select(e => new XElement(e))
                .ToArray();
            parent.SetAttributeValue("NodeId", mount.ParentNodeId);

            // Preserve unknown siblings and attributes, but normalize our recognized Item rows.
            parent.Elements(Ns + "Item").Remove();
            for (var i = 0; i < mount.ParentItems.Count; i++)
            {
                var it = mount.ParentItems[i];
                var item = i < oldItems.Length ? oldItems[i] : new XElement(Ns + "Item");
                // Item names are not written here; they travel only inside the ParentPath
                // attribute set below.
                item.SetAttributeValue("NodeType", it.NodeType?.ToString("B"));
                item.SetAttributeValue("NodeId2", it.NodeId2 is null ? null : Convert.ToBase64String(it.NodeId2));
                parent.Add(item);
            }

            // These attributes overwrite any copied values, and a null value removes the
            // attribute.
            element.SetAttributeValue("Id", mount.Id.ToString("B"));
            element.SetAttributeValue("Console", ConsoleId.ToString("B"));
            element.SetAttributeValue("Source", mount.Source);
            element.SetAttributeValue("Arguments", mount.Arguments);
            element.SetAttributeValue("RootMode", mount.RootMode);
            element.SetAttributeValue("Context", mount.Context);
            // ParentPath is derived from ParentRootName plus each item name, escaped, which is how
            // FromXml recovers the names.
            element.SetAttributeValue("ParentPath", mount.ParentPath);
            // Replacing in place keeps Parent at its original position among the mount's children;
            // only a mount without one gets Parent appended.
            var oldParent = element.Element(Ns + "Parent");
            if (oldParent is not null)
            {
                oldParent.ReplaceWith(parent);
            }
            else
            {
                element.Add(parent);
            }
            root.Add(element);
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>
    /// Matches on the parsed Guid rather than the raw text, so {...} and bare Id forms both match;
    /// the first match wins among duplicates.
    /// </summary>
    private XElement CopySourceElement(string name, Guid id) =>
        Source?.Root?.Elements(Ns + name)
            .FirstOrDefault(e => Guid.TryParse((string?)e.Attribute("Id"), out var g) && g == id) is { } old
            ? new XElement(old)
            : new XElement(Ns + name);

    public static MmcxDocument FromXml(XDocument xml)
    {
        // An empty or mis-rooted document fails with InvalidDataException before any mount is
        // read.
        var root = xml.Root ?? throw new System.IO.InvalidDataException(Strings.MmcxDocument_ContentMxlHasNoRootElement);
        if (root.Name != Ns + "MMCX")
        {
            throw new System.IO.InvalidDataException($"content.mxl: expected <MMCX xmlns=\"{Ns.NamespaceName}\">, found <{root.Name.LocalName}>.");
        }

        // Only the first Console is read; any further ones are discarded by ToXml.
        var consoleEl = root.Element(Ns + "Console")
            ?? throw new System.IO.InvalidDataException("content.mxl has no <Console>.");

        var mounts = new List<MmcxMount>();
        foreach (var m in root.Elements(Ns + "Mount"))
        {
            var parent = m.Element(Ns + "Parent");
            // A missing ParentPath becomes "/" and yields no names. For "/Root/A%2FB/C" the names
            // are Root, A/B, C. Root becomes ParentRootName, and item i takes names[i + 1], so
            // item 0 is A/B and item 1 is C.
            var names = ((string?)m.Attribute("ParentPath") ?? "/")
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(MmcxMount.Unescape)
                .ToList();

            // Items without a matching path segment get an empty name.
            var items = (parent?.Elements(Ns + "Item") ?? Enumerable.Empty<XElement>())
                .Select((item, index) => new MmcxParentItem(
                    index + 1 < names.Count ? names[index + 1] : string.Empty,
                    Guid.TryParse((string?)item.Attribute("NodeType"), out var t) ? t : null,
                    item.Attribute("NodeId2") is { } v ? Convert.FromBase64String(v.Value) : null))
                .ToList();

            mounts.Add(new MmcxMount(
                Id: Guid.TryParse((string?)m.Attribute("Id"), out var g) ? g : Guid.NewGuid(),
                Source: (string?)m.Attribute("Source") ?? throw new System.IO.InvalidDataException("<Mount> without Source."),
                Arguments: (string?)m.Attribute("Arguments") ?? string.Empty,
                RootMode: (string?)m.Attribute("RootMode") ?? MmcxMount.RootModeFlatten,
                Context: (string?)m.Attribute("Context") ?? MmcxMount.ContextExplicit,
                ParentNodeId: (int?)parent?.Attribute("NodeId") ?? 0,
                ParentRootName: names.FirstOrDefault() ?? string.Empty,
                ParentItems: items) { Part = (string?)m.Attribute("Part") });
        }

        // Source keeps the same XDocument instance that was passed in, for ToXml's round-trip.
        return new MmcxDocument
        {
            ConsoleId = Guid.TryParse((string?)consoleEl.Attribute("Id"), out var id) ? id : Guid.NewGuid(),
            ConsolePart = (string?)consoleEl.Attribute("Part"),
            ConsoleSource = (string?)consoleEl.Attribute("Source"),
            Mounts = mounts,
            Source = xml,
        };
    }

    /// <summary>Writes an <c>.mmcx</c>/<c>.mmcl</c> package.</summary>
    public static void WritePackage(string path, MmcxDocument document, byte[]? mainConsole)
    {
        // With main console bytes, a copy points ConsolePart at the embedded part, without the
        // leading slash to match ReadPackage's part keys.
        var content = mainConsole is null
            ? document
            : new MmcxDocument
            {
                ConsoleId = document.ConsoleId,
                ConsolePart = MainConsolePartName.TrimStart('/'),
                Mounts = document.Mounts,
                Source = document.Source,
            };

        // FileMode.Create overwrites an existing package file.
        using var package = Package.Open(path, FileMode.Create, FileAccess.ReadWrite);
        if (mainConsole is not null)
        {
            WritePart(package, MainConsolePartName, ConsoleContentType, mainConsole);
        }

        using (var ms = new System.IO.MemoryStream())
        {
            content.ToXml().Save(ms);
            WritePart(package, ContentPartName, ContentType, ms.ToArray());
        }

        package.CreateRelationship(new Uri(ContentPartName, UriKind.Relative), TargetMode.Internal, ContentRelationshipType);
    }

    /// <summary>Reads an <c>.mmcx</c>/<c>.mmcl</c> package. Second item is every other non-relationship part, keyed by part name without the leading <c>/</c>.</summary>
    public static (MmcxDocument Document, Dictionary<string, byte[]> OtherParts) ReadPackage(string path)
    {
        // The content part is located through the package relationship first, falling back to
        // /content.mxl when none exists.
        using var package = Package.Open(path, FileMode.Open, FileAccess.Read);
        var rel = package.GetRelationshipsByType(ContentRelationshipType).FirstOrDefault();
        var target = rel?.TargetUri ?? new Uri(ContentPartName, UriKind.Relative);
        // The relationship target is resolved against the package root to form a part URI.
        var part = package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), target));
        XDocument content;
        using (var s = part.GetStream(FileMode.Open, FileAccess.Read))
        {
            content = XDocument.Load(s);
        }

        // Keys compare case-insensitively, so names differing only by case land in one entry.
        var others = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var p in package.GetParts())
        {
            // The content part is skipped because it is returned parsed rather than as bytes.
            if (p.Uri == part.Uri || p.ContentType == "application/vnd.openxmlformats-package.relationships+xml")
            {
                continue;
            }

            using var s = p.GetStream(FileMode.Open, FileAccess.Read);
            // Each part is capped at MaxPartBytes and the running total at MaxPackagePayloadBytes.
            // Three 200MB parts pass one by one, but the third raises the total to 600MB and
            // throws.
            var bytes = ReadLimited(s, MaxPartBytes);
            total += bytes.Length;
            if (total > MaxPackagePayloadBytes)
            {
                throw new System.IO.InvalidDataException("MMCX package payload is too large.");
            }

            others[p.Uri.OriginalString.TrimStart('/')] = bytes;
        }

        return (FromXml(content), others);
    }

    /// <summary>CLI helper: packs a plain-file <c>content.mxl</c> (paths under the MXL's own folder) into a package.</summary>
    public static void Pack(string contentPath, string packagePath)
    {
        // FromXml runs before the package file is created, so malformed content fails without
        // leaving an output file.
        var xml = XDocument.Load(contentPath);
        var document = FromXml(xml);
        var dir = Path.GetDirectoryName(Path.GetFullPath(contentPath))!;
        using var package = Package.Open(packagePath, FileMode.Create, FileAccess.ReadWrite);

        // Every referenced part is a file relative to content.mxl's folder.
        foreach (var partName in xml.Descendants().Attributes("Part").Select(a => NormalizePartPath(a.Value)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Any element's Part attribute counts, deduplicated case-insensitively, because
            // CreatePart throws on a part that already exists.
            var file = ResolveContainedPath(dir, partName);
            var contentType = partName.EndsWith(".msc", StringComparison.OrdinalIgnoreCase)
                ? ConsoleContentType
                : "application/octet-stream";
            // The loaded XML is later saved as is rather than rebuilt through ToXml.
            WritePart(package, "/" + partName, contentType, File.ReadAllBytes(file));
        }

        using (var ms = new System.IO.MemoryStream())
        {
            xml.Save(ms);
            WritePart(package, ContentPartName, ContentType, ms.ToArray());
        }

        package.CreateRelationship(new Uri(ContentPartName, UriKind.Relative), TargetMode.Internal, ContentRelationshipType);
    }

    /// <summary>CLI helper: unpacks a package to a directory.</summary>
    public static void Unpack(string packagePath, string directory)
    {
        using var package = Package.Open(packagePath, FileMode.Open, FileAccess.Read);
        // Every part, the content part included, becomes a file under this full path.
        var root = Path.GetFullPath(directory);
        Directory.CreateDirectory(root);
        foreach (var p in package.GetParts())
        {
            var partName = NormalizePartPath(p.Uri.OriginalString);
            var file = ResolveContainedPath(root, partName);
            // Creates subfolders for nested part names such as consoles/main.msc.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);

            using var source = p.GetStream(FileMode.Open, FileAccess.Read);
            using var destination = File.Create(file);
            // Each part is capped at MaxPartBytes; an oversized part throws midway and leaves a
            // partial file.
            CopyLimited(source, destination, MaxPartBytes);
        }
    }

    /// <summary>Rejects package part names outside the destination before touching the filesystem.</summary>
    private static string NormalizePartPath(string value)
    {
        // Backslashes become slashes and leading slashes are stripped, so "/consoles/main.msc"
        // becomes "consoles/main.msc". Empty and rooted names throw.
        var name = value.Replace('\\', '/').TrimStart('/');
        if (name.Length == 0 || Path.IsPathRooted(name.Replace('/', Path.DirectorySeparatorChar)))
        {
            throw new System.IO.InvalidDataException("MMCX part path must be relative.");
        }
        // Any "." or ".." segment is rejected, such as "a/../b".
        foreach (var segment in name.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "." || segment == "..")
            {
                throw new System.IO.InvalidDataException("MMCX part path must not contain traversal segments.");
            }
        }

        return name;
    }

    private static string ResolveContainedPath(string root, string relative)
    {
        // The trailing separator keeps a sibling from passing the prefix test, so C:\out2\x fails
        // for root C:\out.
        var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(rootPath, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix check is case-insensitive, and a path resolving outside the root throws.
        if (!path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new System.IO.InvalidDataException("MMCX part path escapes its root directory.");
        }

        return path;
    }

    private static byte[] ReadLimited(System.IO.Stream source, long maxBytes)
    {
        using var ms = new System.IO.MemoryStream();
        CopyLimited(source, ms, maxBytes);
        return ms.ToArray();
    }

    private static void CopyLimited(System.IO.Stream source, System.IO.Stream destination, long maxBytes)
    {
        // Copies in 64KB chunks and checks the running total before each write. With a 256MB cap,
        // the chunk that crosses it throws and is never written.
        var buffer = new byte[64 * 1024];
        long total = 0;
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
        {
            total += read;
            if (total > maxBytes)
            {
                throw new System.IO.InvalidDataException("MMCX package part is too large.");
            }

            destination.Write(buffer, 0, read);
        }
    }

    private static void WritePart(Package package, string name, string contentType, byte[] data)
    {
        // Each part is created with Normal compression and written whole from the array.
        using var stream = package.CreatePart(new Uri(name, UriKind.Relative), contentType, CompressionOption.Normal)
            .GetStream(FileMode.Create, FileAccess.Write);
        stream.Write(data, 0, data.Length);
    }
}
