/*
 * Builds the report used to add backends for a new machine. The OEM inventory is built from the
 * system snapshot and the WMI interfaces, and the backend gaps are built from the model. The
 * mapping skeletons and the candidates are both built from those gaps. Each candidate is scored by
 * how many upper-cased words it shares with a gap, and a summary counts visible questions, gaps,
 * candidates and OEM settings.
 */
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Core.Machine;

public sealed record OemMappingCandidate(string Vendor, string ClassName, string Name, string Value, IReadOnlyList<string> Choices, double Score);

public sealed record OemMappingCandidateGroup(string SettingId, string Prompt, ushort? QuestionId, IReadOnlyList<string> OptionTexts,
    IReadOnlyList<OemMappingCandidate> Candidates);

/// <summary>For each backend gap, the OEM settings whose names share the most words with its prompt (and choices with its options).</summary>
public sealed record OemMappingCandidateReport(IReadOnlyList<OemMappingCandidateGroup> Groups)
{
    /// <summary>
    /// Every character that is not a letter or digit becomes a space, the text is upper-cased and
    /// split, and repeats collapse into one set entry; "Boot-Order 2" gives {BOOT, ORDER, 2}.
    /// </summary>
    private static HashSet<string> Words(string text) =>
        [.. new string([.. text.Select(c => char.IsLetterOrDigit(c) ? char.ToUpperInvariant(c) : ' ')]).Split([' '], StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// Shared words divided by all distinct words, and 0 when either side is empty; {BOOT, ORDER}
    /// against {BOOT, MODE} gives 1/3.
    /// </summary>
    private static double Overlap(HashSet<string> a, HashSet<string> b) => a.Count == 0 || b.Count == 0 ? 0 : (double)a.Count(b.Contains) / a.Union(b).Count();

    public static OemMappingCandidateReport Build(BackendGapReport gaps, OemProviderInventoryReport inventory, int perGap) => new([.. gaps.Gaps.Select(gap =>
    {
        var prompt = Words(gap.Prompt);
        var options = Words(string.Join(" ", gap.Options.Select(x => x.Text)));
        // Score is the name overlap plus half the choices overlap, so it ranges from 0 to 1.5,
        // rounded to three places. Only interfaces marked available are searched, zero scores are
        // dropped, and the stable sort keeps inventory order among ties before the top perGap are
        // taken.
        var candidates = inventory.Interfaces.Where(x => x.Available).SelectMany(i => i.Settings.Select(s => new OemMappingCandidate(i.Vendor, i.ClassName,
                s.Name, s.Value, s.Choices, Math.Round(Overlap(prompt, Words(s.Name)) + 0.5 * Overlap(options, Words(string.Join(" ", s.Choices))), 3))))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(perGap).ToArray();
        return new OemMappingCandidateGroup(gap.SettingId, gap.Prompt, gap.QuestionId, [.. gap.Options.Select(x => x.Text.Trim())], candidates);
    })]);
}

public sealed record HardwareOnboardingSummary(int VisibleQuestions, int BackendGaps, int CandidateCount, int OemSettings);

/// <summary>Everything needed to add backends for a new machine: identity, OEM inventory, gaps, mapping skeletons and candidates.</summary>
public sealed record HardwareOnboardingReport(FirmwareSystemSnapshot System, OemProviderInventoryReport OemInventory, BackendGapReport BackendGaps,
    MappingSkeletonReport MappingSkeletons, OemMappingCandidateReport MappingCandidates, HardwareOnboardingSummary Summary)
{
    public static HardwareOnboardingReport Build(EffectiveMachineModel model, FirmwareSystemSnapshot system, OemWmiInterface[] interfaces)
    {
        var inventory = OemProviderInventoryReport.Build(system, interfaces);
        var gaps = BackendGapReport.Build(model);
        // At most ten candidates are kept per gap.
        var candidates = OemMappingCandidateReport.Build(gaps, inventory, 10);
        // Only questions and ordered lists count; a setting with no visibility data counts as
        // visible.
        var visible = model.Settings.Count(x => x.Kind is SettingKind.Question or SettingKind.OrderedList && x.Visibility?.IsHidden != true);
        return new(system, inventory, gaps, MappingSkeletonReport.Build(gaps), candidates,
            new HardwareOnboardingSummary(visible, gaps.Gaps.Count, candidates.Groups.Sum(x => x.Candidates.Count), inventory.Summary.Settings));
    }
}
