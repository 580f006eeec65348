/*
 * Turns a registry-integrity finding into a registry key and value name, then searches the Sysmon
 * operational log for recent registry events that touched that target. ForFinding builds and
 * checks the Query, and CaptureAsync throws if it gets none. Read then walks the log newest first
 * and passes each record's XML to ParseEventXml, which keeps only events whose normalized target
 * matches. The matches become one Result with a summary, detail text and table rows. The numeric
 * status is 0 when captured, 1 when partial, 2 when the log is missing, 3 when access is denied
 * and 4 when reading fails.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;
using RENDAREN.ExternalTools;

namespace RENDAREN.Admin;

/// <summary>Read-only Sysmon file/value evidence for one registry finding.</summary>
internal static class SysmonRegistryEvidence
{
    /// <summary>
    /// Serves both as the log name to open and as the Channel value each event's XML must carry.
    /// </summary>
    internal const string Channel = "Microsoft-Windows-Sysmon/Operational";
    private const string Provider = "Microsoft-Windows-Sysmon";
    private static readonly TimeSpan TimeLimit = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Read scans at most 1500 records and stops after 25 matches; ParseEventXml rejects event XML
    /// longer than 1,048,576 characters.
    /// </summary>
    private const int MaxRecords = 1500, MaxMatches = 25, MaxXmlCharacters = 1_048_576;

    internal sealed record Query(string RegistryKey, string ValueName)
    {
        /// <summary>
        /// For key "HKLM\SOFTWARE\X" and value "Debugger" this gives "HKLM\SOFTWARE\X\Debugger",
        /// which is compared with a normalized TargetObject or NewName.
        /// </summary>
        internal string FullValuePath => RegistryKey + "\\" + ValueName;
    }
    internal sealed record Observation(int EventId, DateTimeOffset RecordedAt, long RecordId,
        string Target, string Image, string ProcessId, string ProcessGuid, string EventType);

    /// <summary>
    /// Returns null unless the finding is a registry-integrity finding in an alerting or error
    /// state, with one of the listed categories, a non-blank path, and a value name of at most 128
    /// characters with no slashes or control characters.
    /// </summary>
    internal static Query? ForFinding(Finding? finding)
    {
        if (finding?.RecipeId != "registry-integrity"
            || FindingStates.Key(finding.State) is not ("Notice" or "Warning" or "Critical" or "Error")) return null;
        var facts = finding.Facts; if (facts is null
            || !facts.TryGetValue("RegistryPath", out var path)
            || !facts.TryGetValue("ValueName", out var name)
            || string.IsNullOrWhiteSpace(path)
            || !facts.TryGetValue("Category", out var cat)
            || cat is not ("IfeoDebugger" or "WinlogonShell" or "WinlogonUserinit"
                or "CommandAutoRun" or "EnableLUA" or "SafeDllSearchMode"
                or "ConsentPromptBehaviorAdmin")
            || string.IsNullOrWhiteSpace(name) || name.Length > 128
            || name.Contains('\\') || name.Contains('/') || name.Any(char.IsControl)) return null;
        // After normalization the key must be 8 to 1024 characters and rooted at HKLM\ or HKU\, so
        // "HKEY_LOCAL_MACHINE\SOFTWARE\X" passes as "HKLM\SOFTWARE\X".
        var key = NormalizeRegistryPath(path);
        if (key.Length is < 8 or > 1024 || key.Any(char.IsControl)
            || (!key.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)
                && !key.StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase))) return null;
        return new Query(key, name.Trim());
    }

    internal static string NormalizeRegistryPath(string path)
    {
        // The provider-qualified prefix is removed before the bare "Registry::" so that no
        // "Microsoft.PowerShell.Core\" is left behind. Each replacement applies anywhere in the
        // string, not just at the start.
        var value = path.Trim()
            .Replace(@"Microsoft.PowerShell.Core\Registry::", "", StringComparison.OrdinalIgnoreCase)
            .Replace("Registry::", "", StringComparison.OrdinalIgnoreCase)
            .Replace(@"\REGISTRY\MACHINE\", @"HKLM\", StringComparison.OrdinalIgnoreCase)
            .Replace(@"\REGISTRY\USER\", @"HKU\", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_LOCAL_MACHINE", "HKLM", StringComparison.OrdinalIgnoreCase)
            .Replace("HKEY_USERS", "HKU", StringComparison.OrdinalIgnoreCase);
        // Handles PowerShell drive syntax by dropping the first colon, so "HKLM:\Software" becomes
        // "HKLM\Software".
        if (value.StartsWith(@"HKLM:\", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith(@"HKU:\", StringComparison.OrdinalIgnoreCase))
            value = value.Remove(value.IndexOf(':'), 1);
        // Trailing backslashes are trimmed so "HKLM\X\" and "HKLM\X" compare equal.
        return value.TrimEnd('\\');
    }

    internal static Observation? ParseEventXml(string xml, Query query)
    {
        // DTDs are prohibited, there is no resolver, and the size cap applies, so oversized or
        // DTD-bearing input makes Load throw rather than return null.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxXmlCharacters
        });
        var document = XDocument.Load(reader);
        var root = document.Root;
        // Elements are matched by local name, so the event schema namespace does not matter.
        if (root?.Name.LocalName != "Event") return null;
        var system = root.Elements().FirstOrDefault(e => e.Name.LocalName == "System");
        var provider = system?.Elements().FirstOrDefault(e => e.Name.LocalName == "Provider")
            ?.Attribute("Name")?.Value;
        var channel = system?.Elements().FirstOrDefault(e => e.Name.LocalName == "Channel")?.Value;
        if (!string.Equals(provider, Provider, StringComparison.Ordinal)
            || !string.Equals(channel, Channel, StringComparison.Ordinal)) return null;
        // NumberStyles.None rejects signs and surrounding whitespace, and only IDs 12, 13 and 14
        // are kept.
        if (!int.TryParse(system?.Elements().FirstOrDefault(e => e.Name.LocalName == "EventID")?.Value,
                NumberStyles.None, CultureInfo.InvariantCulture, out var eventId)
            || eventId is not (12 or 13 or 14)) return null;
        // A SystemTime without an offset is read as UTC; an unparseable time drops the event.
        if (!DateTimeOffset.TryParse(system?.Elements().FirstOrDefault(e => e.Name.LocalName == "TimeCreated")
            ?.Attribute("SystemTime")?.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var recorded)) return null;
        // A missing or unparseable record ID is not rejected and leaves the value at 0.
        long.TryParse(system?.Elements().FirstOrDefault(e => e.Name.LocalName == "EventRecordID")?.Value,
            NumberStyles.None, CultureInfo.InvariantCulture, out var recordId);
        var data = root.Elements().FirstOrDefault(e => e.Name.LocalName == "EventData");
        // The local function dereferences data without a check, but it is only called after the
        // null check below. An absent Data field yields "".
        string Field(string key) => data!.Elements().FirstOrDefault(e => e.Name.LocalName == "Data"
            && string.Equals(e.Attribute("Name")?.Value, key, StringComparison.Ordinal))?.Value ?? "";
        if (data is null) return null;
        var target = NormalizeRegistryPath(Field("TargetObject"));
        // An exact value path matches for any of the three IDs. The key itself matches only for
        // IDs 12 and 14, and a NewName equal to the value path or key matches only for ID 14.
        bool exactDestination = string.Equals(target, query.FullValuePath, StringComparison.OrdinalIgnoreCase);
        bool keyCreate = eventId is 12 or 14 && string.Equals(target, query.RegistryKey, StringComparison.OrdinalIgnoreCase);
        var rename = NormalizeRegistryPath(Field("NewName"));
        bool moveToward = eventId == 14
            && (string.Equals(rename, query.FullValuePath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(rename, query.RegistryKey, StringComparison.OrdinalIgnoreCase));
        if (!exactDestination && !keyCreate && !moveToward) return null;
        // Every field is stripped of control characters and capped before it goes into text or
        // table output.
        return new Observation(eventId, recorded, recordId, Clean(target, 1024),
            Clean(Field("Image"), 320), Clean(Field("ProcessId"), 24),
            Clean(Field("ProcessGuid"), 80), Clean(Field("EventType"), 48));
    }

    internal static Task<SysinternalsFindingEvidence.Result> CaptureAsync(
        Finding? finding, CancellationToken cancellationToken = default)
    {
        // An unsupported finding throws synchronously, before any task is started.
        var query = ForFinding(finding) ?? throw new InvalidOperationException("The finding does not identify a supported registry target.");
        // The blocking event-log read runs on the thread pool.
        return Task.Run(() => Read(query, cancellationToken), cancellationToken);
    }

    private static SysinternalsFindingEvidence.Result Read(Query query, CancellationToken cancellationToken)
    {
        // This single timestamp is used in every result, including the error results.
        var captured = DateTimeOffset.UtcNow;
        try
        {
            // The XPath pre-filters the provider, the IDs and the last 604800000 ms, which is 7
            // days. Reverse direction reads newest first, so the caps keep the most recent events.
            var logQuery = new EventLogQuery(Channel, PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-Sysmon'] and " +
                "(EventID=12 or EventID=13 or EventID=14) and TimeCreated[timediff(@SystemTime) <= 604800000]]]")
            {
                ReverseDirection = true,
                TolerateQueryErrors = false
            };
            using var reader = new EventLogReader(logQuery);
            var rows = new List<Observation>();
            int scanned = 0; bool incomplete = false;
            var stopwatch = Stopwatch.StartNew();
            // Cancellation throws out of this method because it is not caught below. The time
            // limit only marks the result as partial.
            while (scanned < MaxRecords && rows.Count < MaxMatches)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (stopwatch.Elapsed > TimeLimit) { incomplete = true; break; }
                using var record = reader.ReadEvent(); if (record is null) break;
                scanned++;
                var observation = ParseEventXml(record.ToXml(), query);
                if (observation is not null) rows.Add(observation);
            }
            // Reaching either cap counts as partial even when nothing was left, so exactly 25
            // matches is reported as partial.
            if (scanned == MaxRecords || rows.Count == MaxMatches) incomplete = true;
            // With no matches the summary says whether the search was cut short; otherwise it
            // reports the count and appends the partial note when needed.
            var summary = rows.Count == 0
                ? incomplete ? Strings.Sysmon_PartialNoMatch : Strings.Sysmon_NoMatch
                : string.Format(Strings.Sysmon_Matches, rows.Count);
            if (incomplete && rows.Count > 0) summary += " " + Strings.Sysmon_Partial;
            string detail = string.Join(Environment.NewLine + Environment.NewLine,
                rows.Select(item => string.Format(Strings.Sysmon_Event, item.RecordedAt.ToLocalTime().ToString("g"),
                    item.EventId, item.RecordId, item.EventType, item.Target, item.Image,
                    item.ProcessId, item.ProcessGuid)));
            // The status is 1 for partial and 0 for complete. Each table row also links to a
            // process-instance object keyed by ProcessGuid.
            return new SysinternalsFindingEvidence.Result("Sysmon", "Windows Event Log",
                captured, incomplete ? 1 : 0, summary, detail)
            {
                Data = new DiagnosticData("registry-history", "Windows Event Log / Sysmon", "",
                    captured, incomplete ? "partial" : "captured",
                    [new("time", "Time", DiagnosticValueKind.DateTime),
                        new("eventid", "Event ID", DiagnosticValueKind.Integer),
                        new("recordid", "Record ID", DiagnosticValueKind.Integer),
                        new("operation", "Operation", DiagnosticValueKind.Text),
                        new("destination", "Registry target", DiagnosticValueKind.Text),
                        new("path", "Process image", DiagnosticValueKind.Text),
                        new("pid", "PID", DiagnosticValueKind.Text)],
                    [.. rows.Select(item => new DiagnosticRecord(
                        new Dictionary<string, object?>
                        {
                            ["time"] = item.RecordedAt, ["eventid"] = (long)item.EventId,
                            ["recordid"] = item.RecordId, ["operation"] = item.EventType,
                            ["destination"] = item.Target, ["path"] = item.Image,
                            ["pid"] = item.ProcessId
                        },
                        new DiagnosticObject("process-instance", item.ProcessGuid, item.Image)))],
                    detail, "")
            };
        }
        catch (EventLogNotFoundException)
        { return new("Sysmon", "Windows Event Log", captured, 2, Strings.Sysmon_Unavailable, ""); }
        catch (UnauthorizedAccessException)
        { return new("Sysmon", "Windows Event Log", captured, 3, Strings.Sysmon_AccessDenied, ""); }
        catch (SecurityException)
        { return new("Sysmon", "Windows Event Log", captured, 3, Strings.Sysmon_AccessDenied, ""); }
        catch (EventLogException)
        { return new("Sysmon", "Windows Event Log", captured, 4, Strings.Sysmon_ReadError, ""); }
    }

    /// <summary>
    /// Control characters are removed before truncating, so "a\r\nb" with maximum 2 gives "ab".
    /// </summary>
    private static string Clean(string value, int maximum)
        => new(value.Where(ch => !char.IsControl(ch)).Take(maximum).ToArray());
}
