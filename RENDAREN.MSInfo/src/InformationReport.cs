/*
 * Collects, saves, loads and prints a report of system-information categories, each a list of
 * object/property/value rows plus error notes, with optional snapshots and back-panel and display
 * captures. CollectAsync runs the collector categories in order, then the back-panel, display and
 * snapshot captures. Save writes JSON, or MSInfo-style XML for .nfo, to a temporary file and then
 * moves it over the target. Load checks JSON strictly or turns .nfo XML into one result per
 * category. An .nfo without rendarenId attributes keeps its original XML in NativeNfoXml, and a
 * later .nfo save writes that XML instead of rebuilding it.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace RENDAREN.MSInfo;

public sealed record InformationReport(string Computer, DateTimeOffset CreatedAt, IReadOnlyList<InformationResult> Categories)
{
    /// <summary>
    /// Load rejects a JSON report whose Snapshots is null, so the empty default matters for reports
    /// built without snapshots.
    /// </summary>
    public IReadOnlyList<ReportSnapshot> Snapshots { get; init; } = Array.Empty<ReportSnapshot>();
    public BackPanelSnapshot? BackPanel { get; init; }
    public DisplaySnapshot? Display { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public const string Extension = ".cpsinfo";
    /// <summary>
    /// Format and FormatVersion are get-only but are still serialized, and Load compares them with
    /// these exact values when they are present.
    /// </summary>
    public string Format => "RENDAREN.MSInfo";
    public int FormatVersion => 1;
    /// <summary>
    /// Only Load from an .nfo file sets this, so JSON reports normally omit it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? NativeNfoXml { get; init; }

    /// <summary>
    /// CreatedAt is the time before the first category and CompletedAt the time after the last
    /// capture. When snapshotProviders is null, ReportSnapshots.Defaults(true) supplies the
    /// providers.
    /// </summary>
    public static async Task<InformationReport> CollectAsync(IProgress<string>? progress = null, CancellationToken token = default, IEnumerable<ReportSnapshotProvider>? snapshotProviders = null)
    {
        var started = DateTimeOffset.UtcNow;
        var results = new List<InformationResult>();
        foreach (var category in SystemInformationCollector.Categories)
        {
            // Cancellation is checked before each category, and progress gets the category name
            // before that category is collected.
            token.ThrowIfCancellationRequested();
            progress?.Report(category.Name);
            results.Add(await SystemInformationCollector.CollectAsync(category.Id, token));
        }
        progress?.Report(Strings.BackPanel_Title);
        var backPanel = await BackPanelSnapshot.CaptureAsync(token);
        progress?.Report(Strings.DisplayConnections_Title);
        var display = await DisplaySnapshot.CaptureAsync(token);
        var snapshots = await ReportSnapshots.CaptureAsync(snapshotProviders ?? ReportSnapshots.Defaults(true), progress, token);
        return new(Environment.MachineName, started, results) { BackPanel = backPanel, Display = display, Snapshots = snapshots, CompletedAt = DateTimeOffset.UtcNow };
    }

    /// <summary>A report of the categories collected so far on this computer.</summary>
    public static InformationReport CreateCurrent(IEnumerable<InformationResult> results) =>
        new(Environment.MachineName, DateTimeOffset.UtcNow, results.ToArray()) { CompletedAt = DateTimeOffset.UtcNow };

    /// <summary>Saves as text (.txt), MSInfo32 XML (.nfo) or the JSON report.</summary>
    public Task SaveAsync(string path) => Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase)
        ? File.WriteAllTextAsync(path, ToText(), Encoding.UTF8) : Task.Run(() => Save(path));

    /// <summary>
    /// Any extension other than .nfo is written as JSON, including .cpsinfo. The temporary file
    /// sits in the target's directory so the overwriting move stays on one volume. After a
    /// successful move the temporary file no longer exists, so the finally block only removes
    /// leftovers from a failed write.
    /// </summary>
    public void Save(string path)
    {
        var target = Path.GetFullPath(path);
        // For C:\r\a.nfo the temporary name is C:\r\.a.nfo.<32 hex digits>.tmp.
        var temporary = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (Path.GetExtension(target).Equals(".nfo", StringComparison.OrdinalIgnoreCase)) SaveNfo(temporary);
            else File.WriteAllText(temporary, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            File.Move(temporary, target, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private void SaveNfo(string path)
    {
        // The preserved XML is parsed again and rewritten with WriteNfo's settings, so the
        // in-memory Categories are ignored here.
        if (NativeNfoXml is not null)
        {
            using var reader = new StringReader(NativeNfoXml);
            WriteNfo(ReadNfo(reader), path);
            return;
        }
        // Keep a path hierarchy; same-named Categories are merged.
        var root = new XElement("Category", new XAttribute("name", Strings.Category_Summary));
        var document = new XElement("MsInfo",
            new XElement("Metadata", new XElement("Version", "8.0"), new XElement("CreationUTC", CreatedAt.UtcDateTime.ToString("MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture))),
            root);
        // OrderBy is stable, so summary comes first and the other results keep their order.
        foreach (var result in Categories.OrderBy(static c => c.Category == "summary" ? 0 : 1))
        {
            var collector = SystemInformationCollector.Categories.FirstOrDefault(c => c.Id == result.Category);
            // A known collector gives its Group split on '/' plus its Name. For example, Group
            // "A/B" and Name "C" give A, B, C. An unknown id is split on '/' itself.
            var parts = collector is not null ? collector.Group.Split('/', StringSplitOptions.RemoveEmptyEntries).Append(collector.Name).ToArray() : result.Category.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var category = root;
            if (result.Category != "summary")
            {
                foreach (var part in parts)
                {
                    // An existing child with the same name is reused, so results that share a path
                    // merge into one element.
                    var child = category.Elements("Category").FirstOrDefault(c => (string?)c.Attribute("name") == part)!;
                    if (child is null) { child = new("Category", new XAttribute("name", part)); category.Add(child); }
                    category = child;
                }
            }
            // Data is inserted before the first sub-category, so each Category lists its Data
            // ahead of its children. Repeated AddBeforeSelf on the same element keeps the rows in
            // order.
            var firstChildCategory = category.Element("Category");
            void AddData(XElement data)
            {
                if (firstChildCategory is not null) firstChildCategory.AddBeforeSelf(data); else category.Add(data);
            }
            foreach (var row in result.Rows) AddData(NfoData(row));
            // Load recognizes this Objekt/Element pair and turns it back into an error instead of
            // a row.
            foreach (var error in result.Errors) AddData(NfoData(new InformationRow("RENDAREN.MSInfo", "Erfassungshinweis", error)));
        }

        // The utf-16 declaration matches the Encoding.Unicode used by WriteNfo.
        WriteNfo(new(new XDeclaration("1.0", "utf-16", null), document), path);
    }

    private static void WriteNfo(XDocument document, string path)
    {
        // Entitize writes carriage returns as character references so they survive reading.
        // CheckCharacters throws on invalid XML characters, which CData escapes beforehand.
        var settings = new XmlWriterSettings { Encoding = Encoding.Unicode, Indent = true, NewLineChars = "\r\n", NewLineHandling = NewLineHandling.Entitize, CheckCharacters = true };
        using var writer = XmlWriter.Create(path, settings);
        document.Save(writer);
    }

    private static XDocument ReadNfo(TextReader input)
    {
        // A document with a DTD raises an exception, no external resources are resolved, and more
        // than 100,000,000 characters are rejected.
        using var reader = XmlReader.Create(input, new()
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 100_000_000
        });
        var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        // Only the root's local name is compared, so a root MsInfo in any namespace is accepted.
        return document.Root?.Name.LocalName == "MsInfo" ? document : throw new InvalidDataException(Strings.NotAnMSInfoNFOFile);
    }

    /// <summary>
    /// The result becomes NativeNfoXml. Entitized newlines keep the whitespace that ReadNfo
    /// preserved.
    /// </summary>
    private static string PreserveNfo(XDocument document)
    {
        var builder = new StringBuilder();
        using (var writer = XmlWriter.Create(builder, new() { NewLineHandling = NewLineHandling.Entitize, Indent = false })) document.Save(writer);
        return builder.ToString();
    }

    private static XElement NfoData(InformationRow row) => new("Data",
        CData("Objekt", row.Object),
        CData("Element", row.Property),
        CData("Wert", row.Value));

    private static XElement CData(string name, string value)
    {
        var clean = new StringBuilder();
        for (int index = 0; index < value.Length; index++)
        {
            char character = value[index];
            if (char.IsHighSurrogate(character) && index + 1 < value.Length && char.IsLowSurrogate(value[index + 1])) clean.Append(character).Append(value[++index]);
            else if (XmlConvert.IsXmlChar(character)) clean.Append(character);
            else clean.Append("\\u").Append(((int)character).ToString("X4"));
        }
        var element = new XElement(name);
        // Values containing \r go in plain text, which WriteNfo entitizes. Inside CDATA the \r
        // would be read back as \n.
        if (clean.ToString().Contains('\r'))
        {
            element.Add(new XText(clean.ToString()));
            return element;
        }

        // CDATA cannot contain "]]>", so "a]]>b" becomes CDATA "a", text "]]>", CDATA "b".
        var parts = clean.ToString().Split("]]>", StringSplitOptions.None);
        for (int index = 0; index < parts.Length; index++)
        {
            if (index > 0) element.Add(new XText("]]>"));
            element.Add(new XCData(parts[index]));
        }
        return element;
    }

    public static InformationReport Load(string path)
    {
        if (!Path.GetExtension(path).Equals(".nfo", StringComparison.OrdinalIgnoreCase))
        {
            var text = File.ReadAllText(path);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // Format and FormatVersion may be absent, but when present they must be the string
            // "RENDAREN.MSInfo" and the integer 1.
            if (root.ValueKind != JsonValueKind.Object ||
                (root.TryGetProperty("Format", out var format) && (format.ValueKind != JsonValueKind.String || format.GetString() != "RENDAREN.MSInfo")) ||
                (root.TryGetProperty("FormatVersion", out var version) && (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int versionNumber) || versionNumber != 1)))
                throw new InvalidDataException(Strings.InvalidReport);
            var report = JsonSerializer.Deserialize<InformationReport>(text) ?? throw new InvalidDataException(Strings.EmptyReport);
            report.BackPanel?.Validate();
            report.Display?.Validate();
            // Each snapshot needs an Id, a Name and an Extension. Data, if present, must be a JSON
            // object, and an uncaptured snapshot must carry an Error. Ids must be unique ignoring
            // case.
            if (report.Snapshots is null || report.Snapshots.Any(static s => s is null || string.IsNullOrWhiteSpace(s.Id) || s.Name is null || string.IsNullOrWhiteSpace(s.Extension) || s.Data.HasValue && s.Data.Value.ValueKind != JsonValueKind.Object || !s.Captured && s.Error is null) || report.Snapshots.Select(static s => s.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != report.Snapshots.Count)
                throw new InvalidDataException(Strings.InvalidReport);
            foreach (var snapshot in report.Snapshots.Where(static s => s.Captured))
            {
                // Only captured snapshots with these ids must carry a matching Format in their
                // Data; other ids are not checked.
                var expectedFormat = snapshot.Id switch
                {
                    "hardware" => "RENDAREN.Hardware",
                    "software" => "RENDAREN.Software",
                    "boot" => "RENDAREN.Boot",
                    "storage" => "RENDAREN.Storage",
                    "network" => "RENDAREN.Network",
                    "bluetooth" => "RENDAREN.Bluetooth",
                    "startup" => "RENDAREN.Startup",
                    "usb" => "RENDAREN.Usb",
                    "inventory" => "RENDAREN.Inventory",
                    _ => null
                };
                if (expectedFormat is not null && (!snapshot.Data!.Value.TryGetProperty("Format", out var rootFormat) || rootFormat.ValueKind != JsonValueKind.String || rootFormat.GetString() != expectedFormat)) throw new InvalidDataException(Strings.InvalidReport);
            }
            // Rejects null members that deserialization can leave behind, down to each row's
            // fields and each native table row.
            if (report.Computer is null || report.Categories is null || report.Categories.Any(static c => c is null || c.Category is null || c.Rows is null || c.Errors is null || c.Rows.Any(static row => row is null || row.Object is null || row.Property is null || row.Value is null) || c.NativeTable is { Columns: null } || c.NativeTable is { Rows: null } || c.NativeTable is { Rows: var rows } && rows.Any(static row => row is null)))
                throw new InvalidDataException(Strings.InvalidReport);
            return report;
        }
        using var input = File.OpenText(path);
        var xml = ReadNfo(input);
        // Falls back to the current local time when CreationUTC is missing or in another format.
        var created = DateTimeOffset.TryParseExact(xml.Root!.Element("Metadata")?.Element("CreationUTC")?.Value, "MM/dd/yy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) ? parsed
            : DateTimeOffset.Now;
        // The Created element is used only when there is no CreationUTC element at all.
        if (xml.Root!.Element("Metadata")?.Element("CreationUTC") is null && DateTimeOffset.TryParse(xml.Root!.Element("Metadata")?.Element("Created")?.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var currentCreated)) created = currentCreated;
        var rootCategory = xml.Root!.Element("Category");
        if (rootCategory is null) throw new InvalidDataException(Strings.InvalidReport);
        var list = new List<InformationResult>();
        // Pure grouping categories are skipped: a category is read only if it has a rendarenId,
        // its own Data, or no sub-categories.
        foreach (var category in xml.Descendants("Category").Where(static c => c.Attribute("rendarenId") is not null || c.Elements("Data").Any() || !c.Elements("Category").Any()))
        {
            var name = (string?)category.Attribute("name") ?? Strings.Category;
            // The path leaves out the root category, so root, then Hardware, then USB gives
            // "Hardware/USB".
            var categoryPath = String.Join("/", category.AncestorsAndSelf("Category").Reverse().Where(c => c != rootCategory).Select(c => (string?)c.Attribute("name")));
            var collector = SystemInformationCollector.Categories.FirstOrDefault(c => (c.Group.Length == 0 ? c.Name : c.Group + "/" + c.Name) == categoryPath);
            string id = (string?)category.Attribute("rendarenId") ?? (category != rootCategory ? collector?.Id ?? categoryPath : "summary");
            // Category elements that sit directly under MsInfo, beside the root category, take
            // their name as the id.
            if (category.Parent == xml.Root && category != rootCategory) id = (string?)category.Attribute("rendarenId") ?? name;
            // Duplicate ids get suffixes: X, then X #2, then X #3.
            var baseId = id; int n = 1; while (list.Any(c => c.Category == id)) id = baseId + " #" + (++n);
            var rows = new List<InformationRow>();
            int objectNumber = 0;
            var errors = category.Elements("RendarenError").Select(static e => e.Value).ToList();
            foreach (var data in category.Elements("Data"))
            {
                // Without an Objekt element, each Data gets a numbered object such as "Network 1".
                string? obj = data.Element("Objekt")?.Value ?? name + " " + (++objectNumber);
                var item = data.Element("Element") ?? data.Element("Item");
                if (item is not null && (data.Element("Wert") ?? data.Element("Value")) is { } value)
                {
                    if (obj == "RENDAREN.MSInfo" && item.Value == "Erfassungshinweis") errors.Add(value.Value);
                    else rows.Add(new InformationRow(obj, item.Value, value.Value));
                    // Any further child elements become extra rows for the same object. DecodeName
                    // turns escapes such as _x0020_ back into characters.
                    foreach (var field in data.Elements().Where(f => f != item && f != value && f.Name != "Objekt")) rows.Add(new InformationRow(obj, XmlConvert.DecodeName(field.Name.LocalName), field.Value));
                }
                else foreach (var field in data.Elements()) rows.Add(new InformationRow(obj, XmlConvert.DecodeName(field.Name.LocalName), field.Value));
            }
            // The columns are every child name under this category's Data, in first-seen order. A
            // Data element lacking a column gets "".
            string[] columns = category.Elements("Data").Elements().Select(static e => e.Name.LocalName).Distinct().ToArray();
            var tableRows = category.Elements("Data").Select(data => (IReadOnlyList<string>)columns.Select(column => data.Element(column)?.Value ?? "").ToArray()).ToArray();
            var categoryNames = category == rootCategory ? new[] { name } : category.AncestorsAndSelf("Category").Reverse().Where(c => c != rootCategory).Select(c => (string?)c.Attribute("name") ?? Strings.Category).ToArray();
            list.Add(new InformationResult(id, created, rows, errors) { NativeTable = new((IReadOnlyList<string>)columns.Select(XmlConvert.DecodeName).ToArray(), tableRows), NativeCategoryPath = categoryNames });
        }
        // The computer name comes from a summary row with a known property name, then from
        // Metadata/Computer, then from the file name.
        var computerValue = list.FirstOrDefault(c => c.Category == "summary")?.Rows.FirstOrDefault(r => r.Property == Strings.ComputerName || r.Property is "Computername" or "Computer name" or "Systemname" or "System Name")?.Value;
        // The original XML is kept only when no element has a rendarenId attribute.
        bool nativePreserved = xml.Descendants().Attributes("rendarenId").Any();
        computerValue ??= xml.Root.Element("Metadata")?.Element("Computer")?.Value ?? Path.GetFileNameWithoutExtension(path);
        return new InformationReport(computerValue, created, list) { NativeNfoXml = nativePreserved ? null : PreserveNfo(xml) };
    }

    public string ToText()
    {
        // {CreatedAt:g} uses the current culture's short date and time format.
        var builder = new StringBuilder($"RENDAREN.MSInfo — {Computer} — {CreatedAt:g}\r\n");
        foreach (var category in Categories)
        {
            builder.AppendLine().AppendLine("[" + category.Category + "]");
            // Each row is written tab-separated, and error notes follow the rows of their
            // category.
            foreach (var row in category.Rows) builder.AppendLine($"{row.Object}\t{row.Property}\t{row.Value}");
            foreach (var error in category.Errors) builder.AppendLine(Strings.Note + ": " + error);
        }
        return builder.ToString();
    }
}
