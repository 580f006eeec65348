/*
 * Turns external-tool diagnostic data into a localized, typed DataTable and hands it to a result
 * table view. Present derives one table column per diagnostic column, with captions from Label and
 * format hints by value kind. It converts every record value through DisplayValue, or through
 * ServiceRights for service permission rights, and stores the record subject in an extra
 * "__context" column. PresentProperties first pivots records into property/value pairs and then
 * calls Present. German text is used whenever the current UI culture's two-letter name is "de",
 * and this is checked on every call.
 */
using System.Data;
using System.Globalization;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;

namespace RENDAREN.SDK;

/// <summary>Canonical external-tool diagnostics rendered in the platform's adaptive result table.</summary>
public static class RendarenDiagnosticResults
{
    /// <summary>
    /// Flattens records into one row per column value, so two records with three values each give
    /// six rows. Those rows are labelled "1 · PID", "2 · PID" and so on, and the number prefix is
    /// added only when there is more than one record.
    /// </summary>
    public static void PresentProperties(RendarenResultTable view, DiagnosticData data)
    {
        var german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        var columns = new[]
        {
            new DiagnosticColumn("property", german ? "Eigenschaft" : "Property", DiagnosticValueKind.Text),
            new DiagnosticColumn("value", german ? "Wert" : "Value", DiagnosticValueKind.Text)
        };
        // Rows follow the order of data.Columns, and a record key with no matching column is
        // dropped. Values pass through DisplayValue and become current-culture strings, so both
        // new columns can be Text.
        var records = data.Records.SelectMany((record, index) => data.Columns
            .Where(column => record.Values.ContainsKey(column.Id))
            .Select(column => new DiagnosticRecord(new Dictionary<string, object?>
            {
                ["property"] = (data.Records.Count > 1 ? $"{index + 1} · " : "") + Label(column.Id, column.Name),
                ["value"] = Convert.ToString(DisplayValue(column.Id, record.Values[column.Id], data.Feature), CultureInfo.CurrentCulture) ?? ""
            }, record.Subject))).ToArray();
        // Keeps every other field of the record (coverage, source, raw output) and swaps only
        // Columns and Records. The "property" and "value" keys match none of Present's special
        // fields, so the already converted strings are not transformed again.
        Present(view, data with { Columns = columns, Records = records });
    }

    /// <summary>
    /// An unknown feature falls back to a generic title, "handle" and "open-objects" share one
    /// title, and "Threads" is the same in both languages.
    /// </summary>
    public static string FeatureTitle(string feature)
    {
        var german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        return feature switch
        {
            "loaded-modules" => german ? "Geladene Module" : "Loaded modules",
            "process-threads" => "Threads",
            "process-memory" => german ? "Speicherbereiche" : "Memory regions",
            "handle" or "open-objects" => german ? "Offene Objekte" : "Open objects",
            "dbgviewcli" => german ? "Debugmeldungen" : "Debug messages",
            "cpu-features" => german ? "CPU-Fähigkeiten und Prozessorzuordnung" : "CPU features and processor affinity",
            "named-pipes" => german ? "Lokale IPC-Endpunkte" : "Local IPC endpoints",
            "system-memory" => german ? "Speicherbelegung" : "Memory usage",
            "file-streams" => german ? "Dateiströme" : "File streams",
            "file-hardlinks" => german ? "Weitere Dateipfade" : "Hard links",
            "sigcheck" => german ? "Dateisignatur und Metadaten" : "File signature and metadata",
            "pending-file-operations" => german ? "Ausstehende Dateioperationen" : "Pending file operations",
            "service-permissions" => german ? "Dienstberechtigungen" : "Service permissions",
            "startup-mechanisms" => german ? "Autostartmechanismen" : "Startup mechanisms",
            "registry-history" => german ? "Registry-Verlauf" : "Registry history",
            "tcp-latency" => german ? "TCP-Verbindungslatenz" : "TCP connect latency",
            _ => german ? "Diagnoseergebnisse" : "Diagnostic results"
        };
    }

    /// <summary>
    /// Any unrecognized coverage value, including null, yields the "Unavailable" text.
    /// </summary>
    public static string CoverageLabel(string coverage) => coverage switch
    {
        "captured" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Erfasst" : "Captured",
        "partial" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Teilweise erfasst" : "Partial capture",
        "failed" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Erfassung fehlgeschlagen" : "Capture failed",
        "unsupported-format" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Ausgabeformat nicht unterstützt" : "Unsupported source format",
        "invalid-format" => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Unvollständige oder ungültige Ausgabe" : "Incomplete or invalid source output",
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Nicht verfügbar" : "Unavailable"
    };

