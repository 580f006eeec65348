/*
 * Renders check results as plain text. The text starts with a header, then a line with the
 * machine, a timestamp and the tool and product versions. One block follows per finding, ordered
 * by state rank and, within a rank, newest first. A block holds a state-and-check line, indented
 * evidence, facts and an optional next step, then a blank line.
 */
using System.Reflection;
using System.Text;

namespace RENDAREN.Admin;

/// <summary>The plain-text report of a check run written by the Export button.</summary>
internal static class AdminReportFormatter
{
    public static string Format(IReadOnlyList<Finding> results, string machine, DateTimeOffset at, string header,
        string nextStepLabel, string version, string productName, string productVersion)
    {
        var report = new StringBuilder()
            .AppendLine(header)
            .AppendLine($"{machine} · {at:yyyy-MM-dd HH:mm:ss zzz} · RENDAREN.Admin {version} · {productName} {productVersion}")
            .AppendLine();
        foreach (var finding in results.OrderBy(f => FindingStates.Rank(f.State)).ThenByDescending(f => f.OccurredAt))
        {
            // The time and the source/event parts are appended only when OccurredAt or EventId is
            // present.
            report.AppendLine($"[{finding.StateText}] {finding.Check}" + (finding.OccurredAt is null ? "" : " · " + finding.Time)
                + (finding.EventId is null ? "" : $" · {finding.Source} {finding.EventId}"));
            // Splitting on CR and LF with empty entries dropped keeps CRLF text from producing
            // blank lines.
            foreach (var line in finding.Evidence.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)) report.AppendLine("  " + line);
            foreach (var fact in finding.Facts ?? []) report.AppendLine($"  {fact.Key}: {fact.Value}");
            if (!string.IsNullOrWhiteSpace(finding.NextStep)) report.AppendLine($"  {nextStepLabel}: {finding.NextStep}");
            report.AppendLine();
        }
        return report.ToString();
    }

    /// <summary>
    /// Prefers the informational version, then the assembly version, and gives "unavailable" for a
    /// null assembly or when neither version is present.
    /// </summary>
    public static string AssemblyVersion(Assembly? assembly)
        => assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly?.GetName().Version?.ToString() ?? "unavailable";
}
