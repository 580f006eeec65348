/*
 * Builds a read-only list of a machine's external port connectors, either live from the WMI
 * Win32_PortConnector class or from a saved inventory report. Both paths turn raw rows into
 * BackPanelConnector values and pass them through FromConnectors. FromConnectors drops rows whose
 * external designator is missing or a placeholder, classifies each remaining port from its
 * PortType, ConnectorType codes and label text, gives it a unique id and guesses where it sits on
 * the case. FromReport prefers a stored snapshot, filling in a board label from saved
 * Win32_BaseBoard data, and otherwise rebuilds a snapshot from the saved "inventory" data.
 * Validate checks a deserialized snapshot before it is used.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RENDAREN.MSInfo;

/// <summary>Read-only physical connector facts from Win32_PortConnector.</summary>
public sealed record BackPanelSnapshot(
    DateTimeOffset CapturedAt,
    IReadOnlyList<BackPanelPort> Ports,
    string? Error = null)
{
    /// <summary>
    /// FromReport replaces this when the rows come from a saved inventory rather than a live query.
    /// </summary>
    public string Source { get; init; } = "Win32_PortConnector";
    public string? BoardLabel { get; init; }
    /// <summary>
    /// Counts rows skipped because their external designator explicitly says there is no external
    /// connection, such as "None" or "N/A".
    /// </summary>
    public int ExcludedInternalCount { get; init; }
    /// <summary>
    /// Counts rows skipped because their external designator is blank or a firmware placeholder
    /// such as "Default string".
    /// </summary>
    public int UnidentifiedCount { get; init; }

    /// <summary>
    /// Runs the blocking WMI query on a thread-pool thread. Cancellation is checked before the
    /// query, for each row and after the loop. Off Windows, the result is an empty snapshot with
    /// Error set.
    /// </summary>
    public static Task<BackPanelSnapshot> CaptureAsync(CancellationToken token = default) =>
        Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            var captured = DateTimeOffset.UtcNow;
            var connectors = new List<BackPanelConnector>();
            if (!OperatingSystem.IsWindows())
                return FromConnectors(connectors, captured) with { Error = Strings.BackPanel_Unavailable };
            try
            {
                // The 8-second timeout bounds each blocking step of the enumeration.
                // Non-rewindable, immediate-return options let results stream forward once without
                // being cached.
                var options = new System.Management.EnumerationOptions
                {
                    Timeout = TimeSpan.FromSeconds(8),
                    ReturnImmediately = true,
                    Rewindable = false
                };
                using var searcher = new ManagementObjectSearcher("root\\cimv2",
                    "SELECT Tag,ExternalReferenceDesignator,InternalReferenceDesignator,PortType,ConnectorType,Name,Description " +
                    "FROM Win32_PortConnector", options);
                using var objects = searcher.Get();
                foreach (ManagementObject value in objects)
                {
                    using ManagementObject port = value;
                    token.ThrowIfCancellationRequested();
                    connectors.Add(new BackPanelConnector(
                        Text(port["Tag"]),
                        Text(port["ExternalReferenceDesignator"]),
                        Text(port["InternalReferenceDesignator"]),
                        Number(port["PortType"]),
                        Numbers(port["ConnectorType"]),
                        Text(port["Name"]),
                        Text(port["Description"])));
                }
                token.ThrowIfCancellationRequested();
                return FromConnectors(connectors, captured);
            }
            catch (Exception ex) when (ex is ManagementException or
                UnauthorizedAccessException or COMException or
                TimeoutException or SecurityException)
            {
                // A cancellation that arrives during a failure is thrown rather than being
                // reported as an error.
                token.ThrowIfCancellationRequested();
                // Rows read before the failure are kept, so a failure partway through yields a
                // partial port list plus the exception message.
                return FromConnectors(connectors, captured) with { Error = ex.Message };
            }
        }, token);

    /// <summary>
    /// When capturedAt is omitted, the current UTC time is used.
    /// </summary>
    public static BackPanelSnapshot FromConnectors(
        IEnumerable<BackPanelConnector> connectors,
        DateTimeOffset? capturedAt = null)
    {
        ArgumentNullException.ThrowIfNull(connectors);
        var ports = new List<BackPanelPort>();
        var usedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int excludedInternal = 0, unidentified = 0;
        foreach (var connector in connectors)
        {
            ArgumentNullException.ThrowIfNull(connector);
            // A null designator becomes "", which IsUnspecified then counts as unidentified.
            var external = connector.ExternalReference?.Trim() ?? "";
            // The absent check runs first, so "N/A" counts as internal rather than unidentified.
            if (IsAbsent(external))
            {
                excludedInternal++;
                continue;
            }
            if (IsUnspecified(external))
            {
                unidentified++;
                continue;
            }

            var types = (connector.ConnectorTypes ?? []).ToArray() ?? Array.Empty<ushort>();
            var (kind, certain) = Classify(connector.PortType, types, external);
            // The Tag is preferred for the id; the external designator is used when the Tag is
            // blank.
            var baseId = string.IsNullOrWhiteSpace(connector.Tag) ? external : connector.Tag.Trim();
            var id = baseId; int suffix = 2;
            // Ids are compared case-insensitively. Example: tags "USB1", "USB1" and "usb1" give
            // "USB1", then "USB1 #2", then "usb1 #3", because "usb1 #2" collides with "USB1 #2".
            // The suffix restarts at 2 for each row.
            while (!usedIds.Add(id)) { id = $"{baseId} #{suffix}"; suffix++; }
            ports.Add(new BackPanelPort(
                id,
                external,
                kind,
                connector.PortType,
                types,
                connector.InternalReference?.Trim() ?? "",
                external,
                connector.Name?.Trim() ?? "",
                connector.Description?.Trim() ?? "",
                Placement(external),
                certain));
        }
        return new BackPanelSnapshot(capturedAt ?? DateTimeOffset.UtcNow, ports.AsReadOnly())
        {
            ExcludedInternalCount = excludedInternal,
            UnidentifiedCount = unidentified
        };
    }

    /// <summary>
    /// Conflicting ConnectorType kinds, or a single kind that PortType rules out, give Unknown. A
    /// kind read from the label is accepted as certain only when PortType allows it and it matches
    /// the connector-type kind's family. Otherwise the PortType kind, or else the single
    /// connector-type kind, is returned as uncertain.
    /// </summary>
    static (BackPanelPortKind Kind, bool Certain) Classify(
        ushort? portType, IReadOnlyList<ushort> types, string label)
    {
        var fallback = portType switch
        {
            >= 1 and <= 5 => BackPanelPortKind.Parallel,
            >= 6 and <= 9 or 32 or 33 => BackPanelPortKind.Serial,
            16 => BackPanelPortKind.Usb,
            17 => BackPanelPortKind.FireWire,
            29 => BackPanelPortKind.Audio,
            31 => BackPanelPortKind.Ethernet,
            _ => BackPanelPortKind.Unknown
        };
        var kinds = types.Select(type => type switch
        {
            25 => BackPanelPortKind.Serial,
            53 => BackPanelPortKind.Usb,
            54 => BackPanelPortKind.FireWire,
            61 => BackPanelPortKind.Ps2,
            >= 66 and <= 70 => BackPanelPortKind.Parallel,
            39 => BackPanelPortKind.Ethernet,
            97 => BackPanelPortKind.Audio,
            _ => BackPanelPortKind.Unknown
        }).Where(kind => kind != BackPanelPortKind.Unknown).Distinct().ToArray();
        // Example: ConnectorType [53, 61] maps to both Usb and Ps2, so the port becomes Unknown
        // and uncertain.
        if (kinds.Length > 1 || (kinds.Length == 1 && !Compatible(portType, kinds[0])))
            return (BackPanelPortKind.Unknown, false);
        // Example: PortType 16, ConnectorType [53] and label "USB 3.2 Type-C" give kinds [Usb].
        // The label gives UsbC, which PortType 16 allows and which shares Usb's family, so the
        // result is (UsbC, true).
        var described = DescribedKind(label);
        if (described != BackPanelPortKind.Unknown && Compatible(portType, described) &&
            (kinds.Length == 0 || SameFamily(kinds[0], described)))
            return (described, true);
        // When neither source gives a kind, FirstOrDefault on the empty array returns the enum's
        // default value.
        return (fallback != BackPanelPortKind.Unknown ? fallback : kinds.FirstOrDefault(), false);
    }

    /// <summary>
    /// A missing or zero PortType places no limit on the kind. Any code not listed here rejects
    /// every kind, so a label-derived kind can then never be certain.
    /// </summary>
    static bool Compatible(ushort? portType, BackPanelPortKind kind) => portType switch
    {
        null or 0 => true,
        6 or 7 or 8 or 9 or 32 or 33 => kind == BackPanelPortKind.Serial,
        1 or 2 or 3 or 4 or 5 => kind == BackPanelPortKind.Parallel,
        13 or 14 => kind == BackPanelPortKind.Ps2,
        16 => Usb(kind),
        17 => kind == BackPanelPortKind.FireWire,
        28 => kind is BackPanelPortKind.Hdmi or BackPanelPortKind.DisplayPort or
            BackPanelPortKind.Dvi or BackPanelPortKind.Vga,
        29 => Audio(kind),
        31 => kind == BackPanelPortKind.Ethernet,
        _ => false
    };

    /// <summary>
    /// This lets a generic Usb or Audio kind from connector types agree with a more specific kind
    /// read from the label.
    /// </summary>
    static bool SameFamily(BackPanelPortKind left, BackPanelPortKind right) =>
        left == right || (Usb(left) && Usb(right)) || (Audio(left) && Audio(right));
    static bool Usb(BackPanelPortKind kind) => kind is BackPanelPortKind.Usb
        or BackPanelPortKind.UsbA or BackPanelPortKind.UsbC;
    static bool Audio(BackPanelPortKind kind) => kind is BackPanelPortKind.Audio
        or BackPanelPortKind.Microphone or BackPanelPortKind.LineIn or
        BackPanelPortKind.LineOut or BackPanelPortKind.Headphone or
        BackPanelPortKind.Speaker or BackPanelPortKind.Spdif;

    /// <summary>
    /// Matching ignores case and uses invariant culture, so labels in any capitalization match.
    /// </summary>
    static bool Has(string label, string pattern) =>
        Regex.IsMatch(label, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The first matching pattern wins, so order matters. USB-C is tested before USB-A and generic
    /// USB, which means "USB-C / DP" yields UsbC rather than DisplayPort.
    /// </summary>
    static BackPanelPortKind DescribedKind(string label)
    {
        if (Has(label, @"\bUSB(?:\s*\d(?:[.\s]\d)*)?\s*[-_]?\s*(?:TYPE\s*[-_]?\s*)?C\b|\bTYPE\s*[-_]?\s*C\s+USB\b")) return BackPanelPortKind.UsbC;
        if (Has(label, @"\bUSB(?:\s*\d(?:[.\s]\d)*)?\s*[-_]?\s*(?:TYPE\s*[-_]?\s*)?A\b|\bTYPE\s*[-_]?\s*A\s+USB\b")) return BackPanelPortKind.UsbA;
        // Matches "USB" or "USB3" as a word start but not longer words such as "USBX".
        if (Has(label, @"\bUSB(?:\d|\b)")) return BackPanelPortKind.Usb;
        if (Has(label, @"\bHDMI\b")) return BackPanelPortKind.Hdmi;
        // Matches "DisplayPort", "Display Port", "DP" or "DP1" as whole tokens.
        if (Has(label, @"\bDISPLAY\s*PORT\b|\bDP(?:\s*\d+)?\b")) return BackPanelPortKind.DisplayPort;
        if (Has(label, @"\bDVI(?:\b|[-_])")) return BackPanelPortKind.Dvi;
        if (Has(label, @"\bVGA\b")) return BackPanelPortKind.Vga;
        if (Has(label, @"\bPS\s*[/_-]?\s*2\b")) return BackPanelPortKind.Ps2;
        if (Has(label, @"\bRS\s*[-_]?\s*232\b|\bCOM(?:\s*\d+)?\b|\bSERIAL\b")) return BackPanelPortKind.Serial;
        if (Has(label, @"\bLPT(?:\s*\d+)?\b|\bPARALLEL\b")) return BackPanelPortKind.Parallel;
        if (Has(label, @"\bRJ\s*[-_]?\s*45\b|\bETHERNET\b|\bLAN(?:\s*\d+)?\b")) return BackPanelPortKind.Ethernet;
        if (Has(label, @"\bS\s*/?\s*PDIF\b|\bTOSLINK\b")) return BackPanelPortKind.Spdif;
        if (Has(label, @"\bMIC(?:ROPHONE)?\b")) return BackPanelPortKind.Microphone;
        if (Has(label, @"\bLINE\s*[-_]?\s*IN\b")) return BackPanelPortKind.LineIn;
        if (Has(label, @"\bLINE\s*[-_]?\s*OUT\b")) return BackPanelPortKind.LineOut;
        if (Has(label, @"\bHEAD\s*PHONES?\b")) return BackPanelPortKind.Headphone;
        if (Has(label, @"\bSPEAKERS?\b|\bSPK\b")) return BackPanelPortKind.Speaker;
        if (Has(label, @"\bAUDIO\b")) return BackPanelPortKind.Audio;
        if (Has(label, @"\bFIRE\s*WIRE\b|\bIEEE\s*1394\b")) return BackPanelPortKind.FireWire;
        return BackPanelPortKind.Unknown;
    }
    /// <summary>
    /// Exactly one of rear, front or side must match. For example, "Front Left USB" matches both
    /// front and side, so its placement is Unknown. German words for these positions are also
    /// recognised.
    /// </summary>
    static BackPanelPlacement Placement(string label)
    {
        bool rear = Has(label, @"\bREAR\b|\bBACK\s*(?:PANEL|I/?O)\b|\bRÜCKSEITE\b");
        bool front = Has(label, @"\bFRONT\b|\bVORDERSEITE\b");
        bool side = Has(label, @"\bSIDE\b|\bLEFT\b|\bRIGHT\b|\bSEITLICH\b");
        int count = (rear ? 1 : 0) + (front ? 1 : 0) + (side ? 1 : 0);
        if (count != 1) return BackPanelPlacement.Unknown;
        return rear ? BackPanelPlacement.Rear : front ? BackPanelPlacement.Front : BackPanelPlacement.Side;
    }
    /// <summary>
    /// The pattern is anchored, so the whole trimmed designator must be one of these phrases.
    /// </summary>
    static bool IsAbsent(string label) => Has(label,
        @"^(?:NONE|N/?A|NOT\s*APPLICABLE|NO\s*EXTERNAL\s*(?:CONNECTION|CONNECTOR|PORT))$");
    /// <summary>
    /// Blank text or an entire string equal to a known firmware placeholder marks the row as
    /// unidentified.
    /// </summary>
    static bool IsUnspecified(string label) => string.IsNullOrWhiteSpace(label) || Has(label,
        @"^(?:UNKNOWN|UNSPECIFIED|NOT\s*SPECIFIED|TO\s*BE\s*FILLED\s*BY\s*O[.]?E[.]?M[.]?|DEFAULT\s*STRING)$");
    /// <summary>
    /// Null and other values become invariant-culture strings, trimmed, with "" when there is
    /// nothing to show.
    /// </summary>
    static string Text(object? value) => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// Text that is not a whole number from 0 to 65535 yields null.
    /// </summary>
    static ushort? Number(object? value) => ushort.TryParse(Text(value),
        NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;
    /// <summary>
    /// A value that is not an array, including null, yields an empty list. Array elements that do
    /// not parse are dropped without an error.
    /// </summary>
    static IReadOnlyList<ushort> Numbers(object? value) => value is not Array array
        ? Array.Empty<ushort>()
        : array.Cast<object>().Select(Number).Where(number => number is not null).Select(number => number!.Value).ToArray();

    /// <summary>
    /// Tries an exact name first, then a case-insensitive scan where the first match wins. The
    /// value must be a JSON object.
    /// </summary>
    static bool Property(JsonElement value, string name, out JsonElement property)
    {
        if (value.TryGetProperty(name, out property)) return true;
        foreach (var item in value.EnumerateObject())
            if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            { property = item.Value; return true; }
        property = default; return false;
    }
    /// <summary>
    /// A missing or null property yields "", and a string is trimmed. Any other JSON kind throws,
    /// so a corrupt saved report fails loudly.
    /// </summary>
    static string JsonText(JsonElement value, string name) =>
        !Property(value, name, out var property) || property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        ? "" : property.ValueKind == JsonValueKind.String ? property.GetString()?.Trim() ?? ""
        : throw new InvalidDataException("Invalid saved firmware property: " + name);
    /// <summary>
    /// Only JSON numbers that fit in a ushort are accepted; for example, 70000 or 1.5 throws.
    /// </summary>
    static ushort? JsonNumber(JsonElement value, string name) =>
        !Property(value, name, out var property) || property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
        ? null : property.ValueKind == JsonValueKind.Number && property.TryGetUInt16(out var number) ? number
        : throw new InvalidDataException("Invalid saved firmware property: " + name);
    /// <summary>
    /// One bad element rejects the whole property rather than being skipped.
    /// </summary>
    static IReadOnlyList<ushort> JsonNumbers(JsonElement value, string name)
    {
        if (!Property(value, name, out var property) ||
            property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return Array.Empty<ushort>();
        if (property.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Invalid saved firmware property: " + name);
        var result = new List<ushort>();
        foreach (var element in property.EnumerateArray())
            if (element.ValueKind != JsonValueKind.Number || !element.TryGetUInt16(out var number))
                throw new InvalidDataException("Invalid saved firmware property: " + name);
            else result.Add(number);
        return result.AsReadOnly();
    }
    /// <summary>
    /// Uses only the first Win32_BaseBoard entry. It joins Manufacturer and Product with a space,
    /// skips blank parts, and returns null when both are blank.
    /// </summary>
    static string? Board(JsonElement classes)
    {
        if (!Property(classes, "Win32_BaseBoard", out var boards) || boards.ValueKind != JsonValueKind.Array)
            return null;
        var first = boards.EnumerateArray().FirstOrDefault();
        if (first.ValueKind != JsonValueKind.Object) return null;
        string label = string.Join(" ", new[] { JsonText(first, "Manufacturer"), JsonText(first, "Product") }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        return label.Length == 0 ? null : label;
    }
    /// <summary>
    /// Returns null when there is no stored snapshot and no inventory snapshot with either
    /// connector rows or a recorded connector error.
    /// </summary>
    public static BackPanelSnapshot? FromReport(InformationReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (report.BackPanel is { } stored)
        {
            // A stored snapshot that breaks the invariants throws here before it is returned.
            stored.Validate();
            if (!string.IsNullOrWhiteSpace(stored.BoardLabel))
                return stored;
            // The first inventory snapshot that has an object-valued Classes supplies the label,
            // even when Board finds none and returns null.
            foreach (var snapshot in report.Snapshots.Where(value =>
                         value.Id.Equals("inventory", StringComparison.OrdinalIgnoreCase)))
                if (snapshot.Data is { ValueKind: JsonValueKind.Object } data
                    && Property(data, "Classes", out var classes)
                    && classes.ValueKind == JsonValueKind.Object)
                    return stored with { BoardLabel = Board(classes) };
            return stored;
        }
        foreach (var snapshot in report.Snapshots.Where(value =>
                     value.Id.Equals("inventory", StringComparison.OrdinalIgnoreCase)))
            if (snapshot.Data is { ValueKind: JsonValueKind.Object } data
                && Property(data, "Classes", out var classes)
                && classes.ValueKind == JsonValueKind.Object)
            {
                string? board = Board(classes);
                if (Property(classes, "Win32_PortConnector", out var rows))
                {
                    // Connector data that is present but has the wrong shape throws rather than
                    // being ignored.
                    if (rows.ValueKind != JsonValueKind.Array)
                        throw new InvalidDataException("Invalid saved Win32_PortConnector inventory.");
                    var connectors = new List<BackPanelConnector>();
                    foreach (var row in rows.EnumerateArray())
                    {
                        if (row.ValueKind != JsonValueKind.Object)
                            throw new InvalidDataException("Invalid saved Win32_PortConnector record.");
                        connectors.Add(new BackPanelConnector(JsonText(row, "Tag"),
                            JsonText(row, "ExternalReferenceDesignator"),
                            JsonText(row, "InternalReferenceDesignator"),
                            JsonNumber(row, "PortType"), JsonNumbers(row, "ConnectorType"),
                            JsonText(row, "Name"), JsonText(row, "Description")));
                    }
                    // The capture time comes from when the inventory snapshot started, not from
                    // the current time.
                    return FromConnectors(connectors, snapshot.StartedAt) with
                    { Source = "RENDAREN.Inventory / Win32_PortConnector", BoardLabel = board };
                }
                // Without connector rows, a recorded Win32_PortConnector error becomes an empty
                // snapshot. The error text is the JSON string value, or the raw JSON text for
                // other kinds.
                if (Property(data, "Errors", out var errors) && errors.ValueKind == JsonValueKind.Object
                    && Property(errors, "Win32_PortConnector", out var error))
                    return new BackPanelSnapshot(snapshot.StartedAt, [], error.ToString())
                    { Source = "RENDAREN.Inventory / Win32_PortConnector", BoardLabel = board };
            }
        // An inventory snapshot with neither rows nor an error lets the loop move on to later
        // ones.
        return null;
    }
    /// <summary>
    /// Checks the invariants FromConnectors produces: non-blank ids that are unique ignoring case,
    /// non-null strings and lists, defined enum values and non-negative counts.
    /// </summary>
    public void Validate()
    {
        if (Ports is null || Source is null || ExcludedInternalCount < 0 || UnidentifiedCount < 0 ||
            Ports.Any(port => port is null || string.IsNullOrWhiteSpace(port.Id) ||
                string.IsNullOrWhiteSpace(port.Label) || port.ConnectorTypes is null ||
                port.InternalReference is null || string.IsNullOrWhiteSpace(port.ExternalReference) ||
                port.Name is null || port.Description is null ||
                !Enum.IsDefined(port.Kind) || !Enum.IsDefined(port.Placement)) ||
            Ports.Select(port => port.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != Ports.Count)
            throw new InvalidDataException("Invalid saved physical connector inventory.");
    }
}
