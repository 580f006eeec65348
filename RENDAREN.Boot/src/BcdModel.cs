/*
 * Models a boot configuration store as entries keyed by id, each holding typed values keyed by a
 * numeric element type. A snapshot bundles these entries with machine and store details and can be
 * saved to and loaded from indented JSON. The snapshot resolves values through each entry's
 * inheritance list and reads boot manager settings such as the default, the display orders and the
 * timeout. A logical restore compares the target store with a backup, replays the differences
 * through a session, applies them and then rereads the store to check the result.
 */
namespace RENDAREN.Boot;

using System.Text.Json;

public sealed record BcdDevice(int DeviceType) : BcdValue
{
    public string? Path { get; init; }

    public string? AdditionalOptions { get; init; }

    /// <summary>
    /// A device can point at a parent device, so a device can form a chain of devices.
    /// </summary>
    public BcdDevice? Parent { get; init; }

    public string? DiskSignature { get; init; }

    public string? PartitionIdentifier { get; init; }

    public int? PartitionStyle { get; init; }

    public int? LocateType { get; init; }

    public bool Vhd { get; init; }

    public uint? LocateElement { get; init; }
}

public sealed class BcdEntry
{
    public string Id { get; set; } = "";

    public Dictionary<uint, BcdValue> Elements { get; set; } = [];

    public uint Type { get; set; }

    /// <summary>
    /// Copying the dictionary means that adding or removing elements on the clone leaves the
    /// original alone, but the value objects are shared by both.
    /// </summary>
    public BcdEntry Clone() => new()
    {
        Id = Id,
        Type = Type,
        Elements = new Dictionary<uint, BcdValue>(Elements)
    };

    /// <summary>
    /// A missing element gives null rather than throwing, so callers can chain it with an as-cast
    /// and a null check.
    /// </summary>
    public BcdValue? this[uint type] => Elements.TryGetValue(type, out var value) ? value : null;

    public string? Description => (this[BcdElements.Description] as BcdString)?.Value;

    /// <summary>
    /// An entry with the boot manager type but a different id counts as an EFI application. The
    /// boot manager's own entry, and every other type, take their kind from the type code.
    /// </summary>
    public BcdObjectKind Kind => Type == BcdTypes.BootManagerType && !BcdIds.Equal(Id, BcdIds.BootMgr)
        ? BcdObjectKind.EfiApplication
        : BcdTypes.KindOf(Type);
}

public sealed class BcdSnapshot
{
    public const string Extension = ".cpsboot";

    /// <summary>
    /// Format and FormatVersion are get-only, so they are written on save but never set on load.
    /// Load checks them on the raw JSON instead.
    /// </summary>
    public string Format => "RENDAREN.Boot";

    public int FormatVersion => 1;

    public List<BcdEntry> Entries { get; set; } = [];

    public string? CurrentId { get; set; }

    public bool Uefi { get; set; }

    public string? SystemPartition { get; set; }

    /// <summary>
    /// This flag is derived from StoreFile, so it is kept out of the saved JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsFile => StoreFile.Length > 0;

