/*
 * Builds a visibility report for firmware choice settings from an HII export, optionally checks it
 * against photographed menu entries, writes it as JSON and prints a summary. Run loads the
 * snapshot, with an optional offline export, and builds the effective machine model. It keeps
 * firmware OneOf and OrderedList settings that carry visibility data and counts categories and
 * unknown condition causes. With a photo fixture, it classifies each photographed entry, using
 * ChangedSincePhoto to test whether hidden matches are explained by setting values that differ
 * from the photos.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;

namespace RENDAREN.Firmware.Cli;

internal static class VisibilityCommand
{
    public static int Run(string[] args)
    {
        // Skips args[0], the command verb, and takes the first argument that is not a "--" option
        // as the export path.
        var input = args.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal));
        if (input is null || !File.Exists(input))
        {
            Console.Error.WriteLine("Usage: RENDAREN.Firmware.Cli visibility <hii-export.bin> [--offline=image-hii-export.bin] [--photos=photos.json] [--output=visibility.json]");
            return 1;
        }
        var snapshot = MachineSnapshotLoader.Load(input, offlineExportPath: Option(args, "--offline"));
        var entries = EffectiveMachineModelBuilder.Build(snapshot).Settings
            .Where(x => x.Kind is SettingKind.OneOf or SettingKind.OrderedList && x.Source == SettingSourceKind.Firmware && x.Visibility is not null)
            .ToArray();
        // Category, cause and operator counts and the console summary use only OneOf settings,
        // while the JSON entry list keeps OrderedList settings too.
        var hiddenFirmware = entries.Where(x => x.Kind == SettingKind.OneOf).ToArray();
        var categories = hiddenFirmware.GroupBy(x => x.Visibility!.Category).ToDictionary(x => x.Key.ToString(), x => x.Count());
        var unknownCauses = hiddenFirmware.SelectMany(x => x.Visibility!.Conditions).Where(x => x.Cause != ConditionUnknownCause.None)
            .GroupBy(x => x.Cause).ToDictionary(x => x.Key.ToString(), x => x.Count());
        var unsupportedOperators = hiddenFirmware.SelectMany(x => x.Visibility!.Conditions)
            .Where(x => x.Cause == ConditionUnknownCause.UnsupportedOpcode).GroupBy(x => x.UnknownDetail).ToDictionary(x => x.Key ?? "?", x => x.Count());
        var photoEvidence = new List<object>();
        var contradictions = 0;
        var explainedByStateChange = 0;
        if (Option(args, "--photos") is { } photoPath)
        {
            var fixture = JsonSerializer.Deserialize<PhotoFixture>(File.ReadAllText(photoPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            foreach (var entry in fixture.Entries)
            {
                // The menu is matched against the trimmed form title. The question id is used when
                // the photo entry has one, otherwise the trimmed prompt. Photo-side strings are
                // not trimmed, so they must already match exactly.
                var matches = entries.Where(x => string.Equals(x.Provenance.FormTitle?.Trim(), entry.Menu, StringComparison.Ordinal)
                    && (entry.QuestionId is { } questionId
                        ? x.Provenance.QuestionId == questionId
                        : string.Equals(x.Prompt.Trim(), entry.Prompt, StringComparison.Ordinal))).ToArray();
                // Checked in order: no match gives NotFound, any visible match gives Consistent,
                // and all matches explained by changed state give ExplainedByStateChange.
                // Otherwise it is a Contradiction. For example, one hidden and one visible match
                // gives Consistent.
                var consistency = matches.Length == 0
                    ? "NotFound"
                    : matches.Any(x => !x.Visibility!.IsHidden)
                        ? "Consistent"
                        : matches.All(x => ChangedSincePhoto(x, fixture, entries))
                            ? "ExplainedByStateChange"
                            : "Contradiction";
                if (consistency == "Contradiction")
                    contradictions++;
                if (consistency == "ExplainedByStateChange")
                    explainedByStateChange++;
                photoEvidence.Add(new
                {
                    entry.Menu,
                    entry.Prompt,
                    entry.QuestionId,
                    Consistency = consistency,
                    Matches = matches.Select(x => new { x.Id, x.Visibility!.Category, x.Visibility.Reason })
                });
            }
        }
        // A relative output path resolves against the current directory.
        var output = Path.GetFullPath(Option(args, "--output") ?? "visibility.json");
        File.WriteAllText(output, JsonSerializer.Serialize(new
        {
            Input = Path.GetFullPath(input),
            Categories = categories,
            UnknownCauses = unknownCauses,
            UnsupportedOperators = unsupportedOperators,
            PhotoEvidence = photoEvidence,
            Entries = entries.Select(x => new
            {
                x.Id, x.Kind, FormId = x.Provenance.FormId, Menu = x.Provenance.FormTitle, Prompt = x.Prompt.Trim(),
                Category = x.Visibility!.Category, x.Visibility.Reason,
                Conditions = x.Visibility.Conditions.Select(c => c.ToString())
            })
        }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() }, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        Console.WriteLine("Visibility: " + string.Join("; ", categories.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}")));
        Console.WriteLine("Unknown causes: " + string.Join("; ", unknownCauses.Select(x => $"{x.Key}={x.Value}")));
        // Prints the five most frequent Unreachable reasons, each cut to 300 characters.
        foreach (var unreachable in hiddenFirmware.Where(x => x.Visibility!.Category == VisibilityCategory.Unreachable)
                     .GroupBy(x => x.Visibility!.Reason).OrderByDescending(x => x.Count()).Take(5))
            Console.WriteLine($"Unreachable x{unreachable.Count()}: {unreachable.Key[..Math.Min(unreachable.Key.Length, 300)]}");
        if (unsupportedOperators.Count > 0)
            Console.WriteLine("Unsupported operators: " + string.Join("; ", unsupportedOperators.Select(x => $"{x.Key} x{x.Value}")));
        if (photoEvidence.Count > 0)
            Console.WriteLine($"Photo references: {photoEvidence.Count}; contradictions: {contradictions}; explained by state change: {explainedByStateChange}");
        Console.WriteLine($"Visibility report: {output}");
        // Exit code 5 signals contradictions even though the report has been written. A missing
        // input returns 1 earlier.
        return contradictions > 0 ? 5 : 0;
    }

    /// <summary>
    /// True only when at least one SuppressIf condition evaluated as Truthy exists and every such
    /// condition reads some question whose photographed value differs from the value it used now.
    /// </summary>
    private static bool ChangedSincePhoto(EffectiveSetting hidden, PhotoFixture fixture, EffectiveSetting[] entries)
    {
        var suppress = hidden.Visibility!.Conditions.Where(x => x.Type == "SuppressIf" && x.State == FirmwareSetupConditionState.Truthy).ToArray();
        return suppress.Length > 0 && Array.TrueForAll(suppress, condition => condition.Reads.Any(read =>
        {
            // Searches all photo entries by question id, regardless of their menu.
            var observed = fixture.Entries.FirstOrDefault(x => x.QuestionId == read.Id && x.ObservedValue is not null);
            // The read question is resolved within the same form set as the hidden setting.
            var target = entries.FirstOrDefault(x => x.Provenance.FormSetGuid == hidden.Provenance.FormSetGuid && x.Provenance.QuestionId == read.Id);
            // A read with no photographed value, or with no value of its own, cannot explain the
            // change.
            if (observed is null || read.Value is not { } value)
                return false;
            // The read value is shown as its option text when the target has that option, else as
            // a number. For example, if value 1 maps to "Enabled" and the photo says "Disabled",
            // the values differ and this read explains the change.
            var displayed = target?.Options.FirstOrDefault(o => o.Value == value)?.Text.Trim() ?? value.ToString();
            return !string.Equals(displayed, observed.ObservedValue!.Trim(), StringComparison.OrdinalIgnoreCase);
        }));
    }

    /// <summary>
    /// Matches "name=" without regard to case and returns everything after the first '=', so
    /// "--output=a=b" yields "a=b". It returns null when the option is absent.
    /// </summary>
    private static string? Option(string[] args, string name) => args.FirstOrDefault(x => x.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
    private sealed record PhotoFixture(string Device, string BiosVersion, List<PhotoEntry> Entries);
    private sealed record PhotoEntry(string Menu, string Prompt, ushort? QuestionId, string? ObservedValue);
}
