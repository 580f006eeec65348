/*
 * Loads a machine snapshot from an HII export and discovers OEM WMI providers. It then pairs each
 * snapshot form set with its question value source and matches those pairs against the providers.
 * It writes an indented JSON report of the available providers (with setting counts), the matches,
 * rejection counts keyed by reason prefix and every rejection. It then prints a console summary of
 * the same result. It returns 1 when the input path is absent or missing, otherwise 0.
 */
namespace RENDAREN.Firmware.Cli;

using System.Text.Encodings.Web;
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;

internal static class OemMappingCommand
{
    public static int Run(string[] args)
    {
        // args[0] is the command name, so the HII path is the first later argument that does not
        // start with "--".
        var hii = args.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal));
        if (hii is null || !File.Exists(hii))
        {
            Console.Error.WriteLine("Usage: RENDAREN.Firmware.Cli oem-mapping <hii-export.bin> [--output=oem-mapping.json]");
            return 1;
        }
        var snapshot = MachineSnapshotLoader.Load(hii);
        var providers = OemWmiDiscovery.Discover().ToArray();
        var result = OemSetupMatcher.Match(snapshot.FormSets.Select(x => (x.FormSet, (IFirmwareSetupQuestionValueSource)x.Values)).ToArray(), providers);
        // The option value is split at the first '=' only, so it may itself contain '='. A
        // relative path resolves against the current directory.
        var output = Path.GetFullPath(args.FirstOrDefault(x => x.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1] ?? "oem-mapping.json");
        File.WriteAllText(output, JsonSerializer.Serialize(new
        {
            providers = providers.Where(x => x.Available).Select(x => new { x.Vendor, x.Namespace, x.ClassName, Settings = x.Settings.Count }),
            matches = result.Matches,
            rejectedByReason = result.Rejected.GroupBy(x => x.Reason.Split(':')[0]).ToDictionary(x => x.Key, x => x.Count()),
            rejected = result.Rejected,
        }, new JsonSerializerOptions { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // Counts only available providers, the same filter applied to the JSON providers list.
        int total = providers.Where(x => x.Available).Sum(x => x.Settings.Count);
        Console.WriteLine($"Provider settings: {total}; matched setup questions: {result.Matches.Count}");
        foreach (var match in result.Matches) Console.WriteLine($"  {match.ProviderKey} -> {match.Prompt} ({match.StoreKind} {match.StoreName} +0x{match.Offset:X}, q 0x{match.QuestionId:X4})");
        // Console grouping is coarser than the JSON grouping: it also cuts at '(' and trims. For
        // example, "Type mismatch (bool): x" is keyed "Type mismatch (bool)" in the JSON but "Type
        // mismatch" here.
        foreach (var reason in result.Rejected.GroupBy(x => x.Reason.Split(':')[0].Split('(')[0].Trim()).OrderByDescending(x => x.Count())) Console.WriteLine($"  rejected x{reason.Count()}: {reason.Key}");
        Console.WriteLine("OEM mapping report: " + output);
        return 0;
    }
}
