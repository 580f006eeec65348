/*
 * Builds a JSON report of UEFI variable evidence from an optional collector snapshot directory
 * and, on Windows, the machine's firmware identity and live variable access. Run reads the preboot
 * variable dump and adds named varstores decoded from the HII export through VarStores. It then
 * settles the identity status and whether live access is possible, and passes all of this to
 * UefiVariableEvidence.Build. The result goes to the output file with per Group/Class counts, and
 * the counts and present variables are echoed to the console.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Hii.Strings;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;

namespace RENDAREN.Firmware.Cli;

internal static class VariableEvidenceCommand
{
    public static async Task<int> Run(string[] args)
    {
        // The first argument after args[0] that does not start with "--" is the snapshot
        // directory; without it, no preboot or export data is read.
        string? snapshot = args.Skip(1).FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal));
        string output = Option(args, "--output") ?? "variable-evidence.json";
        string outputPath = Path.GetFullPath(output);
        IReadOnlyList<PrebootVariableRecord> prebootRecords = Array.Empty<PrebootVariableRecord>();
        var decodedVarStores = new List<(string Name, Guid Guid)>();
        if (snapshot is not null)
        {
            string variablePath = Path.Combine(snapshot, "hii-efivars.bin");
            string exportPath = Path.Combine(snapshot, "hii-export.bin");
            // hii-efivars.bin is required once a snapshot is given, and its absence exits with 2;
            // hii-export.bin is optional and only adds varstore names.
            if (!File.Exists(variablePath)) { Console.Error.WriteLine($"Missing preboot snapshot: {variablePath}"); return 2; }
            prebootRecords = UefiVariableEvidence.ReadPrebootSnapshot(File.ReadAllBytes(variablePath));
            if (File.Exists(exportPath)) decodedVarStores.AddRange(VarStores(File.ReadAllBytes(exportPath)));
        }
        FirmwareSystemSnapshot? firmware = OperatingSystem.IsWindows() ? await new WindowsFirmwareDataSource().ReadSystemSnapshotAsync() : null;
        var local = new FirmwareIdentity(firmware?.BiosVendor, firmware?.BiosVersion, firmware?.BiosReleaseDate, null);
        string? captured = Option(args, "--capture-bios-version");
        // Without --capture-bios-version the status is fixed at AlternativeObserved. Otherwise the
        // local identity is compared with one that reuses the local vendor but takes the captured
        // version string.
        FirmwareIdentityStatus status = captured is null ? FirmwareIdentityStatus.AlternativeObserved : FirmwareIdentity.Compare(local, new FirmwareIdentity(firmware?.BiosVendor, captured, null, null));
        // Live access is offered only on Windows and only when enabling the system environment
        // privilege succeeds; writableProofAvailable in the report mirrors this.
        IUefiVariableAccess? access = OperatingSystem.IsWindows() && WindowsUefiRuntime.EnableSystemEnvironmentPrivilege().Enabled ? new WindowsUefiVariableAccess() : null;
        IReadOnlyList<VariablePhaseEvidence> evidence = UefiVariableEvidence.Build(prebootRecords, decodedVarStores, access, status, snapshot is null ? "none" : $"collector:{Path.GetFullPath(snapshot)}", $"os:{Environment.MachineName}:{DateTimeOffset.UtcNow:O}");
        // Keys take the form "Group/Class" and are sorted so the report and the console list keep
        // a stable order.
        var counts = evidence.GroupBy(x => $"{x.Group}/{x.Class}").OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Count());
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        // Enums are written as names, null members are dropped, and relaxed escaping keeps
        // non-ASCII text readable in the file.
        File.WriteAllText(outputPath, JsonSerializer.Serialize(new { capturedUtc = DateTimeOffset.UtcNow, firmware = local, externalStatus = status, writableProofAvailable = access is not null, preboot = prebootRecords.Count, decodedVarStores = decodedVarStores.Count, counts, evidence }, new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        foreach (var pair in counts) Console.WriteLine($"{pair.Key}: {pair.Value}");
        // Lists only entries outside the VarStore group whose OS read succeeded.
        foreach (var item in evidence.Where(x => x.Group != "VarStore" && x.Os?.Status == VariableReadStatus.Success)) Console.WriteLine($"  present: {item.Name} ({item.Group}{(item.Redacted ? ", redacted" : "")})");
        Console.WriteLine($"Variable evidence: {outputPath}");
        return 0;
    }

    /// <summary>
    /// Lazily yields (name, GUID) for the varstores of each package list in the export. A list's
    /// string packages and decoded forms packages feed the setup model, and name/value varstores
    /// and unnamed ones are skipped. As an iterator, it does its parsing only when AddRange
    /// enumerates it.
    /// </summary>
    private static IEnumerable<(string Name, Guid Guid)> VarStores(byte[] export)
    {
        foreach (var package in UefiHiiExportReader.Read(export).PackageLists)
        {
            IReadOnlyList<HiiPackage> packages = HiiPackageListParser.ParsePackages(package.PackageStream);
            HiiStringPackage[] strings = packages.Where(x => x.Header.Type == HiiPackageType.String).Select(x => HiiStringPackageParser.Parse(x.Data)).ToArray();
            IfrElement[] elements = packages.Where(x => x.Header.Type == HiiPackageType.Forms).SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data))).ToArray();
            foreach (var form in FirmwareSetupModelBuilder.Build(elements, strings).FormSets)
                foreach (var v in form.VarStores.Where(x => x.Kind != FirmwareSetupVarStoreKind.NameValue && !string.IsNullOrEmpty(x.Name))) yield return (v.Name!, v.Guid);
        }
    }

    /// <summary>
    /// Matches "name=value" case-insensitively, with the first match winning. It splits at the
    /// first '=' only, so values may contain '=', and returns null when the option is absent.
    /// </summary>
    private static string? Option(string[] args, string name) => args.FirstOrDefault(x => x.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1];
}
