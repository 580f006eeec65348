using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;

namespace RENDAREN.Windows.Startup;

/// <summary>Boot delays Windows recorded per program (Diagnostics-Performance, event 101); <see cref="Error"/> says why
/// there are none to read.</summary>
public sealed record StartupPerformance(IReadOnlyList<StartupDelay> Delays, string? Error)
{
    private const string Log = "Microsoft-Windows-Diagnostics-Performance/Operational";

    public static StartupPerformance Read()
    {
        // Mono has no event log reader: the types are touched only in the method below, on Windows.
        return OperatingSystem.IsWindows() ? ReadLog() : new([], Strings.Startup_PerformanceUnavailable);
    }

    private static StartupPerformance ReadLog()
    {
        try { return new(ReadEvents(), null); }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException) { return new([], ex.Message); }
    }

    private static List<StartupDelay> ReadEvents()
    {
        var result = new List<StartupDelay>();
        using var reader = new EventLogReader(new EventLogQuery(Log, PathType.LogName, "*[System[EventID=101]]") { ReverseDirection = true });
        for (var record = reader.ReadEvent(); record is not null && result.Count < 1000; record = reader.ReadEvent())
        {
            using (record)
            {
                var data = XDocument.Parse(record.ToXml()).Descendants().Where(e => e.Name.LocalName == "Data")
                    .ToDictionary(e => (string?)e.Attribute("Name") ?? "", e => e.Value, StringComparer.OrdinalIgnoreCase);
                if (!data.TryGetValue("Name", out var name) || !long.TryParse(data.GetValueOrDefault("TotalTime"), out var total)) continue;
                result.Add(new(name, record.TimeCreated?.ToUniversalTime() ?? DateTime.MinValue, total,
                    long.TryParse(data.GetValueOrDefault("DegradationTime"), out var degradation) ? degradation : null, record.RecordId));
            }
        }
        return result;
    }

    /// <summary>The latest delay recorded for the entry's program, matched by file name.</summary>
    public StartupDelay? Match(StartupEntry entry) => entry.TargetPath is { Length: > 0 } target
        ? Delays.Where(d => string.Equals(Path.GetFileName(d.Path), Path.GetFileName(target), StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => d.StartedAtUtc).FirstOrDefault()
        : null;
}