    public Dictionary<string, string> Volumes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, bool> PathExists { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public string Computer { get; set; } = Environment.MachineName;

    public DateTime Captured { get; set; } = DateTime.Now;

    public StoreOrigin Origin { get; set; }

    public string? StoreVolume { get; set; }

    public string StoreFile { get; set; } = "";

    /// <summary>
    /// A null id gives null. If several entries match, the first one in list order wins.
    /// </summary>
    public BcdEntry? Find(string? id) => id is null ? null : Entries.FirstOrDefault(e => BcdIds.Equal(e.Id, id));

    public BcdEntry? BootManager => Find(BcdIds.BootMgr);

    public BcdEntry? FirmwareBootManager => Find(BcdIds.FwBootMgr);

    public string? DefaultId => (BootManager?[BcdElements.DefaultObject] as BcdObjectRef)?.Id;

    /// <summary>
    /// A missing boot manager or a missing element gives an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> DisplayOrder => (BootManager?[BcdElements.DisplayOrder] as BcdObjectList)?.Ids ?? Array.Empty<string>();

    public IReadOnlyList<string> ToolsOrder => (BootManager?[BcdElements.ToolsDisplayOrder] as BcdObjectList)?.Ids ?? Array.Empty<string>();

    public IReadOnlyList<string> FirmwareOrder => (FirmwareBootManager?[BcdElements.DisplayOrder] as BcdObjectList)?.Ids ?? Array.Empty<string>();

    public ulong? Timeout => (BootManager?[BcdElements.Timeout] as BcdInteger)?.Value;

    /// <summary>
    /// Entries and both dictionaries are copied, so editing the clone does not change this
    /// snapshot.
    /// </summary>
    public BcdSnapshot Clone() => new()
    {
        Entries = Entries.Select(e => e.Clone()).ToList(),
        CurrentId = CurrentId,
        Uefi = Uefi,
        SystemPartition = SystemPartition,
        Volumes = new Dictionary<string, string>(Volumes, StringComparer.OrdinalIgnoreCase),
        PathExists = new Dictionary<string, bool>(PathExists, StringComparer.OrdinalIgnoreCase),
        Computer = Computer,
        Captured = Captured,
        StoreFile = StoreFile,
        Origin = Origin,
        StoreVolume = StoreVolume
    };

    public BcdValue? Effective(BcdEntry entry, uint type) => Effective(entry, type, 0, out _);

    public BcdValue? Effective(BcdEntry entry, uint type, out BcdEntry? from) => Effective(entry, type, 0, out from);

    /// <summary>
    /// An element set on the entry itself wins. Otherwise the parent ids are searched depth-first,
    /// in list order, and unknown ids are skipped. For example, if A inherits from B and only B
    /// sets the element, the result is B's value and from is B. Past depth 8 the search stops,
    /// which also ends inheritance cycles.
    /// </summary>
    private BcdValue? Effective(BcdEntry entry, uint type, int depth, out BcdEntry? from)
    {
        from = entry;
        var direct = entry[type];
        if (direct is not null)
            return direct;

        from = null;
        if (depth > 8 || entry[BcdElements.InheritedObjects] is not BcdObjectList parents)
            return null;

        foreach (var parent in parents.Ids)
        {
            var candidate = Find(parent);
            if (candidate is null)
                continue;

            var value = Effective(candidate, type, depth + 1, out from);
            if (value is not null)
                return value;
        }

        from = null;
        return null;
    }

    /// <summary>
    /// Null properties are left out when writing.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
        { WriteIndented = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public static BcdSnapshot Load(string path)
    {
        var text = RENDAREN.UI.WinForms.DiagnosticFiles.ReadJson(path, "RENDAREN.Boot");
        using var document = JsonDocument.Parse(text);
        var root = document.RootElement;
        // The root must be an object with an Entries array. Format and FormatVersion may be
        // absent, but if present they must be exactly this format and version 1.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty(nameof(Entries), out var entries) || entries.ValueKind != JsonValueKind.Array ||
            (root.TryGetProperty(nameof(Format), out var markedFormat) &&
                (markedFormat.ValueKind != JsonValueKind.String || markedFormat.GetString() != "RENDAREN.Boot")) ||
            (root.TryGetProperty(nameof(FormatVersion), out var markedVersion) &&
                (markedVersion.ValueKind != JsonValueKind.Number || !markedVersion.TryGetInt32(out var version) || version != 1)))
            throw new InvalidDataException(Strings.Diagnostics_Invalid);

        var snapshot = JsonSerializer.Deserialize<BcdSnapshot>(text, Json) ?? throw new InvalidDataException(Strings.Diagnostics_Invalid);
        // Deserialization can leave collections or element values null, so these are rejected
        // before any caller touches them.
        if (snapshot.Entries is null || snapshot.Entries.Count == 0 ||
            snapshot.Volumes is null || snapshot.PathExists is null || snapshot.StoreFile is null ||
            snapshot.Entries.Any(entry => entry is null || entry.Id is null || entry.Elements is null ||
                entry.Elements.Values.Any(value => value is null)))
            throw new InvalidDataException(Strings.Diagnostics_Invalid);

        // Deserialization creates these dictionaries with the default comparer, so they are
        // rebuilt to make path and volume lookups case-insensitive again.
        snapshot.Volumes = new Dictionary<string, string>(snapshot.Volumes, StringComparer.OrdinalIgnoreCase);
        snapshot.PathExists = new Dictionary<string, bool>(snapshot.PathExists, StringComparer.OrdinalIgnoreCase);
        return snapshot;
    }
}

/// <summary>
/// The message joins each remaining difference as its entry plus either its element or, when there
/// is no element, its kind.
/// </summary>
public sealed class BcdRestoreException(IReadOnlyList<BcdDifference> left) : Exception(
    string.Format(Strings.Restore_Incomplete, string.Join("; ", left.Select(d => d.Entry + ": " + (d.Element ?? d.Kind.ToString())))))
{
    public IReadOnlyList<BcdDifference> Left { get; } = left;
}

public static class BcdRestore
{
    public static void Logical(IBcdStore target, BcdSnapshot backup)
    {
        var current = target.Read();
        var session = new BcdSession(current);
        var difference = BcdDiff.Compare(current, backup);
        difference.Restore(session, difference.Differences);
        session.Apply(target);
        // The check reads the store again instead of trusting the session, so any change the store
        // did not keep still shows up as a difference.
        var left = BcdDiff.Compare(target.Read(), backup).Differences;
        if (left.Count > 0)
            throw new BcdRestoreException(left);
    }
}

/// <summary>
/// Each change names the id of the entry it applies to.
/// </summary>
public abstract record BcdChange(string Id);

public sealed record CopyEntryChange(string Id, string SourceId) : BcdChange(Id);

public sealed record CreateEntryChange(string Id, uint Type) : BcdChange(Id);

public sealed record DeleteEntryChange(string Id, string Title) : BcdChange(Id);
