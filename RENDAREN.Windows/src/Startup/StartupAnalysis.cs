namespace RENDAREN.Windows.Startup;

/// <summary>
/// A recommendation about startup entries.
/// </summary>
/// <param name="Kind">What was found.</param>
/// <param name="Title">A short label.</param>
/// <param name="Explanation">What it means and why the user might care.</param>
/// <param name="RelatedKeys">Other entries involved, for display as links.</param>
public sealed record StartupFinding(StartupFindingKind Kind, string Title, string Explanation, IReadOnlyList<string>? RelatedKeys = null);

/// <summary>
/// Finds, from a single refresh and at most the already-collected <see cref="StartupObservation"/>s, conditions worth
/// showing the user. Pure and synchronous: it reads no registry and runs no command.
/// </summary>
public static class StartupAnalysis
{
    /// <summary>
    /// Returns, for each entry key, the findings about it, possibly several. When <paramref name="changes"/> is given,
    /// entries it shows as added or re-enabled receive the matching findings.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<StartupFinding>> Analyze(IReadOnlyList<StartupEntry> entries, IReadOnlyList<StartupObservation>? changes = null)
    {
        var result = entries.ToDictionary(e => e.Key, _ => new List<StartupFinding>(), StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            var findings = result[entry.Key];

            if (entry.State == StartupState.ApprovalWithoutItem)
            {
                findings.Add(new(StartupFindingKind.Orphan, Strings.Startup_FindingOrphan, Strings.Startup_ExplainOrphan));
            }
            else if (entry.TargetPath is not null && !entry.TargetExists)
            {
                findings.Add(new(StartupFindingKind.MissingFile, Strings.Startup_FindingMissing, string.Format(Strings.Startup_ExplainMissing, entry.TargetPath)));
            }

            if (entry.State == StartupState.Unknown)
            {
                findings.Add(new(StartupFindingKind.UnknownState, Strings.Startup_StateUnknown, Strings.Startup_ExplainUnknown));
            }

            if (entry.Signature == SignatureState.Invalid)
            {
                findings.Add(new(StartupFindingKind.Signature, Strings.Startup_FindingSignature, SignatureExplanation(entry.SignatureError)));
            }
        }

        // Enabled entries whose expanded command is identical start the same program more than once. Entries without
        // a command are left out. The comparison is case-sensitive.
        foreach (var group in entries
            .Where(e => e.Enabled && e.TargetExists && !string.IsNullOrWhiteSpace(e.Command))
            .GroupBy(e => Environment.ExpandEnvironmentVariables(e.Command).Trim(), StringComparer.Ordinal)
            .Where(g => g.Count() > 1))
        {
            var keys = group.Select(e => e.Key).ToArray();
            foreach (var affected in group)
            {
                result[affected.Key].Add(new(
                    StartupFindingKind.DuplicateCommand,
                    Strings.Startup_FindingDuplicate,
                    string.Format(Strings.Startup_ExplainDuplicate, keys.Length),
                    keys));
            }
        }

        foreach (var observation in changes ?? [])
        {
            if (observation.ByRendaren || !result.TryGetValue(observation.Key, out var findings))
            {
                continue;
            }

            if (observation.Kind == StartupObservationKind.Added)
            {
                findings.Add(new(StartupFindingKind.Added, Strings.Startup_FindingAdded, Strings.Startup_ExplainAdded));
            }

            if (observation.Kind == StartupObservationKind.State && observation.Before?.State == StartupState.Disabled && observation.After?.State == StartupState.Enabled)
            {
                findings.Add(new(StartupFindingKind.Reenabled, Strings.Startup_FindingReenabled, Strings.Startup_ExplainReenabled));
            }
        }

        return result.ToDictionary(p => p.Key, p => (IReadOnlyList<StartupFinding>)p.Value, StringComparer.OrdinalIgnoreCase);
    }

    private static string SignatureExplanation(uint? error) => error switch
    {
        0x800B0101u => Strings.Startup_ExplainExpired,
        0x80096010u => Strings.Startup_ExplainHash,
        0x800B0109u => Strings.Startup_ExplainTrust,
        0x800B010Cu => Strings.Startup_ExplainRevoked,
        _ => Strings.Startup_ExplainSignature,
    };
}