    public static void Present(RendarenResultTable view, DiagnosticData data)
    {
        // The notice is cleared for a full capture and otherwise shows the coverage label.
        view.Notice = data.Coverage == "captured" ? "" : CoverageLabel(data.Coverage);
        var table = new DataTable(data.Feature);
        foreach (var column in data.Columns)
        {
            // Integer and Byte both become long, and any kind not listed is stored as string.
            var clrType = column.Kind switch
            {
                DiagnosticValueKind.Integer or DiagnosticValueKind.Byte => typeof(long),
                DiagnosticValueKind.Ratio => typeof(double),
                DiagnosticValueKind.Boolean => typeof(bool),
                DiagnosticValueKind.Timestamp => typeof(DateTimeOffset),
                _ => typeof(string)
            };
            // The diagnostic column Id becomes the DataColumn name, and record keys are matched
            // against it further down. A duplicate Id makes DataColumnCollection.Add throw.
            var dataColumn = table.Columns.Add(column.Id, clrType);
            // For file streams the "name" column holds stream names, so it gets its own caption
            // instead of Label's "Name / path".
            dataColumn.Caption = data.Feature == "file-streams" && column.Id == "name"
                ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Datenstrom" : "Stream"
                : Label(column.Id, column.Name);
            // These format strings go into ExtendedProperties only as hints for the view. Byte
            // columns use "N0", so 1234567 is grouped as "1,234,567" in English, while Integer
            // uses "0" with no grouping.
            if (clrType == typeof(long))
                dataColumn.ExtendedProperties["format"] = column.Kind == DiagnosticValueKind.Byte ? "N0" : "0";
            if (clrType == typeof(double))
                dataColumn.ExtendedProperties["format"] = "N3";
            if (clrType == typeof(DateTimeOffset))
                dataColumn.ExtendedProperties["format"] = "yyyy-MM-dd HH:mm:ss.fff";
        }
        // Added after the diagnostic columns, so it sits last and holds each record's subject
        // object.
        table.Columns.Add("__context", typeof(object));

        foreach (var record in data.Records)
        {
            var row = table.NewRow();
            // Keys with no column are skipped, and columns a record lacks stay DBNull in the new
            // row.
            foreach (var (key, value) in record.Values)
                if (table.Columns.Contains(key))
                    row[key] = data.Feature == "service-permissions" && key == "rights"
                        ? ServiceRights(value as string ?? "")
                        : DisplayValue(key, value, data.Feature) ?? DBNull.Value;
            row["__context"] = (object?)record.Subject ?? DBNull.Value;
            table.Rows.Add(row);
        }
        // The second argument is a text block: source, version, capture time in round-trip "O"
        // format and coverage, then a blank line, the raw tool output and the error.
        view.SetRecords(table, $"{data.Source} · {data.Version} · {data.CapturedAtUtc:O} · {data.Coverage}{Environment.NewLine}{Environment.NewLine}{data.RawOutput}{Environment.NewLine}{data.Error}");
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "PID" or "Name" return the fallback instead of a
    /// fixed caption.
    /// </summary>
    public static string Label(string key, string fallback)
    {
        var german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        return key switch
        {
            "pid" or "processid" => "PID",
            "sequence" or "index" => german ? "Nr." : "No.",
            "tid" => "TID",
            "name" => german ? "Name / Pfad" : "Name / path",
            "path" => german ? "Dateipfad" : "File path",
            "process" or "processname" => german ? "Prozess" : "Process",
            "type" => german ? "Typ" : "Type",
            "verified" => german ? "Signaturstatus" : "Signature status",
            "publisher" => german ? "Herausgeber" : "Publisher",
            "company" => german ? "Unternehmen" : "Company",
            "description" => german ? "Beschreibung" : "Description",
            "feature" => german ? "Funktion" : "Feature",
            "supported" => german ? "Unterstützt" : "Supported",
            "size" => german ? "Größe (Bytes)" : "Size (bytes)",
            "source" => german ? "Quelle" : "Source",
            "destination" => german ? "Ziel" : "Destination",
            "operation" => german ? "Vorgang" : "Operation",
            "text" or "message" => german ? "Meldung" : "Message",
            "timestamp" or "time" => german ? "Zeitpunkt" : "Time",
            "elapsed" => german ? "Vergangen (ms)" : "Elapsed (ms)",
            "version" => "Version",
            "baseaddress" => german ? "Basisadresse" : "Base address",
            "startaddress" => german ? "Startadresse" : "Start address",
            "state" => german ? "Zustand" : "State",
            "protection" => german ? "Speicherschutz" : "Memory protection",
            "category" => german ? "Kategorie" : "Category",
            "scope" => german ? "Bereich" : "Scope",
            "instances" => german ? "Aktive Instanzen" : "Active instances",
            "maxinstances" => german ? "Maximale Instanzen" : "Maximum instances",
            "logicalprocessors" => german ? "Logische Prozessoren" : "Logical processors",
            "logicalcount" => german ? "Prozessoranzahl" : "Processor count",
            "rights" => german ? "Berechtigungen" : "Permissions",
            "access" => german ? "Zugriffsregel" : "Access rule",
            "inheritance" => german ? "Vererbung" : "Inheritance",
            "registryvalue" => german ? "Registry-Wert" : "Registry value",
            "location" => german ? "Registrierungsort" : "Registration location",
            "profile" => german ? "Benutzerprofil" : "User profile",
            "priority" => german ? "Priorität" : "Priority",
            "accountname" => german ? "Konto / Gruppe" : "Account / group",
            "cputime" => german ? "CPU-Zeit (ms)" : "CPU time (ms)",
            _ => fallback
        };
    }

    /// <summary>
    /// Checks run in order and the first match wins. Timestamps are turned into local time for
    /// every field, and further down only string values may be rewritten.
    /// </summary>
    private static object? DisplayValue(string field, object? value, string feature)
    {
        if (value is DateTimeOffset timestamp) return timestamp.ToLocalTime();
        var german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        // Signature status is translated only in German, case-insensitively; an unknown status is
        // returned as given.
        if (feature == "sigcheck" && field == "verified" && value is string raw && german)
            return raw.ToLowerInvariant() switch
            {
                "signed" => "Signiert",
                "unsigned" => "Nicht signiert",
                "unable to verify" => "Nicht verifiziert",
                _ => raw
            };
        // Applies in both languages. "::$DATA" becomes the default-stream text, and ":notes:$DATA"
        // becomes "notes" because [1..^6] drops the leading colon and the six-character ":$DATA"
        // suffix.
        if (feature == "file-streams" && field == "name" && value is string streamName)
        {
            if (streamName == "::$DATA")
                return german ? "Standard-Datenstrom" : "Default data stream";
            if (streamName.StartsWith(':') && streamName.EndsWith(":$DATA", StringComparison.Ordinal))
                return streamName[1..^6];
            return streamName;
        }
        if (feature == "process-memory" && field == "protection" && value is string protection)
            return MemoryProtection(protection, german);
        // From here on only German string values can change.
        if (value is not string raw_ || CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "de") return value;
        // Only these fields are translated, so equal words in other fields, such as a process name
        // "private", stay as they are.
        if (field is not ("category" or "scope" or "state" or "type" or "operation" or "access")) return value;
        // Matching is case-sensitive, and any value not listed passes through unchanged.
        return raw_ switch
        {
            "physical-total" => "Physischer Speicher gesamt",
            "physical-available" => "Physischer Speicher verfügbar",
            "system-cache" => "Systemcache",
            "kernel-paged" => "Auslagerbarer Kernelpool",
            "kernel-nonpaged" => "Nicht auslagerbarer Kernelpool",
            "commit-total" => "Zugesicherter Speicher",
            "commit-limit" => "Zusicherungslimit",
            "commit-peak" => "Maximaler zugesicherter Speicher",
            "physical" => "Physisch",
            "kernel" => "Kernel",
            "commit" => "Zusicherung",
            "committed" => "Zugesichert",
            "reserved" => "Reserviert",
            "image" => "Programmabbild",
            "mapped" => "Dateizuordnung",
            "private" => "Privat",
            "delete" => "Löschen",
            "rename" => "Umbenennen / Verschieben",
            "incomplete" => "Unvollständig",
            "AccessAllowed" => "Zulassen",
            "AccessDenied" => "Verweigern",
            "SetValue" => "Wert setzen",
            "CreateKey" => "Schlüssel anlegen",
            "DeleteKey" => "Schlüssel löschen",
            "DeleteValue" => "Wert löschen",
            "RenameKey" => "Schlüssel umbenennen",
            "RenameValue" => "Wert umbenennen",
            "Running" => "Läuft",
            "Wait" => "Wartet",
            "Ready" => "Bereit",
            "Terminated" => "Beendet",
            _ => raw_
        };
    }

    /// <summary>
    /// Renders a hex protection mask as readable text, returning the input unchanged when it cannot
    /// be parsed.
    /// </summary>
    private static string MemoryProtection(string raw, bool german)
    {
        // The lowercase "0x" prefix is required, so "0X40" or plain "40" are returned as given.
        if (!raw.StartsWith("0x", StringComparison.Ordinal) ||
            !uint.TryParse(raw.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var protection))
            return raw;
        // The low byte must equal exactly one listed value, so a combined byte such as 0x06 is
        // shown as "0x6".
        var primary = (protection & 0xFF) switch
        {
            0x00 => german ? "Nicht festgelegt" : "Not set",
            0x01 => german ? "Kein Zugriff" : "No access",
            0x02 => german ? "Lesen" : "Read",
            0x04 => german ? "Lesen / Schreiben" : "Read / write",
            0x08 => german ? "Kopie beim Schreiben" : "Copy on write",
            0x10 => german ? "Ausführen" : "Execute",
            0x20 => german ? "Ausführen / Lesen" : "Execute / read",
            0x40 => german ? "Ausführen / Lesen / Schreiben" : "Execute / read / write",
            0x80 => german ? "Ausführen / Kopie beim Schreiben" : "Execute / copy on write",
            _ => $"0x{protection & 0xFF:X}"
        };
        var result = primary;
        // Bits 0x100, 0x200 and 0x400 each add a suffix to the low-byte text.
        if ((protection & 0x100) != 0) result += german ? " · Schutzseite" : " · guard";
        if ((protection & 0x200) != 0) result += german ? " · ohne Cache" : " · no cache";
        if ((protection & 0x400) != 0) result += " · write-combine";
        // Bits above 0x7FF are shown raw. For 0x40000104 this gives "Read / write · guard ·
        // 0x40000000".
        var enhanced = protection & ~0xFFu & ~0x700u;
        return enhanced == 0 ? result : $"{result} · 0x{enhanced:X}";
    }

    /// <summary>
    /// Lists the names of the service access bits set in a hex mask, and returns any other input
    /// unchanged.
    /// </summary>
    private static string ServiceRights(string raw)
    {
        if (!raw.StartsWith("0x", StringComparison.Ordinal) ||
            !uint.TryParse(raw.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var mask))
            return raw;

        var german = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
        (uint Value, string En, string De)[] definitions =
        [
            (0x0001, "Read configuration", "Konfiguration lesen"),
            (0x0002, "Change configuration", "Konfiguration ändern"),
            (0x0004, "Read status", "Status lesen"),
            (0x0008, "Enumerate dependents", "Abhängige Dienste auflisten"),
            (0x0010, "Start", "Starten"),
            (0x0020, "Stop", "Beenden"),
            (0x0040, "Pause / continue", "Anhalten / Fortsetzen"),
            (0x0080, "Interrogate", "Status anfordern"),
            (0x0100, "Custom controls", "Benutzerdefinierte Befehle"),
            (0x00010000, "Delete", "Löschen"),
            (0x00020000, "Read permissions", "Berechtigungen lesen"),
            (0x00040000, "Change permissions", "Berechtigungen ändern"),
            (0x00080000, "Take ownership", "Besitz übernehmen"),
            (0x10000000, "Generic all", "Vollzugriff (generisch)"),
            (0x20000000, "Generic execute", "Ausführen (generisch)"),
            (0x40000000, "Generic write", "Schreiben (generisch)"),
            (0x80000000, "Generic read", "Lesen (generisch)")
        ];
        // Each matched bit is cleared from the mask, so only unknown bits remain after the loop.
        // For 0x00020015 the result is "Read configuration, Read status, Start, Read permissions".
        var values = new List<string>();
        foreach (var (value, en, de) in definitions)
        {
            if ((mask & value) == 0) continue;
            values.Add(german ? de : en);
            mask &= ~value;
        }
        // Bits matching no entry are appended as eight hex digits, so 0x00020200 gives "Read
        // permissions, 0x00000200".
        if (mask != 0) values.Add($"0x{mask:X8}");
        // A zero mask gives an en dash instead of an empty string.
        return values.Count == 0 ? "–" : string.Join(", ", values);
    }
}
