namespace RENDAREN.Bluetooth;

using System.Text.Json;

/// <summary>
/// Company Identifier and attribute UUID, to what the SIG called them.
/// </summary>
/// <remarks>
/// The tables are read from JSON files, plain or gzipped, beside the assembly or in the
/// application's base directory, and otherwise from the copies embedded in this assembly.
/// Each table is read the first time it is needed and kept until <see cref="Reset"/>.
/// </remarks>
public static class BluetoothNumbers
{
    static readonly object Gate = new();

    static Dictionary<ushort, string> companies;

    static Dictionary<ushort, string> services;

    // category → name, subcategory → name
    static Dictionary<int, (string Name, Dictionary<int, string> Sub)> appearances;

    public static IEnumerable<string> Directories => new[]
        {
            Path.GetDirectoryName(typeof(BluetoothNumbers).Assembly.Location),
            AppContext.BaseDirectory,
        }
        .Where(d => !string.IsNullOrEmpty(d))
        .Distinct(StringComparer.OrdinalIgnoreCase);

    public static string CompanyName(ushort id) =>
        Companies.TryGetValue(id, out var name) ? name : null;

    public static string ServiceName(ushort uuid) =>
        Services.TryGetValue(uuid, out var name) ? name : null;

    public static string AppearanceName(ushort appearance) =>
        Appearances.TryGetValue(appearance >> 6, out var category)
            ? category.Sub.TryGetValue(appearance & 0x3F, out var sub)
                ? $"{category.Name}: {sub}"
                : category.Name
            : null;

    /// <summary>
    /// A company's name shortened for a detail column: only the part before the first comma, with
    /// words of a legal form taken away from the right, one at a time, always keeping one word, and
    /// at most three words in all.
    /// </summary>
    public static string ShortCompanyName(ushort id)
    {
        if (CompanyName(id) is not { } name)
            return null;

        var words = name.Split(',')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && CompanySuffixes.Contains(words[^1].TrimEnd('.')))
            words.RemoveAt(words.Count - 1);

        return string.Join(' ', words.Take(3));
    }

    static readonly HashSet<string> CompanySuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Inc", "Corp", "Corporation", "Co", "Ltd", "Limited", "LLC", "GmbH", "AG",
        "AB", "ASA", "SA", "S.A", "BV", "B.V", "A/S", "Oy", "SE", "PLC", "Pty", "KG",
    };

    public static void Reset()
    {
        lock (Gate)
        {
            companies = null;
            services = null;
            appearances = null;
        }
    }

    static Dictionary<ushort, string> Companies
    {
        get
        {
            lock (Gate)
            {
                return companies ??= Read("company_ids.json",
                    root => root.EnumerateArray()
                        .Where(e => e.TryGetProperty("code", out var c) && c.TryGetUInt16(out _))
                        .GroupBy(e => e.GetProperty("code").GetUInt16())
                        .ToDictionary(g => g.Key, g => g.First().GetProperty("name").GetString() ?? ""));
            }
        }
    }

    static Dictionary<ushort, string> Services
    {
        get
        {
            lock (Gate)
            {
                return services ??= Read("service_uuids.json",
                    root => root.EnumerateArray()
                        .Select(e => (
                            Uuid: e.TryGetProperty("uuid", out var u) ? u.GetString() : null,
                            Name: e.TryGetProperty("name", out var n) ? n.GetString() : null))
                        .Where(e => e.Uuid is {Length: 4} && e.Name is not null
                                    && ushort.TryParse(e.Uuid, System.Globalization.NumberStyles.HexNumber, null, out _))
                        .GroupBy(e => ushort.Parse(e.Uuid, System.Globalization.NumberStyles.HexNumber))
                        .ToDictionary(g => g.Key, g => g.First().Name));
            }
        }
    }

    static Dictionary<int, (string Name, Dictionary<int, string> Sub)> Appearances
    {
        get
        {
            lock (Gate)
            {
                return appearances ??= Read("gap_appearance.json",
                    root => root.EnumerateArray().ToDictionary(
                        e => e.GetProperty("category").GetInt32(),
                        e => (
                            Name: e.GetProperty("name").GetString() ?? "",
                            Sub: e.TryGetProperty("subcategory", out var s)
                                ? s.EnumerateArray().ToDictionary(
                                    x => x.GetProperty("value").GetInt32(),
                                    x => x.GetProperty("name").GetString() ?? "")
                                : [])));
            }
        }
    }

    // A number list on disk overrules the one inside the assembly, file by file. When nothing on
    // disk has it, the copy compiled into this assembly is used.
    static Dictionary<TKey, TValue> Read<TKey, TValue>(string file,
        Func<JsonElement, Dictionary<TKey, TValue>> parse)
    {
        foreach (var path in Directories
                     .SelectMany(d => new[] {Path.Combine(d, file), Path.Combine(d, file + ".gz")})
                     .Where(File.Exists))
        {
            var read = TryParse(() => File.OpenRead(path), path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase), parse);
            if (read is {Count: > 0})
                return read;
        }
        var resource = "RENDAREN.Bluetooth.Data." + file + ".gz";

        return TryParse(() =>
                       typeof(BluetoothNumbers).Assembly.GetManifestResourceStream(resource)
                       ?? throw new FileNotFoundException(resource),
                   gzip: true, parse)
               ?? [];
    }

    static Dictionary<TKey, TValue> TryParse<TKey, TValue>(Func<Stream> open, bool gzip,
        Func<JsonElement, Dictionary<TKey, TValue>> parse)
    {
        try
        {
            using var raw = open();
            using var stream = gzip ? new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress) : raw;
            using var doc = JsonDocument.Parse(stream);
            return parse(doc.RootElement);
        }
        catch (Exception exception) when (exception is IOException
                                                    or UnauthorizedAccessException
                                                    or InvalidDataException
                                                    or JsonException
                                                    or InvalidOperationException
                                                    or KeyNotFoundException
                                                    or FormatException)
        {
            return null;
        }
    }
}
