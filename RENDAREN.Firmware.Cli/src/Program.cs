/*
 * Command-line front end that checks licensing and management policy, then treats the first
 * argument as a mode and runs one firmware command. The commands cover Windows UEFI runtime and
 * firmware table probes, HII export parsing, offline image analysis, UEFI variable access, EFI
 * collector boot preparation and collection, and a setting round-trip test. Options are
 * '--name=value' tokens found by prefix, and failures become numeric exit codes. Most report
 * helpers load a machine snapshot from an HII export, build the effective machine model, and write
 * JSON to standard output or a file. The round-trip test advances one phase per run and keeps its
 * state in JSON exchange files.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using RENDAREN.Firmware.Core;
using RENDAREN.Firmware.Cli;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Strings;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Licensing;
using RENDAREN.Management;

internal partial class Program
{
    /// <summary>
    /// Returns the process exit code. Checks run in a fixed order: component license, module
    /// permission, argument count, then the write capability for write modes. Because of this
    /// order, a blocked installation reports the block even when no arguments were given. Every
    /// gate failure returns 78. After that, 1 means a usage error, 2 a missing input file, 3 an
    /// InvalidDataException and 4 an IOException caught at the end; other codes come from the
    /// individual commands.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (!LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            Console.Error.WriteLine(LicenseRuntime.BlockedMessage("RENDAREN.Firmware"));
            return 78;
        }
        if (!ManagementClient.IsAllowed(RendarenPermission.Module("rendaren.firmware")))
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_ManagedLocked);
            return 78;
        }
        if (args.Length < 1)
        {
            PrintUsage();
            return 1;
        }

        // Set only after the gates and the argument check, and before any command runs, so it
        // applies to all command output, including HII string text printed later.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        // Modes match case-insensitively because of this lowering. Option prefixes below use
        // OrdinalIgnoreCase for the same effect, while '--no-wmi' is matched exactly.
        var mode = args[0].ToLowerInvariant();
        // && binds tighter than ||, so this reads as ('uefi-var' whose second argument is 'write')
        // or 'test-host'; only these two need the firmware.write capability. 'uefi-var WRITE …' is
        // caught through the case-insensitive Equals, while 'uefi-var read …' passes this gate. A
        // bare 'uefi-var' with no second argument is not treated as a write here.
        if ((mode == "uefi-var" && args.Length >= 2 && args[1].Equals("write", StringComparison.OrdinalIgnoreCase) ||
             mode == "test-host") &&
            !LicenseRuntime.HasCapability("firmware.write"))
        {
            Console.Error.WriteLine(LicenseRuntime.BlockedMessage("Firmware Write"));
            return 78;
        }
        // The same two commands are checked a second time against management policy, so a write
        // needs both the license capability and the management permission.
        if ((mode == "uefi-var" && args.Length >= 2 && args[1].Equals("write", StringComparison.OrdinalIgnoreCase) || mode == "test-host") && !ManagementClient.IsAllowed("firmware.write"))
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_ManagedLocked);
            return 78;
        }

        // Only InvalidDataException and IOException are turned into exit codes; any other
        // exception escapes Main.
        try
        {
            if (mode == "system")
            {
                await PrintSystemSnapshotAsync();
                return 0;
            }

            if (mode == "uefi")
            {
                PrintUefiRuntimeProbe();
                return 0;
            }

            if (mode == "survey")
            {
                await PrintSurveyAsync();
                return 0;
            }

            if (mode is "oem-inventory" or "firmware-sources")
            {
                // Searched over all arguments, the mode included, and exported as an absolute path
                // in an environment variable before the inventory runs. Split('=', 2) keeps any
                // later '=' inside the value, so '--management-config=a=b.json' yields 'a=b.json'.
                var managementConfiguration = args.FirstOrDefault(x => x.StartsWith(
                    "--management-config=", StringComparison.OrdinalIgnoreCase));
                if (managementConfiguration is not null)
                {
                    Environment.SetEnvironmentVariable(
                        "RENDAREN_FIRMWARE_MANAGEMENT_CONFIG",
                        Path.GetFullPath(managementConfiguration.Split('=', 2)[1]));
                }

                // Without --output the JSON goes to standard output.
                var outputOption = args.Skip(1).FirstOrDefault(x => x.StartsWith(
                    "--output=", StringComparison.OrdinalIgnoreCase));
                await PrintOemInventoryAsync(outputOption?.Split('=', 2)[1]);
                return 0;
            }

            if (mode == "uefi-var")
            {
                // Receives the whole argument array; the operation checks happen inside.
                return PrintUefiVariableOperation(args);
            }

            if (mode == "test-host")
            {
                return await RunTestHostAsync();
            }

            if (mode == "prepare")
            {
                // The optional second argument is a collector EFI path; without it
                // ResolveCollectorPath searches its default locations.
                return PrepareCollectorBoot(args.Length >= 2 ? args[1] : null);
            }

            if (mode == "self-test-hii-guid-scan")
            {
                return ReadOnlyGuidByteEvidenceSelfTest.Run();
            }

            if (mode == "firmware-hii-export")
            {
                // Needs at least the firmware path; every option after it is optional.
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("Usage: RENDAREN.Firmware.Cli firmware-hii-export <manufacturer-firmware> " +
                        "[--output=hii-export.bin] [--work-dir=dir] " +
                        "[--provenance=selection.json]");
                    return 1;
                }

                var firmwarePath = Path.GetFullPath(args[1]);
                if (!File.Exists(firmwarePath))
                {
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_FileNotFound, firmwarePath));
                    return 2;
                }

                // Options are searched only from the third argument on, so the firmware path is
                // never taken for an option.
                var outputOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--output=", StringComparison.OrdinalIgnoreCase));
                var output = outputOption?.Split('=', 2)[1] ;
                // The default output sits beside the firmware: for C:\fw\bios.bin it becomes
                // C:\fw\hii-export.bin.
                if (output is null)
                {
                    output = Path.Combine(
                        Path.GetDirectoryName(firmwarePath) ?? Environment.CurrentDirectory,
                        "hii-export.bin");
                }

                var workOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--work-dir=", StringComparison.OrdinalIgnoreCase));
                var workDirectoryValue = workOption?.Split('=', 2)[1] ;
                // The default work directory is a 'firmware-hii-work' folder next to the output
                // file. It is resolved from the output's full path, so a relative --output still
                // yields an absolute directory.
                if (workDirectoryValue is null)
                {
                    workDirectoryValue = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(output)) ?? Environment.CurrentDirectory,
                        "firmware-hii-work");
                }

                var provenanceOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--provenance=", StringComparison.OrdinalIgnoreCase));
                var machineSelectionProvenancePath =
                    provenanceOption?.Split('=', 2)[1];
                var inventoryOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--inventory=", StringComparison.OrdinalIgnoreCase));
                var firmwareInventoryPath = inventoryOption?.Split('=', 2)[1];
                var lookupOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--lookup-ffs-guid=", StringComparison.OrdinalIgnoreCase));
                Guid? lookupFfsFileGuid = null;
                if (lookupOption is not null)
                {
                    // lookupOption[18..] drops the 18-character prefix '--lookup-ffs-guid='. That
                    // prefix does not match '--lookup-ffs-guids=', whose eighteenth character is
                    // 's' rather than '=', so the single and list forms stay apart. A lookup is
                    // refused with exit 1 unless --inventory is also given.
                    if (firmwareInventoryPath is null || !Guid.TryParse(lookupOption[18..], out var parsedLookup))
                    {
                        Console.Error.WriteLine("--lookup-ffs-guid requires a valid GUID and --inventory output.");
                        return 1;
                    }

                    lookupFfsFileGuid = parsedLookup;
                }

                var lookupManyOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--lookup-ffs-guids=", StringComparison.OrdinalIgnoreCase));
                Guid[]? lookupFfsFileGuids = null;
                if (lookupManyOption is not null)
                {
                    // [19..] drops '--lookup-ffs-guids='. Tokens are trimmed and empty ones
                    // removed, so 'A, ,B,' gives two tokens. Each token must be in the hyphenated
                    // 'D' format, and there must be 1 to 64 of them; --inventory is required as
                    // well.
                    var tokens = lookupManyOption[19..].Split(',').Select(static x => x.Trim()).Where(static x => x.Length > 0).ToArray();
                    if (firmwareInventoryPath is null || tokens.Length is 0 or > 64 ||
                        tokens.Any(static x => !Guid.TryParseExact(x, "D", out _)))
                    {
                        Console.Error.WriteLine(
                            "--lookup-ffs-guids expects 1-64 comma-separated GUIDs and --inventory output.");
                        return 1;
                    }

                    // Duplicates are removed only after the 64-token limit is checked, so repeated
                    // GUIDs still count toward it.
                    lookupFfsFileGuids = tokens.Select(Guid.Parse).Distinct().ToArray();
                }

                // The single lookup and the list lookup may both be given; each is passed as null
                // when absent.
                return ManufacturerFirmwareHiiExporter.Run(
                    firmwarePath,
                    output,
                    workDirectoryValue,
                    machineSelectionProvenancePath,
                    firmwareInventoryPath,
                    lookupFfsFileGuid,
                    lookupFfsFileGuids);
            }

            // These subcommands receive the full argument array and parse it themselves.
            if (mode == "oem-mapping")
            {
                return OemMappingCommand.Run(args);
            }

            if (mode == "variable-evidence")
            {
                return await VariableEvidenceCommand.Run(args);
            }

            if (mode == "visibility")
            {
                return VisibilityCommand.Run(args);
            }

            if (mode == "ami-menu")
            {
                return AmiMenuCommand.Run(args);
            }

            if (mode == "compare-parsers")
            {
                return ParserDifferentialCommand.Run(args);
            }

            if (mode == "compare-hii")
            {
                // Needs both export paths; --output is searched from the fourth argument.
                if (args.Length < 3)
                {
                    Console.Error.WriteLine("Usage: RENDAREN.Firmware.Cli compare-hii <live-hii-export.bin> <offline-hii-export.bin> [--output=compare.json]");
                    return 1;
                }

                var comparison = HiiExportComparison.Compare(args[1], args[2]);
                var outputOption = args.Skip(3).FirstOrDefault(x => x.StartsWith(
                    "--output=", StringComparison.OrdinalIgnoreCase));
                var output = outputOption?.Split('=', 2)[1] ?? Path.Combine(Environment.CurrentDirectory, "hii-comparison.json");
                HiiExportComparison.Save(comparison, output);
                Console.WriteLine($"Live package lists: {comparison.LivePackageLists}; offline package lists: {comparison.ImagePackageLists}");
                // Unique payloads are forms packages minus duplicates: 12 forms packages with 3
                // duplicates print 9.
                Console.WriteLine($"Unique IFR forms payloads: live={comparison.LiveCoverage.FormsPackages - comparison.LiveCoverage.DuplicateFormsPackages}; " +
                    $"offline={comparison.ImageCoverage.FormsPackages - comparison.ImageCoverage.DuplicateFormsPackages}");
                Console.WriteLine($"Duplicate IFR forms payloads: live={comparison.LiveCoverage.DuplicateFormsPackages}; " +
                    $"offline={comparison.ImageCoverage.DuplicateFormsPackages}");
                Console.WriteLine($"Distinct formsets: live={comparison.LiveCoverage.FormSets}; offline={comparison.ImageCoverage.FormSets}");
                Console.WriteLine($"IFR question opcodes (raw): live={comparison.LiveCoverage.RawQuestionOpcodes}; " +
                    $"offline={comparison.ImageCoverage.RawQuestionOpcodes}");
                Console.WriteLine($"Distinct question signatures: live={comparison.LiveCoverage.UniqueQuestionSignatures}; " +
                    $"offline={comparison.ImageCoverage.UniqueQuestionSignatures}");
                Console.WriteLine($"ONE_OF_OPTION entries (raw): live={comparison.LiveCoverage.RawOneOfOptionOpcodes}; " +
                    $"offline={comparison.ImageCoverage.RawOneOfOptionOpcodes}");
                Console.WriteLine($"ONE_OF_OPTION entries (deduplicated by identical forms payload): " +
                    $"live={comparison.LiveCoverage.UniquePayloadOneOfOptionOpcodes}; " +
                    $"offline={comparison.ImageCoverage.UniquePayloadOneOfOptionOpcodes}");
                // Status is compared with four string literals; a formset with any other status is
                // counted in none of them.
                Console.WriteLine($"Formsets: same={comparison.FormSets.Count(x => x.Status == "Same")}; " +
                    $"changed={comparison.FormSets.Count(x => x.Status == "Changed")}; " +
                    $"live-only={comparison.FormSets.Count(x => x.Status == "LiveOnly")}; " +
                    $"image-only={comparison.FormSets.Count(x => x.Status == "ImageOnly")}");
                Console.WriteLine($"Package list payload differences: live-only={comparison.UnmatchedLivePackages.Length}; " +
                    $"offline-only={comparison.UnmatchedImagePackages.Length}");
                // The warning count is the total over every live and every offline entry.
                Console.WriteLine($"Parse warnings: {comparison.Live.Sum(x => x.ParseErrors.Length) + comparison.Image.Sum(x => x.ParseErrors.Length)}");
                Console.WriteLine($"Read-only structural comparison: {Path.GetFullPath(output)}");
                return 0;
            }

            if (mode == "image-hii-export")
            {
                if (args.Length < 2)
                {
                    Console.Error.WriteLine("Usage: RENDAREN.Firmware.Cli image-hii-export <firmware-or-module.bin> [--output=hii-export.bin] [--evidence-dir=dir]");
                    return 1;
                }

                var imagePath = Path.GetFullPath(args[1]);
                if (!File.Exists(imagePath))
                {
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_FileNotFound, imagePath));
                    return 2;
                }

                var outputOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--output=", StringComparison.OrdinalIgnoreCase));
                var output = outputOption?.Split('=', 2)[1] ;
                if (output is null)
                {
                    output = Path.Combine(
                        Path.GetDirectoryName(imagePath) ?? Environment.CurrentDirectory,
                        "hii-export.bin");
                }

                var evidenceOption = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--evidence-dir=", StringComparison.OrdinalIgnoreCase));
                var evidenceDirectory = evidenceOption?.Split('=', 2)[1] ;
                if (evidenceDirectory is null)
                {
                    // The default evidence directory is 'image-hii-evidence' beside the output
                    // file.
                    evidenceDirectory = Path.Combine(
                        Path.GetDirectoryName(Path.GetFullPath(output)) ?? Environment.CurrentDirectory,
                        "image-hii-evidence");
                }

                // Package stream files are later read from the 'segments' subfolder of this same
                // evidence directory, using each list's relative path.
                var evidence = FirmwareImageEvidence.Analyze(imagePath, evidenceDirectory);
                // Keeps one list per GUID and SHA-256 pair, compared case-insensitively, and the
                // first occurrence wins. Two lists with the same GUID but different hashes both
                // stay.
                var packageLists = evidence.HiiPackageLists
                    .GroupBy(x => $"{x.Guid:D}:{x.Sha256}", StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.First())
                    .ToArray();
                // No usable package list gives exit 5, and no export file is written.
                if (packageLists.Length == 0)
                {
                    Console.Error.WriteLine("No validated HII package lists with Forms or Strings were found in the image.");
                    return 5;
                }

                var segmentsRoot = Path.Combine(Path.GetFullPath(evidenceDirectory), "segments");
                var collected = packageLists.Select(x =>
                {
                    // Relative paths are stored with '/' and converted to the platform separator
                    // before joining.
                    var relative = x.PackageStreamRelativePath.Replace('/', Path.DirectorySeparatorChar);
                    var packagePath = Path.Combine(segmentsRoot, relative);
                    if (!File.Exists(packagePath))
                    {
                        // Thrown as InvalidDataException, so Main reports it as invalid firmware
                        // data with exit 3.
                        throw new InvalidDataException($"Extracted HII package stream is missing: {packagePath}");
                    }

                    return new UefiHiiPackageList(x.Guid, File.ReadAllBytes(packagePath));
                }).ToArray();
                // The export is written and then read back from disk, so the counts printed below
                // reflect what the reader accepts in the written file rather than the in-memory
                // lists.
                UefiHiiExportWriter.WriteFile(output, collected);
                var parsed = UefiHiiExportReader.Read(File.ReadAllBytes(Path.GetFullPath(output)));
                Console.WriteLine($"Offline HII export: {Path.GetFullPath(output)}");
                Console.WriteLine($"Source: {imagePath}");
                Console.WriteLine($"Package lists: {parsed.PackageLists.Count}");
                Console.WriteLine($"Payload bytes: {parsed.Payload.Length}");
                foreach (var list in parsed.PackageLists)
                {
                    Console.WriteLine($"  {list.Guid:D}: {list.PackageStream.Length} package-stream bytes");
                }

                return 0;
            }

            if (mode == "image-evidence")
            {
                if (args.Length < 2)
                {
                    Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceUsage);
                    return 1;
                }

                var path = Path.GetFullPath(args[1]);
                if (!File.Exists(path))
                {
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_FileNotFound, path));
                    return 2;
                }

                // The default directory is artifacts/firmware-image-evidence under the current
                // directory.
                var output = args.Skip(2).FirstOrDefault(x => x.StartsWith(
                    "--output-dir=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1] ??
                    Path.Combine(Environment.CurrentDirectory, "artifacts", "firmware-image-evidence");
                var report = FirmwareImageEvidence.Analyze(path, output);
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceSource, report.SourceFile, report.SourceLength,
                    report.SourceSha256));
                Console.WriteLine($"Container: AMI-PFAT images={report.AmiPfatImages.Count}; " +
                    $"blocks={report.AmiPfatImages.Sum(x => x.BlockCount)}; " +
                    $"extracted-bytes={report.AmiPfatImages.Sum(x => x.Length)}");
                foreach (var ami in report.AmiPfatImages)
                {
                    Console.WriteLine($"  AMI-PFAT {ami.Parameter} {ami.Name}: blocks={ami.BlockCount}; bytes={ami.Length}; " +
                        $"FV={ami.FirmwareVolumes.Count}; Dell-PFS={ami.DellPfsSections.Count}; " +
                        $"HII={ami.HiiPackageLists.Count}/{ami.HiiPackageStreams.Count}");
                }

                var peOverlay = report.PeOverlay;
                if (peOverlay is not null)
                {
                    // Certificate offset and length are nullable and print as 0 when absent.
                    Console.WriteLine($"Container: PE overlay offset=0x{peOverlay.Offset:X}; bytes={peOverlay.Length}; " +
                        $"certificate=0x{peOverlay.CertificateOffset.GetValueOrDefault():X}/{peOverlay.CertificateLength.GetValueOrDefault()}; " +
                        $"Dell-PFS={peOverlay.DellPfsSections.Count}");
                }

                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceVolumes, report.FirmwareVolumes.Count,
                    report.FirmwareVolumes.Sum(x => x.Files.Count),
                    report.FirmwareVolumes.Sum(x => x.Files.Sum(f => f.Sections.Count))));
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceDellPfs, report.DellPfsSections.Count,
                    report.DellPfsSections.Sum(x => x.Entries.Count),
                    report.DellPfsSections.Sum(x => x.Entries.Sum(e => e.FirmwareVolumes.Count)),
                    report.DellPfsSections.Sum(x => x.Entries.Sum(e => e.HiiPackageLists.Count))));
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceHii, report.HiiPackageLists.Count,
                    report.HiiPackageLists.Count(x => x.FormPackageCount > 0),
                    report.HiiPackageLists.Count(x => x.StringPackageCount > 0)));
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceHiiStreams, report.HiiPackageStreams.Count,
                    report.HiiPackageStreams.Count(x => x.FormPackageCount > 0),
                    report.HiiPackageStreams.Count(x => x.StringPackageCount > 0)));
                // Nested HII streams are gathered from the report's packaged sections. Only
                // streams whose IFR parsed successfully count toward the IFR totals printed next.
                var nestedHiiStreams = FirmwareImageEvidence.CollectNestedHiiPackageStreams(report.DellPfsSections);
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceNestedHiiStreams,
                    nestedHiiStreams.Count,
                    nestedHiiStreams.Count(x => x.FormPackageCount > 0),
                    nestedHiiStreams.Count(x => x.StringPackageCount > 0)));
                var ifr = nestedHiiStreams.Where(x => x.Ifr?.Parsed == true).Select(x => x.Ifr!).ToArray();
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceIfr, ifr.Length, ifr.Sum(x => x.FormSetCount), ifr.Sum(x => x.FormCount),
                    ifr.Sum(x => x.QuestionCount), ifr.Sum(x => x.VarStoreCount)));
                // Section statistics flatten the packaged section entries through their volumes
                // and files down to sections. The report's top-level FirmwareVolumes are counted
                // above but do not feed these groupings.
                var ffsSections = report.DellPfsSections.SelectMany(x => x.Entries)
                    .SelectMany(e => e.FirmwareVolumes)
                    .SelectMany(fv => fv.Files)
                    .SelectMany(f => f.Sections)
                    .ToArray();
                var sectionTypes = ffsSections.GroupBy(x => x.TypeName).OrderBy(x => x.Key)
                    .Select(x => $"{x.Key}={x.Count()}").ToArray();
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceSectionTypes,
                    sectionTypes.Length == 0 ? RENDAREN.Firmware.Cli.Strings.Program_None : string.Join(", ", sectionTypes)));
                // Only encapsulated sections count here; a null expansion status is grouped under
                // 'Unknown'.
                var compressed = ffsSections.Where(x => x.Encapsulation is not null)
                    .GroupBy(x => x.ExpansionStatus ?? "Unknown").OrderBy(x => x.Key)
                    .Select(x => $"{x.Key}={x.Count()}").ToArray();
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceExpansion,
                    compressed.Length == 0 ? RENDAREN.Firmware.Cli.Strings.Program_None : string.Join(", ", compressed)));
                // Guided sections are grouped by definition GUID in ascending order and printed as
                // GUID=count.
                var guided = ffsSections.Where(x => x.DefinitionGuid is not null)
                    .GroupBy(x => x.DefinitionGuid!.Value).OrderBy(x => x.Key)
                    .Select(x => $"{x.Key:D}={x.Count()}").ToArray();
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceGuided,
                    guided.Length == 0 ? RENDAREN.Firmware.Cli.Strings.Program_None : string.Join(", ", guided)));
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidencePe, report.PeImages.Count));
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_ImageEvidenceSaved, Path.GetFullPath(output)));
                return 0;
            }

            if (mode == "collect")
            {
                // The optional second argument is an HII export file; without it the export is
                // read from the mounted EFI system partition.
                return CollectAndSummarize(args.Length >= 2 ? args[1] : null);
            }

            // Every remaining mode needs a file argument. The mode itself is checked only in the
            // switch below, after the file is read, so an unknown mode with a missing file exits 2
            // rather than 1.
            if (args.Length < 2)
            {
                PrintUsage();
                return 1;
            }

            var filePath = Path.GetFullPath(args[1]);
            if (!File.Exists(filePath))
            {
                Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_FileNotFound, filePath));
                return 2;
            }

            // The file is read in full for every mode that reaches this point, including modes
            // that only use filePath.
            var bytes = await File.ReadAllBytesAsync(filePath);
            switch (mode)
            {
                case "hii":
                    PrintHiiPackages(bytes);
                    break;
                case "ifr":
                    PrintIfrOpcodes(bytes);
                    break;
                case "setup":
                    PrintFirmwareSetup(bytes);
                    break;
                case "machine-model":
                    // The prompt filter is the first argument after the path that does not start
                    // with '--'.
                    PrintMachineModel(filePath, args.Skip(2)
                        .FirstOrDefault(x => !x.StartsWith("--", StringComparison.Ordinal)));
                    break;
                case "evidence":
                    // '--no-wmi' is matched as an exact, case-sensitive argument anywhere in the
                    // list.
                    PrintMachineEvidence(filePath, args.Skip(2)
                        .FirstOrDefault(x => x.StartsWith("--offline=", StringComparison.OrdinalIgnoreCase))?
                        .Split('=', 2)[1],
                        args.Skip(2).FirstOrDefault(x => x.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1],
                        args.Contains("--no-wmi"));
                    break;
                case "live-coverage":
                    PrintLiveCoverage(filePath, args.Contains("--no-wmi"));
                    break;
                case "backend-gaps":
                    PrintBackendGaps(filePath, args.Skip(2)
                        .FirstOrDefault(x => x.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]);
                    break;
                case "mapping-skeletons":
                    PrintMappingSkeletons(filePath, args.Skip(2)
                        .FirstOrDefault(x => x.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]);
                    break;
                case "mapping-candidates":
                    await PrintMappingCandidatesAsync(filePath, args.Skip(2)
                        .FirstOrDefault(x => x.StartsWith("--output=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]);
                    break;
                case "onboard":
                    await RunHardwareOnboardingAsync(filePath, args.Skip(2)
                        .FirstOrDefault(x => x.StartsWith("--output-dir=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2)[1]);
                    break;
                case "inspect-setup":
                    // The filter is taken from args[2] as it stands, without the '--' screening
                    // used for machine-model.
                    PrintSetupQuestionsWithRuntimeValues(bytes, args.Length > 2 ? args[2] : null);
                    break;
                default:
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_UnknownMode, args[0]));
                    PrintUsage();
                    return 1;
            }

            return 0;
        }
        catch (InvalidDataException ex)
        {
            Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_InvalidFirmwareData, ex.Message));
            return 3;
        }
        catch (IOException ex)
        {
            Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_IOError, ex.Message));
            return 4;
        }
    }

    /// <summary>
    /// Reads the system snapshot and the firmware sources, then builds the OEM provider report from
    /// the WMI part of the sources. It serializes that report, together with tools, platform and
    /// management data, as indented JSON with enums as names and relaxed escaping. A null or
    /// whitespace path prints the JSON; otherwise the file is written as UTF-8 and its path is
    /// printed.
    /// </summary>
    internal static async Task PrintOemInventoryAsync(string? outputPath)
    {
        IFirmwareDataSource dataSource = new LocalFirmwareDataSource();
        var system = await dataSource.ReadSystemSnapshotAsync().ConfigureAwait(false);
        var sources = await FirmwareSourceDiscovery.CaptureAsync().ConfigureAwait(false);
        var report = OemProviderInventoryReport.Build(system, sources.Wmi);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        var json = JsonSerializer.Serialize(new
        {
            CapturedAt = DateTimeOffset.UtcNow,
            report.System,
            report.Summary,
            report.Interfaces,
            sources.Tools,
            sources.Platform,
            sources.Management,
        }, options);

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(json);
            return;
        }

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        // The directory is created only when the full path has one; a path at a drive root yields
        // none.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(fullPath, json, System.Text.Encoding.UTF8).ConfigureAwait(false);
        Console.WriteLine("OEM provider inventory: " + fullPath);
    }

    /// <summary>
    /// Exchange files live in the parent of the current directory, or in the current directory when
    /// it has no parent. Without test-plan.json, a firmware survey is written there as
    /// firmware-survey.json and the run ends with 0. With a plan, the kind 'hii-setting-roundtrip'
    /// selects the HII round trip, and any other or missing kind goes to
    /// RunPersistenceRoundTripAsync.
    /// </summary>
    internal static async Task<int> RunTestHostAsync()
    {
        var exchangeRoot = Directory.GetParent(Environment.CurrentDirectory)?.FullName ?? Environment.CurrentDirectory;
        var planPath = Path.Combine(exchangeRoot, "test-plan.json");
        if (!File.Exists(planPath))
        {
            var survey = await WindowsFirmwareSurvey.CaptureAsync().ConfigureAwait(false);
            var surveyPath = Path.Combine(exchangeRoot, "firmware-survey.json");
            await WriteJsonAsync(surveyPath, survey).ConfigureAwait(false);
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_SurveyComplete, surveyPath));
            return 0;
        }
        // The plan is parsed here only to read 'kind'; the chosen method reads the file again into
        // its own type.
        using var planDocument = JsonDocument.Parse(await File.ReadAllTextAsync(planPath).ConfigureAwait(false));
        return planDocument.RootElement.TryGetProperty("kind", out var planKind)
            && string.Equals(planKind.GetString(), "hii-setting-roundtrip", StringComparison.OrdinalIgnoreCase)
                ? await RunHiiSettingRoundTripAsync(exchangeRoot, planPath).ConfigureAwait(false)
                : await RunPersistenceRoundTripAsync(exchangeRoot, planPath).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one phase per call, with reboots between calls. Without state it writes the test value
    /// and records 'mutation-written'. In 'mutation-written' it checks that the value persisted,
    /// writes the original back and records 'restore-written'. In 'restore-written' it checks the
    /// restore and writes the result file. 100 means another reboot is needed, 0 a full pass, and
    /// each code from 30 to 43 marks one specific failure.
    /// </summary>
    internal static async Task<int> RunHiiSettingRoundTripAsync(string exchangeRoot, string planPath)
    {
        var plan = JsonSerializer.Deserialize<HiiSettingRoundTripPlan>(
            await File.ReadAllTextAsync(planPath).ConfigureAwait(false),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // The kind is checked again because this method reads the plan on its own; a non-blank
        // export path and prompt are also required.
        if (plan is null || !string.Equals(plan.Kind, "hii-setting-roundtrip", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(plan.ExportRelativePath) || string.IsNullOrWhiteSpace(plan.Prompt))
        {
            Console.Error.WriteLine("Invalid HII setting round-trip plan.");
            return 30;
        }

        var export = Path.GetFullPath(Path.Combine(exchangeRoot, plan.ExportRelativePath));
        if (!File.Exists(export))
        {
            Console.Error.WriteLine("HII export not found: " + export);
            return 31;
        }

        var statePath = Path.Combine(exchangeRoot, "hii-mutation-state.json");
        var resultPath = Path.Combine(exchangeRoot, "hii-mutation-result.json");
        var journalPath = Path.Combine(exchangeRoot, "hii-mutation-journal.json");
        // The same journal goes to the snapshot loader and to both writers. Later phases confirm a
        // write by finding a successful Verified entry for the setting's variable in
        // snapshot.Verifications.
        var journal = new FirmwareWriteJournal(journalPath);
        var snapshot = MachineSnapshotLoader.Load(export, useWindowsRuntime: true, journal: journal);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        // Matches a question by trimmed prompt, ignoring case, and by formset title only when the
        // plan gives one. When several questions match, the first is used.
        var setting = model.Settings.FirstOrDefault(x =>
            x.Kind == SettingKind.Question
            && string.Equals(x.Prompt.Trim(), plan.Prompt.Trim(), StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(plan.FormSetTitle) || string.Equals(
                x.Provenance.FormSetTitle?.Trim(), plan.FormSetTitle.Trim(), StringComparison.OrdinalIgnoreCase)));
        if (setting is null)
        {
            Console.Error.WriteLine("HII question not found: " + plan.Prompt);
            return 32;
        }

        HiiSettingRoundTripState? state = null;
        if (File.Exists(statePath))
        {
            state = JsonSerializer.Deserialize<HiiSettingRoundTripState>(
                await File.ReadAllTextAsync(statePath).ConfigureAwait(false),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }

        // A state file that deserializes to null is handled like no state file, which restarts the
        // first phase.
        if (state is null)
        {
            var currentRaw = setting.Current?.Raw;
            // The original raw value must be readable before anything is written, because the
            // restore phase writes it back.
            if (currentRaw is null)
            {
                Console.Error.WriteLine(setting.Prompt + ": current value is not readable.");
                return 33;
            }

            var original = currentRaw.Value;
            if (!setting.Capabilities.CanApply)
            {
                Console.Error.WriteLine(setting.Prompt + ": write path is not applicable: " + setting.Capabilities.Reason);
                return 34;
            }

            var changes = new SettingChangeSet();
            var staged = changes.Stage(setting, plan.NewValue);
            if (!staged.Staged || staged.HasErrors)
            {
                Console.Error.WriteLine("Could not stage mutation: " + string.Join("; ", staged.Issues.Select(x => x.Message)));
                return 35;
            }

            // Exactly one applicable write plan is required. Any other count, or a blocked plan,
            // exits 36 and lists the blockers of every plan.
            var plans = WritePlanner.Plan(model, changes.Changes).ToArray();
            if (plans.Length != 1 || !plans[0].CanApply)
            {
                Console.Error.WriteLine("Mutation write plan is blocked: " + string.Join("; ", plans.SelectMany(x => x.Blockers)));
                return 36;
            }

            var result = new UefiVariableWriter(new WindowsUefiVariableAccess(), journal, FirmwareWriteJournal.CurrentBootUtc).Apply(plans[0]);
            foreach (var step in result.Steps)
            {
                Console.WriteLine($"[{(step.Success ? "PASS" : "FAIL")}] {step.Name}: {step.Detail}");
            }

            if (!result.Success)
            {
                return 37;
            }

            // State is saved only after a successful apply, so a failed write leaves no state file
            // and the next run starts from the first phase again.
            await WriteJsonAsync(statePath, new HiiSettingRoundTripState(
                "mutation-written", setting.Id, setting.Prompt.Trim(), original, plan.NewValue)).ConfigureAwait(false);
            Console.WriteLine($"{setting.Prompt}: {original} -> {plan.NewValue}; reboot required for verification.");
            return 100;
        }

        // The setting must be the one recorded in the first phase; ids compare ordinally.
        if (!string.Equals(state.SettingId, setting.Id, StringComparison.Ordinal))
        {
            Console.Error.WriteLine("Round-trip state does not match the reconstructed setting.");
            return 38;
        }

        if (state.Phase == "mutation-written")
        {
            // Persistence needs two things: a successful Verified journal check for the setting's
            // variable name, and a current raw value equal to the test value.
            var persisted = snapshot.Verifications.Any(x =>
                x.Success && x.Outcome == WriteVerifyOutcome.Verified
                && string.Equals(x.Entry.VariableName, setting.Storage?.Name, StringComparison.Ordinal))
                && setting.Current?.Raw == state.TestValue;
            if (!persisted)
            {
                Console.Error.WriteLine($"{setting.Prompt}: mutation did not persist. Current={setting.Current?.Raw.ToString() ?? "<missing>"} expected={state.TestValue}.");
                return 39;
            }

            var restoreChanges = new SettingChangeSet();
            var restoreStage = restoreChanges.Stage(setting, state.OriginalValue);
            if (!restoreStage.Staged || restoreStage.HasErrors)
            {
                Console.Error.WriteLine("Could not stage restore: " + string.Join("; ", restoreStage.Issues.Select(x => x.Message)));
                return 40;
            }

            // Single throws when the planner returns anything other than exactly one plan.
            var restorePlan = WritePlanner.Plan(model, restoreChanges.Changes).Single();
            var restoreResult = new UefiVariableWriter(new WindowsUefiVariableAccess(), journal, FirmwareWriteJournal.CurrentBootUtc).Apply(restorePlan);
            foreach (var step in restoreResult.Steps)
            {
                Console.WriteLine($"[{(step.Success ? "PASS" : "FAIL")}] restore/{step.Name}: {step.Detail}");
            }

            if (!restoreResult.Success)
            {
                return 41;
            }

            // A record copy with only the phase changed; the id and both values carry over.
            await WriteJsonAsync(statePath, state with { Phase = "restore-written" }).ConfigureAwait(false);
            Console.WriteLine($"{setting.Prompt}: mutation persisted; restore to {state.OriginalValue} written. Reboot required.");
            return 100;
        }

        if (state.Phase == "restore-written")
        {
            var verified = snapshot.Verifications.Any(x =>
                x.Success && x.Outcome == WriteVerifyOutcome.Verified
                && string.Equals(x.Entry.VariableName, setting.Storage?.Name, StringComparison.Ordinal));
            var restored = setting.Current?.Raw == state.OriginalValue;
            // The result file is written whether or not verification passed. restoreResult is
            // always 'PASS' because this phase is only reached after the restore write succeeded.
            // verifyResult needs both the journal check and the read-back original value.
            await WriteJsonAsync(resultPath, new
            {
                plan.Kind,
                settingId = setting.Id,
                prompt = setting.Prompt.Trim(),
                storage = setting.Storage?.Describe(),
                originalValue = state.OriginalValue,
                testValue = state.TestValue,
                restoreResult = "PASS",
                verifyResult = verified && restored ? "PASS" : "FAIL",
                readBackValue = setting.Current?.Raw,
                capabilities = new
                {
                    setting.Capabilities.CanWrite,
                    setting.Capabilities.CanApply,
                    setting.Capabilities.WriteMethod,
                    setting.Capabilities.Activation,
                    setting.Capabilities.WriteTarget,
                },
                completedAt = DateTimeOffset.UtcNow,
            }).ConfigureAwait(false);
            // On a pass the state and journal files are removed, ending the test. On failure they
            // stay, so a later run re-enters the 'restore-written' phase and checks again.
            if (verified && restored)
            {
                File.Delete(statePath);
                if (File.Exists(journalPath))
                {
                    File.Delete(journalPath);
                }

                Console.WriteLine($"{setting.Prompt}: round-trip PASS ({state.OriginalValue} -> {state.TestValue} -> {state.OriginalValue}).");
                return 0;
            }

            Console.Error.WriteLine($"{setting.Prompt}: restore did not persist. Current={setting.Current?.Raw.ToString() ?? "<missing>"} expected={state.OriginalValue}.");
            return 42;
        }

        Console.Error.WriteLine("Unknown HII mutation phase: " + state.Phase);
        return 43;
    }

    /// <summary>
    /// Serializes to UTF-8 bytes first, then creates or truncates the file and writes them while
    /// letting other readers open it. FlushAsync empties the stream buffer, and Flush(flushToDisk:
    /// true) asks the operating system to write through to disk, so state written just before a
    /// reboot is not left in a cache.
    /// </summary>
    internal static async Task WriteJsonAsync<T>(string path, T value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions { WriteIndented = true });
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        await stream.WriteAsync(bytes).ConfigureAwait(false);
        await stream.FlushAsync();
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Expects arguments in this order: uefi-var, operation, GUID, name, and for write also
    /// attributes and hex data. The privilege is enabled before any operation, and failure to
    /// enable it exits 5. Exit 6 means a read found nothing or a delete target could not be read
    /// for a reason other than error 203. Exit 7 means a failed write or delete, and 1 means bad
    /// arguments.
    /// </summary>
    internal static int PrintUefiVariableOperation(string[] arguments)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_UefiVarIsCurrentlySupportedOnWindowsOnly);
            return 5;
        }

        if (arguments.Length < 4 || !Guid.TryParse(arguments[2], out var variableGuid))
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_UsageRendarenFirmwareStandaloneUefiVarReadGuidName);
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneUefiVarWriteGuidNameAttributesHexData);
            return 1;
        }

        var operation = arguments[1].ToLowerInvariant();
        var name = arguments[3];
        var privilege = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
        if (!privilege.Enabled)
        {
            Console.Error.WriteLine(string.Format(
                RENDAREN.Firmware.Cli.Strings.Program_CouldNotEnable, privilege.Name, privilege.NativeError,
                WindowsUefiRuntime.DescribeError(privilege.NativeError)));
            return 5;
        }

        if (operation == "read")
        {
            // Reads with a 65536-byte limit and prints one JSON line whose value is upper-case hex
            // or null.
            var readResult = WindowsUefiRuntime.TryReadVariable(name, variableGuid, 65536);
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
            {
                operation,
                name,
                guid = variableGuid,
                readResult.Available,
                readResult.NativeError,
                value = readResult.Data is null ? null : Convert.ToHexString(readResult.Data),
            }));
            return readResult.Available ? 0 : 6;
        }

        if (operation == "delete")
        {
            // The variable is read first to learn the attributes passed to the delete call.
            var existing = WindowsUefiRuntime.TryReadVariable(name, variableGuid, 65536);
            if (!existing.Available)
            {
                // When the variable cannot be read, native error 203 is reported as success with
                // exit 0; any other error exits 6.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
                {
                    operation,
                    name,
                    guid = variableGuid,
                    Success = existing.NativeError == 203,
                    existing.NativeError,
                    attributes = (string?)null,
                }));
                return existing.NativeError == 203 ? 0 : 6;
            }
            // Falls back to 7 when the read returned no attributes.
            var attributes = existing.Attributes ?? 7u;
            var deleteResult = WindowsUefiRuntime.TryDeleteVariable(name, variableGuid, attributes);
            // A second read confirms removal. Success needs both the delete call to succeed and
            // this read to fail with error 203.
            var absent = WindowsUefiRuntime.TryReadVariable(name, variableGuid, 65536);
            var removed = absent is { Available: false, NativeError: 203 };
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
            {
                operation, name, guid = variableGuid, attributes = $"0x{attributes:X8}",
                Success = deleteResult.Success && removed, deleteResult.NativeError, readAfter = absent.NativeError,
            }));
            return deleteResult.Success && removed ? 0 : 7;
        }

        // A write needs exactly six arguments; any other count reaches the unknown-operation
        // message.
        if (operation == "write" && arguments.Length == 6)
        {
            // NumberStyles.HexNumber does not accept a '0x' prefix, so the prefix is stripped
            // first: '0x27' becomes '27' and parses as 39. Values wider than 32 bits fail to parse
            // and exit 1.
            var attributesText = arguments[4].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? arguments[4][2..]
                : arguments[4];
            if (!uint.TryParse(attributesText, NumberStyles.HexNumber, null, out var attributes))
            {
                Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_InvalidHexadecimalAttributes, arguments[4]));
                return 1;
            }

            byte[] data;
            // Convert.FromHexString rejects odd lengths and non-hex characters; an empty string
            // yields zero bytes.
            try { data = Convert.FromHexString(arguments[5]); }
            catch (FormatException)
            {
                Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_HexDataMustContainAnEvenNumberOfHexadecimalDigits);
                return 1;
            }

            var writeResult = WindowsUefiRuntime.TryWriteVariable(name, variableGuid, data, attributes);
            var readBack = WindowsUefiRuntime.TryReadVariable(name, variableGuid, 65536);
            // Verification compares the written bytes with a fresh read of the variable, byte for
            // byte. A read-back that is not available counts as unverified.
            var verified = readBack.Available && data.AsSpan().SequenceEqual(readBack.Data);
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
            {
                operation,
                name,
                guid = variableGuid,
                attributes = $"0x{attributes:X8}",
                writeResult.Success,
                writeResult.NativeError,
                readBack.Available,
                ReadBackNativeError = readBack.NativeError,
                verified,
                value = readBack.Data is null ? null : Convert.ToHexString(readBack.Data),
            }));
            return writeResult.Success && verified ? 0 : 7;
        }

        Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_UnknownUefiVarOperationOrArguments, operation));
        return 1;
    }

    internal static async Task PrintSurveyAsync()
    {
        var survey = await WindowsFirmwareSurvey.CaptureAsync().ConfigureAwait(false);
        var artifactDirectory = Path.GetFullPath(Path.Combine(
            Environment.CurrentDirectory, "artifacts"));
        Directory.CreateDirectory(artifactDirectory);
        var output = Path.Combine(artifactDirectory, "firmware-survey.json");
        var json = JsonSerializer.Serialize(survey, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(output, json).ConfigureAwait(false);

        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_FirmwareSurvey);
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Firmware, survey.System.FirmwareType ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosVendor, survey.System.BiosVendor ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosVersion, survey.System.BiosVersion ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosDate, survey.System.BiosReleaseDate ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(
            RENDAREN.Firmware.Cli.Strings.Program_System,
            survey.System.SystemManufacturer ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown_47, survey.System.SystemProductName ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown_47).TrimEnd());
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_UefiRuntime, survey.UefiRuntimeAvailable ? RENDAREN.Firmware.Cli.Strings.Program_Available : RENDAREN.Firmware.Cli.Strings.Program_Unavailable_53));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_RawSmbiosBytes, survey.RawSmbiosBytes));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_LegacyFirmTableS, survey.LegacyFirmwareTableCount));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Tpm2Acpi, survey.HasTpm2AcpiTable ? RENDAREN.Firmware.Cli.Strings.Program_Present : RENDAREN.Firmware.Cli.Strings.Program_NotFound));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Saved, output));
        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_UefiGlobalVariables);
        if (survey.UefiVariables.Count == 0)
        {
            Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_NoneReadableProbed);
        }
        else
        {
            foreach (var variable in survey.UefiVariables)
            {
                // A variable that could not be read prints its native error and the error's
                // description instead of data.
                var value = variable.Available
                    ? Convert.ToHexString(variable.Data!)
                    : string.Format(RENDAREN.Firmware.Cli.Strings.Program_Unavailable_56, variable.NativeError, WindowsUefiRuntime.DescribeError(variable.NativeError));
                Console.WriteLine("  " + variable.Name + ": " + value);
            }
        }

        Console.WriteLine();
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_AcpiTables, survey.AcpiTables.Count));
        Console.WriteLine(survey.AcpiTables.Count == 0
            ? RENDAREN.Firmware.Cli.Strings.Program_None
            : "  " + string.Join(", ", survey.AcpiTables));
    }

    /// <summary>
    /// Uses the given export path, or else mounts the EFI system partition and reads the collector
    /// output there. Config text, variable snapshot and preboot result files found beside the
    /// export are copied into artifacts. Their value blocks feed runtime evaluation while each
    /// package list is printed. After a successful mount, every return path unmounts the partition.
    /// </summary>
    internal static int CollectAndSummarize(string? exportArgument)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_CollectIsCurrentlySupportedOnWindowsOnly);
            return 5;
        }

        string? mountedDrive = null;
        string exportDirectory, exportPath;
        if (!string.IsNullOrWhiteSpace(exportArgument))
        {
            exportPath = Path.GetFullPath(exportArgument);
            if (!File.Exists(exportPath))
            {
                Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_HiiExportNotFound, exportPath));
                return 2;
            }

            exportDirectory = Path.GetDirectoryName(exportPath)!;
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_UsingHiiExport, exportPath));
        }
        else
        {
            // Tries drive letters from Z down to D, 23 in all, and takes the first one with no
            // existing root directory. default(char) means no letter was free, which gives exit 4.
            var candidateLetter = Enumerable.Range('D', 'Z' - 'D' + 1).Select(x => (char)x).Reverse().FirstOrDefault(x => !Directory.Exists($"{x}:\\"));
            if (candidateLetter == default)
            {
                Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_NoFreeDriveLetterIsAvailableToMountTheEfiSystemPartition);
                return 4;
            }

            mountedDrive = $"{candidateLetter}:";
            // mountvol with /S mounts the EFI system partition at the chosen letter; a non-zero
            // exit gives 5.
            if (RunProcess("mountvol.exe", mountedDrive + " /S") != 0)
            {
                Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_CouldNotMountTheEfiSystemPartitionRunThisCommandFromAnElevatedTer);
                return 5;
            }

            var rendarenDirectory = Path.Combine(mountedDrive + "\\", "EFI", "RENDAREN");
            exportPath = Path.Combine(rendarenDirectory, "hii-export.bin");
            exportDirectory = rendarenDirectory;
            // When the export is missing, the collector status and a listing of the collector
            // directory are printed to help diagnose the boot run. This branch lies outside the
            // try/finally, so it unmounts explicitly before returning 2.
            if (!File.Exists(exportPath))
            {
                Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_HiiExportNotFound, exportPath));
                var statusPath = Path.Combine(rendarenDirectory, "collector-status.txt");
                if (File.Exists(statusPath))
                {
                    // The status marker is read as UTF-16, and trailing NUL, CR and LF characters
                    // are trimmed.
                    var status = File.ReadAllText(statusPath, System.Text.Encoding.Unicode).TrimEnd('\0', '\r', '\n');
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_CollectorStatus, status));
                }
                else
                {
                    Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_CollectorStatusMarkerNotFoundTheEfiApplicationProbablyDidNotStart);
                }

                if (Directory.Exists(rendarenDirectory))
                {
                    var files = Directory.GetFiles(rendarenDirectory).Select(Path.GetFileName).Where(x => x is not null).Cast<string>().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                    if (files.Length == 0)
                    {
                        Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_EfiRendarenIsEmpty);
                    }
                    else
                    {
                        Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_EfiRendarenContains, string.Join(", ", files)));
                    }
                }

                if (RunProcess("mountvol.exe", mountedDrive + " /D") != 0)
                {
                    Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_WarningCouldNotUnmountEfiSystemPartitionFrom, mountedDrive));
                }

                return 2;
            }
        }

        // From here on, the finally block unmounts a mounted partition even when parsing throws.
        try
        {
            var payload = File.ReadAllBytes(exportPath);
            var export = UefiHiiExportReader.Read(payload);
            var artifactsDirectory = Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, "artifacts"));
            Directory.CreateDirectory(artifactsDirectory);
            var artifactExportPath = Path.Combine(artifactsDirectory, "hii-export.bin");
            // Skipped when the input already is the artifact copy, so a file is never copied onto
            // itself.
            if (!string.Equals(exportPath, artifactExportPath, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(exportPath, artifactExportPath, true);
            }

            var configSourcePath = exportDirectory is null ? null : Path.Combine(exportDirectory, "hii-config.txt");
            string? configArtifactPath = null;
            var configBlocks = new List<HiiConfigSnapshotBlock>();
            if (configSourcePath is not null && File.Exists(configSourcePath))
            {
                configArtifactPath = Path.Combine(artifactsDirectory, "hii-config.txt");
                if (!string.Equals(configSourcePath, configArtifactPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(configSourcePath, configArtifactPath, true);
                }

                // The config text is read as UTF-16 from its source location and parsed into value
                // blocks.
                configBlocks.AddRange(HiiConfigSnapshotParser.Parse(File.ReadAllText(configSourcePath, System.Text.Encoding.Unicode)));
            }

            string? resultArtifactPath = null;
            var resultSourcePath = exportDirectory is null ? null : Path.Combine(exportDirectory, "rendaren-hii-preboot-result.txt");
            if (resultSourcePath is not null && File.Exists(resultSourcePath))
            {
                resultArtifactPath = Path.Combine(artifactsDirectory, "rendaren-hii-preboot-result.txt");
                if (!string.Equals(resultSourcePath, resultArtifactPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(resultSourcePath, resultArtifactPath, true);
                }

                // Only when reading from the mounted partition, the result file is moved to
                // '.last.txt', replacing any earlier one. A later collect then finds no result
                // unless a new one was written. An explicit export path leaves its result file in
                // place.
                if (mountedDrive is not null)
                {
                    var lastResultPath = Path.Combine(exportDirectory!, "rendaren-hii-preboot-result.last.txt");
                    File.Move(resultSourcePath, lastResultPath, true);
                }
            }

            string? varStoreArtifactPath = null;
            var varStoreBlockCount = 0;
            var varStoreSourcePath = exportDirectory is null ? null : Path.Combine(exportDirectory, "hii-efivars.bin");
            if (varStoreSourcePath is not null && File.Exists(varStoreSourcePath))
            {
                varStoreArtifactPath = Path.Combine(artifactsDirectory, "hii-efivars.bin");
                if (!string.Equals(varStoreSourcePath, varStoreArtifactPath, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(varStoreSourcePath, varStoreArtifactPath, true);
                }

                // Variable snapshot blocks are appended after any config blocks in the same list.
                var varStoreBlocks = HiiEfiVarSnapshotReader.Read(File.ReadAllBytes(varStoreSourcePath));
                varStoreBlockCount = varStoreBlocks.Count;
                configBlocks.AddRange(varStoreBlocks);
            }

            Console.WriteLine(string.Format(
                RENDAREN.Firmware.Cli.Strings.Program_CollectedHiiExportBytesBytePayload,
                payload.Length, export.Payload.Length));
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_PackageLists, export.PackageLists.Count));
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Saved_113, artifactExportPath));
            Console.WriteLine(configArtifactPath is null
                ? RENDAREN.Firmware.Cli.Strings.Program_HiiConfigSnapshotNotFound
                : string.Format(RENDAREN.Firmware.Cli.Strings.Program_HiiConfigSnapshot, configArtifactPath));
            Console.WriteLine(varStoreArtifactPath is null
                ? RENDAREN.Firmware.Cli.Strings.Program_IfrEfiVariableSnapshotNotFound
                : string.Format(RENDAREN.Firmware.Cli.Strings.Program_IfrEfiVariableSnapshotVariableS, varStoreArtifactPath, varStoreBlockCount));
            Console.WriteLine(resultArtifactPath is null
                ? RENDAREN.Firmware.Cli.Strings.Program_PrebootRouteconfigResultNotFound
                : string.Format(RENDAREN.Firmware.Cli.Strings.Program_PrebootRouteconfigResult, resultArtifactPath));
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_RuntimeValueBlocks, configBlocks.Count));
            // Failing to enable the privilege is only a warning; printing continues.
            var privilege = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
            if (!privilege.Enabled)
            {
                Console.Error.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_WarningCouldNotEnableRuntimeConditionEvaluationWillBeUnavailable, privilege.Name) +
                    string.Format(RENDAREN.Firmware.Cli.Strings.Program_Message, privilege.NativeError, WindowsUefiRuntime.DescribeError(privilege.NativeError)));
            }

            foreach (var packageList in export.PackageLists)
            {
                Console.WriteLine();
                Console.WriteLine(string.Format(
                    RENDAREN.Firmware.Cli.Strings.Program_HiiPackageListBytes,
                    packageList.Guid, packageList.PackageStream.Length));
                // Each package list is printed with runtime evaluation on and the same combined
                // value blocks.
                PrintFirmwareSetup(
                    packageList.PackageStream,
                    evaluateRuntime: true,
                    configBlocks: configBlocks);
            }

            return 0;
        }
        finally
        {
            if (mountedDrive is not null && RunProcess("mountvol.exe", mountedDrive + " /D") != 0)
            {
                Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_WarningCouldNotUnmountEfiSystemPartitionFrom, mountedDrive));
            }
        }
    }

    /// <summary>
    /// Locates the collector EFI file, adds a route agent found in the same directory, and
    /// schedules a one-shot boot, printing each step and the boot number. A missing collector exits
    /// 2, and so does a FileNotFoundException from scheduling. The listed IO, data, operation and
    /// access errors exit 5.
    /// </summary>
    internal static int PrepareCollectorBoot(string? collectorArgument)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_PrepareIsCurrentlySupportedOnWindowsOnly);
            return 5;
        }

        var collectorPath = ResolveCollectorPath(collectorArgument);
        if (!File.Exists(collectorPath))
        {
            Console.Error.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_CollectorNotFound, collectorPath));
            Console.Error.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_BuildItFirstWithScriptsBuildUefiCollectorPs1OrPassTheEfiPathExpli);
            return 2;
        }

        var routeAgentPath = Path.Combine(
            Path.GetDirectoryName(collectorPath) ?? Environment.CurrentDirectory,
            "RendarenHiiRouteAgent.efi");
        var routeAgent = File.Exists(routeAgentPath) ? routeAgentPath : null;
        try
        {
            var scheduled = WindowsCollectorBootScheduler.Schedule(new CollectorBootScheduleRequest(collectorPath, routeAgent));
            foreach (var step in scheduled.Steps)
            {
                Console.WriteLine(step);
            }

            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_OneShotUefiBootPreparedBootX4RendarenFirmwareHiiCollector, scheduled.BootNumber));
            Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RebootTheMachineTheCollectorWillRunOnceWriteEfiRendarenHiiExportBinThe);
            return 0;
        }
        catch (FileNotFoundException ex)
        {
            // FileNotFoundException derives from IOException, so this clause has to come before
            // the filtered one to keep exit 2.
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        catch (Exception ex) when (
            ex is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(string.Format(
                RENDAREN.Firmware.Cli.Strings.Program_CouldNotPrepareOneShotCollectorBoot, ex.Message));
            return 5;
        }
    }

    /// <summary>
    /// An explicit argument always wins. Otherwise artifacts/RendarenHiiCollector.efi under the
    /// current directory is used when present, or else the same name five directories above the
    /// application base directory. That last path is returned without checking that it exists; the
    /// caller reports a missing file.
    /// </summary>
    internal static string ResolveCollectorPath(string? argument)
    {
        if (!string.IsNullOrWhiteSpace(argument))
        {
            return Path.GetFullPath(argument);
        }

        var workspaceArtifact = Path.GetFullPath(Path.Combine(
            Environment.CurrentDirectory, "artifacts", "RendarenHiiCollector.efi"));
        if (File.Exists(workspaceArtifact))
        {
            return workspaceArtifact;
        }

        return Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "..", "artifacts", "RendarenHiiCollector.efi"));
    }

    /// <summary>
    /// Starts the program without a shell and without redirecting its output, so its messages reach
    /// this console, then blocks until it exits. Returns the exit code, or -1 when no process was
    /// started.
    /// </summary>
    internal static int RunProcess(string fileName, string arguments)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false
        };
        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process is null)
        {
            return -1;
        }

        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// Prints whether the privilege was enabled, then reads SecureBoot even when it was not, so the
    /// read error is shown too. The same GUID is reused for the boot variables.
    /// </summary>
    internal static void PrintUefiRuntimeProbe()
    {
        var privilege = WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Privilege, privilege.Name));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Enabled, privilege.Enabled));
        if (!privilege.Enabled)
        {
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Win32Error, privilege.NativeError, WindowsUefiRuntime.DescribeError(privilege.NativeError)));
        }

        var globalVariable = Guid.Parse("8BE4DF61-93CA-11D2-AA0D-00E098032B8C");
        var secureBoot = WindowsUefiRuntime.TryReadVariable("SecureBoot", globalVariable, 65536);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_UefiRuntimeVariableProbe);
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Secureboot, secureBoot.Available ? Convert.ToHexString(secureBoot.Data!) : RENDAREN.Firmware.Cli.Strings.Program_Unavailable_53));
        if (!secureBoot.Available)
        {
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Win32Error_202, secureBoot.NativeError, WindowsUefiRuntime.DescribeError(secureBoot.NativeError)));
        }

        PrintBootConfiguration(globalVariable);
        PrintFirmwareTableProbe();
    }

    /// <summary>
    /// Lists the table ids of each of three providers and reads every table. Having no ids with
    /// native error 0 prints 'no tables', while a non-zero error prints its description. ACPI ids
    /// are formatted by FormatTableId and their headers decoded, with decode errors reported per
    /// table. Other providers print the id as 8 hex digits and the size.
    /// </summary>
    internal static void PrintFirmwareTableProbe()
    {
        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_WindowsFirmwareTableProviders);
        foreach (var provider in new[] { "ACPI", "RSMB", "FIRM" })
        {
            var tables = WindowsFirmwareTables.Enumerate(provider);
            if (tables.TableIds.Count == 0)
            {
                var reason = tables.NativeError == 0
                    ? RENDAREN.Firmware.Cli.Strings.Program_NoTables
                    : string.Format(RENDAREN.Firmware.Cli.Strings.Program_Unavailable_56, tables.NativeError, WindowsFirmwareTables.DescribeError(tables.NativeError));
                Console.WriteLine("  " + provider + ": " + reason);
                continue;
            }

            Console.WriteLine("  " + provider + ":");
            foreach (var id in tables.TableIds)
            {
                var table = WindowsFirmwareTables.Read(provider, id);
                var label = provider == "ACPI"
                    ? WindowsFirmwareTables.FormatTableId(id)
                    : $"0x{id:X8}";
                if (!table.Available)
                {
                    Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Unavailable, label, table.NativeError));
                }
                else if (provider == "ACPI")
                {
                    try
                    {
                        var acpi = WindowsFirmwareTables.DecodeAcpiHeader(table.Data);
                        Console.WriteLine(
                            string.Format(RENDAREN.Firmware.Cli.Strings.Program_BRevision, label, table.Data.Length, acpi.Revision) +
                            string.Format(RENDAREN.Firmware.Cli.Strings.Program_OemTable, acpi.OemId, acpi.OemTableId));
                    }
                    catch (InvalidDataException ex)
                    {
                        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BInvalid, label, table.Data.Length, ex.Message));
                    }
                }
                else
                {
                    Console.WriteLine($"    {label}: {table.Data.Length}B");
                }
            }
        }
    }

    /// <summary>
    /// Reads BootCurrent, BootNext and BootOrder, and prints a missing BootNext as not set whatever
    /// the error. Without BootOrder the method stops there. Otherwise each listed entry is read as
    /// Boot plus four hex digits, so entry 0x3 reads Boot0003, and a decode failure is reported for
    /// that entry only.
    /// </summary>
    internal static void PrintBootConfiguration(Guid globalVariable)
    {
        var bootCurrent = WindowsUefiRuntime.TryReadVariable("BootCurrent", globalVariable, 65536);
        var bootNext = WindowsUefiRuntime.TryReadVariable("BootNext", globalVariable, 65536);
        var bootOrder = WindowsUefiRuntime.TryReadVariable("BootOrder", globalVariable, 65536);

        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_UefiBootVariables);
        if (bootCurrent.Available)
        {
            Console.WriteLine($"  BootCurrent: Boot{UefiBootVariableDecoder.DecodeUInt16(bootCurrent.Data!, "BootCurrent"):X4}");
        }
        else
        {
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BootcurrentUnavailable, bootCurrent.NativeError));
        }

        if (bootNext.Available)
        {
            Console.WriteLine($"  BootNext:    Boot{UefiBootVariableDecoder.DecodeUInt16(bootNext.Data!, "BootNext"):X4}");
        }
        else
        {
            Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_BootnextNotSet);
        }

        if (!bootOrder.Available)
        {
            Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BootorderUnavailable, bootOrder.NativeError));
            return;
        }

        var order = UefiBootVariableDecoder.DecodeBootOrder(bootOrder.Data!);
        Console.WriteLine("  BootOrder:   " + string.Join(", ", order.Select(x => $"Boot{x:X4}")));
        foreach (var bootNumber in order)
        {
            var variableName = $"Boot{bootNumber:X4}";
            var result = WindowsUefiRuntime.TryReadVariable(variableName, globalVariable, 65536);
            if (!result.Available)
            {
                Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Unavailable, variableName, result.NativeError));
                continue;
            }

            try
            {
                var option = UefiBootVariableDecoder.DecodeBootOption(bootNumber, result.Data!);
                Console.WriteLine($"    {variableName}: {option.Description} " +
                    string.Format(RENDAREN.Firmware.Cli.Strings.Program_AttributesXX8OptionalB, option.Attributes, option.OptionalData.Length));
                Console.WriteLine("      " + UefiDevicePathDecoder.Decode(option.DevicePath));
            }
            catch (InvalidDataException ex)
            {
                Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Invalid, variableName, ex.Message));
            }
        }
    }

    /// <summary>
    /// Reads the system snapshot through the Windows data source and prints firmware and system
    /// identity, with unknown placeholders for missing values.
    /// </summary>
    internal static async Task PrintSystemSnapshotAsync()
    {
        IFirmwareDataSource source = new WindowsFirmwareDataSource();
        var snapshot = await source.ReadSystemSnapshotAsync().ConfigureAwait(false);

        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Source, source.Name));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Firmware_236, snapshot.FirmwareType ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosVendor_237, snapshot.BiosVendor ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosVersion_238, snapshot.BiosVersion ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_BiosDate_239, snapshot.BiosReleaseDate ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown));
        Console.WriteLine(string.Format(
            RENDAREN.Firmware.Cli.Strings.Program_System_146, snapshot.SystemManufacturer ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown_47, snapshot.SystemProductName ?? RENDAREN.Firmware.Cli.Strings.Program_Unknown_47).TrimEnd());
    }

    /// <summary>
    /// Parses the package stream and prints each package's offset, type and length. Forms packages
    /// are also listed as IFR, indented two spaces. String packages print their language and every
    /// string id with its text.
    /// </summary>
    internal static void PrintHiiPackages(ReadOnlySpan<byte> data)
    {
        var packages = HiiPackageListParser.ParsePackages(data);
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_HiiPackages, packages.Count));
        foreach (var package in packages)
        {
            Console.WriteLine($"0x{package.Offset:X8}  {package.Header.Type,-16}  " + string.Format(RENDAREN.Firmware.Cli.Strings.Program_Length, package.Header.Length));
            if (package.Header.Type == HiiPackageType.Forms)
            {
                PrintIfrOpcodes(package.Data, "  ");
            }
            else if (package.Header.Type == HiiPackageType.Strings)
            {
                var strings = HiiStringPackageParser.Parse(package.Data);
                Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_LanguageStrings, strings.Language, strings.Strings.Count));
                foreach (var item in strings.Strings)
                {
                    Console.WriteLine($"    #{item.Key}: {item.Value}");
                }
            }
        }
    }

    /// <summary>
    /// Parses the raw opcodes and prints their count, then prints the decoded elements. Each
    /// element is indented two spaces per depth level after the prefix, so depth 3 gives six
    /// spaces. Switch arms are tried top to bottom, the first matching type chooses the line, and
    /// unlisted types print their Type name.
    /// </summary>
    internal static void PrintIfrOpcodes(ReadOnlySpan<byte> data, string indentPrefix = "")
    {
        var opcodes = IfrParser.Parse(data);
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_IfrOpcodes, indentPrefix, opcodes.Count));
        foreach (var element in IfrSemanticDecoder.Decode(opcodes))
        {
            var indent = new string(' ', element.Depth * 2);
            var description = element switch
            {
                IfrFormSet formSet => $"FORM_SET guid={formSet.Guid} title=#{formSet.TitleStringId} help=#{formSet.HelpStringId}",
                IfrForm form => $"FORM id=0x{form.FormId:X4} title=#{form.TitleStringId}",
                IfrVarStore store => $"VARSTORE id=0x{store.VarStoreId:X4} name={store.Name} size={store.Size} guid={store.Guid}",
                IfrVarStoreEfi store => $"VARSTORE_EFI id=0x{store.VarStoreId:X4} name={store.Name} size={store.Size} attributes=0x{store.Attributes:X8} guid={store.Guid}",
                IfrVarStoreNameValue store => $"VARSTORE_NAME_VALUE id=0x{store.VarStoreId:X4} guid={store.Guid}",
                IfrNumericQuestion question => $"{question.QuestionType.ToString().ToUpperInvariant()} question=0x{question.QuestionId:X4} prompt=#{question.PromptStringId} min={question.Minimum} max={question.Maximum} step={question.Step} store=0x{question.VarStoreId:X4}",
                IfrCheckboxQuestion question => $"CHECKBOX question=0x{question.QuestionId:X4} prompt=#{question.PromptStringId} flags=0x{question.Flags:X2} store=0x{question.VarStoreId:X4}",
                IfrOneOfOption option => $"OPTION text=#{option.OptionStringId} value={FormatValue(option.Value)} flags=0x{option.Flags:X2}",
                IfrDefault defaultValue => $"DEFAULT id=0x{defaultValue.DefaultId:X4} value={FormatValue(defaultValue.Value)}",
                IfrQuestion question => $"{question.QuestionType.ToString().ToUpperInvariant()} question=0x{question.QuestionId:X4} prompt=#{question.PromptStringId} help=#{question.HelpStringId} store=0x{question.VarStoreId:X4} info=0x{question.VarStoreInfo:X4} flags=0x{question.QuestionFlags:X2}",
                IfrUnknownElement unknown => $"OP 0x{unknown.RawOpcode:X2}",
                _ => element.Type.ToString()
            };

            Console.WriteLine($"{indentPrefix}{indent}0x{element.Offset:X6}  {description}");
        }
    }
    /// <summary>
    /// Prints the static setup entries as one JSON line each; no runtime values are read here. For
    /// every forms package in every package list, it builds the setup model with that list's string
    /// packages. packageIndex counts all packages in the list, including those that are not forms.
    /// </summary>
    internal static void PrintSetupQuestionsWithRuntimeValues(byte[] data, string? promptFilter)
    {
        var export = UefiHiiExportReader.Read(data);
        foreach (var indexedList in export.PackageLists.Select((list, index) => (list, index)))
        {
            var packageList = indexedList.list;
            var packageListIndex = indexedList.index;
            var packages = HiiPackageListParser.ParsePackages(packageList.PackageStream);
            var strings = packages
                .Where(x => x.Header.Type == HiiPackageType.Strings)
                .Select(x => HiiStringPackageParser.Parse(x.Data))
                .ToArray();

            foreach (var indexedPackage in packages.Select((package, index) => (package, index)))
            {
                var package = indexedPackage.package;
                var packageIndex = indexedPackage.index;
                if (package.Header.Type != HiiPackageType.Forms)
                {
                    continue;
                }

                var opcodes = IfrParser.Parse(package.Data);
                foreach (var formSet in FirmwareSetupModelBuilder.Build(IfrSemanticDecoder.Decode(opcodes), strings).FormSets)
                {
                    foreach (var form in formSet.Forms)
                    {
                        foreach (var entry in form.Entries)
                        {
                            // A filter keeps an entry whose prompt, form title or formset title
                            // contains it, ignoring case.
                            if (promptFilter is not null
                                && !entry.Prompt.Contains(promptFilter, StringComparison.OrdinalIgnoreCase)
                                && !form.Title.Contains(promptFilter, StringComparison.OrdinalIgnoreCase)
                                && !formSet.Title.Contains(promptFilter, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // The raw opcode is found by matching the entry's source offset inside
                            // the same forms package; no match leaves both raw fields null.
                            var rawOpcode = opcodes.FirstOrDefault(x => x.Offset == entry.SourceOffset);
                            var record = new
                            {
                                packageListIndex,
                                packageListGuid = packageList.Guid,
                                packageIndex,
                                packageGuid = formSet.Guid,
                                formSet = formSet.Title,
                                form.FormId,
                                form = form.Title,
                                Kind = entry.Kind.ToString(),
                                entry.Prompt,
                                entry.Help,
                                entry.SourceOffset,
                                RawOpcode = rawOpcode is null
                                    ? null
                                    : $"0x{rawOpcode.Header.OpCode:X2}",
                                RawOpcodePayload = rawOpcode is null
                                    ? null
                                    : Convert.ToHexString(rawOpcode.Payload),
                                entry.Question,
                                entry.TextTwo,
                                entry.Flags,
                                entry.DefaultId,
                                entry.Conditions
                            };
                            Console.WriteLine(JsonSerializer.Serialize(record));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Decodes every forms package of the stream and joins them into one setup model, then prints
    /// each formset, form and question with its conditions and options. When evaluateRuntime is set
    /// on Windows, each formset gets a composite value source. Values print only if that source can
    /// report an origin, and state is evaluated only for questions that have conditions.
    /// </summary>
    internal static void PrintFirmwareSetup(
        ReadOnlySpan<byte> data,
        bool evaluateRuntime = false,
        IReadOnlyList<HiiConfigSnapshotBlock>? configBlocks = null)
    {
        var packages = HiiPackageListParser.ParsePackages(data);
        var strings = packages
            .Where(x => x.Header.Type == HiiPackageType.Strings)
            .Select(x => HiiStringPackageParser.Parse(x.Data))
            .ToArray();
        var opcodes = packages
            .Where(x => x.Header.Type == HiiPackageType.Forms)
            .SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data)))
            .ToArray();
        var model = FirmwareSetupModelBuilder.Build(opcodes, strings);
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_SetupFormSets, model.FormSets.Count));
        foreach (var formSet in model.FormSets)
        {
            IFirmwareSetupQuestionValueSource? valueSource = null;
            if (evaluateRuntime && OperatingSystem.IsWindows())
            {
                // Config snapshot blocks, when there are any, are added before the live Windows
                // runtime source.
                var sources = new List<IFirmwareSetupQuestionValueSource>();
                if (configBlocks is not null && configBlocks.Count > 0)
                {
                    sources.Add(new HiiConfigSnapshotQuestionValueSource(formSet, configBlocks));
                }

                sources.Add(new WindowsFirmwareSetupQuestionValueSource(formSet));
                valueSource = new CompositeFirmwareSetupQuestionValueSource(sources.ToArray());
            }

            Console.WriteLine();
            Console.WriteLine($"[{formSet.Title}]  {formSet.Guid}");
            if (!string.IsNullOrWhiteSpace(formSet.Help))
            {
                Console.WriteLine("  " + formSet.Help);
            }

            foreach (var form in formSet.Forms)
            {
                Console.WriteLine($"  FORM 0x{form.FormId:X4}: {form.Title}");
                foreach (var question in form.Questions)
                {
                    Console.WriteLine($"    {question.Type.ToUpperInvariant()} 0x{question.QuestionId:X4}: {question.Prompt} " +
                        $"[store=0x{question.VarStoreId:X4}, info=0x{question.VarStoreInfo:X4}]");
                    if (!string.IsNullOrWhiteSpace(question.Help))
                    {
                        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Help, question.Help));
                    }

                    if (valueSource is IFirmwareSetupQuestionValueSourceWithOrigin originAwareValueSource &&
                        originAwareValueSource.TryGetQuestionValue(
                            question.QuestionId,
                            out var questionValue,
                            out var valueOrigin))
                    {
                        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_ValueRead, questionValue, FormatValueOrigin(valueOrigin)));
                    }

                    foreach (var condition in question.Conditions)
                    {
                        var expression = condition.Expression.Count == 0
                            ? RENDAREN.Firmware.Cli.Strings.Program_Empty
                            : string.Join(
                                " ",
                                condition.Expression.Select(FormatExpressionToken));
                        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Condition, condition.Type, expression));
                    }

                    if (valueSource is not null && question.Conditions.Count > 0)
                    {
                        var state = FirmwareSetupQuestionStateEvaluator.Evaluate(question, valueSource);
                        // Flags are collected in a fixed order; with none set the question prints
                        // as active.
                        var activeFlags = new List<string>(4);
                        if (state.Suppressed)
                        {
                            activeFlags.Add(RENDAREN.Firmware.Cli.Strings.Program_Suppressed);
                        }

                        if (state.GrayedOut)
                        {
                            activeFlags.Add(RENDAREN.Firmware.Cli.Strings.Program_Grayed);
                        }

                        if (state.Disabled)
                        {
                            activeFlags.Add(RENDAREN.Firmware.Cli.Strings.Program_Disabled);
                        }

                        if (state.HasUnknownConditions)
                        {
                            activeFlags.Add(RENDAREN.Firmware.Cli.Strings.Program_Unknown);
                        }

                        Console.WriteLine(string.Format(
                            RENDAREN.Firmware.Cli.Strings.Program_State,
                            activeFlags.Count == 0
                                ? RENDAREN.Firmware.Cli.Strings.Program_Active
                                : string.Join(", ", activeFlags)));
                    }

                    foreach (var option in question.Options)
                    {
                        // A leading '*' marks a default option.
                        Console.WriteLine($"      {(option.IsDefault ? "*" : " ")} {option.Text} = {option.Value}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps each value origin to its label; any origin not listed prints as unknown.
    /// </summary>
    internal static string FormatValueOrigin(FirmwareSetupValueOrigin origin) => origin switch
    {
        FirmwareSetupValueOrigin.BootHiiSnapshot => RENDAREN.Firmware.Cli.Strings.Program_BootSnapshot,
        FirmwareSetupValueOrigin.WindowsUefiRuntime => RENDAREN.Firmware.Cli.Strings.Program_WindowsRuntime,
        FirmwareSetupValueOrigin.DerivedSetupState => RENDAREN.Firmware.Cli.Strings.Program_Derived,
        FirmwareSetupValueOrigin.OemHiiNameValue => RENDAREN.Firmware.Cli.Strings.Program_Oem,
        _ => RENDAREN.Firmware.Cli.Strings.Program_Unknown
    };

    /// <summary>
    /// Uses the first form that applies: question id with detail, question id alone, detail alone,
    /// value alone, then the bare type. A token of type T with question 0x12 and detail '3' prints
    /// 'T(q=0x0012,3)', and its value is then ignored.
    /// </summary>
    internal static string FormatExpressionToken(FirmwareSetupExpressionToken token)
    {
        if (token.QuestionId is { } questionId && token.Detail is not null)
        {
            return $"{token.Type}(q=0x{questionId:X4},{token.Detail})";
        }

        if (token.QuestionId is { } id)
        {
            return $"{token.Type}(q=0x{id:X4})";
        }

        if (token.Detail is not null)
        {
            return $"{token.Type}({token.Detail})";
        }

        if (token.Value is { } value)
        {
            return $"{token.Type}({value})";
        }

        return token.Type;
    }

    /// <summary>
    /// Prints the unsigned value in decimal when there is one, else the raw bytes as hex: type T
    /// holding 5 prints 'T:5'.
    /// </summary>
    internal static string FormatValue(IfrTypedValue value)
    {
        return value.UnsignedValue is { } unsigned
            ? $"{value.Type}:{unsigned}"
            : $"{value.Type}:{Convert.ToHexString(value.Raw)}";
    }

    /// <summary>
    /// Writes the usage text to standard output; callers print their errors to standard error
    /// first.
    /// </summary>
    internal static void PrintUsage()
    {
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneResearchHarness);
        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_Usage);
        Console.WriteLine("  RENDAREN.Firmware.Cli system");
        Console.WriteLine("  RENDAREN.Firmware.Cli uefi");
        Console.WriteLine("  RENDAREN.Firmware.Cli survey");
        Console.WriteLine("  RENDAREN.Firmware.Cli firmware-sources [--output=file] [--management-config=file] (OEM, Redfish, AMT; JSON, read only)");
        Console.WriteLine("  RENDAREN.Firmware.Cli oem-inventory [--output=file]                (alias for firmware-sources)");
        Console.WriteLine("  RENDAREN.Firmware.Cli uefi-var read <guid> <name>");
        Console.WriteLine("  RENDAREN.Firmware.Cli uefi-var write <guid> <name> <attributes-hex> <hex-data>");
        Console.WriteLine("  RENDAREN.Firmware.Cli test-host");
        Console.WriteLine("  RENDAREN.Firmware.Cli prepare [RendarenHiiCollector.efi]");
        Console.WriteLine("  RENDAREN.Firmware.Cli collect [hii-export.bin]");
        Console.WriteLine("  RENDAREN.Firmware.Cli compare-hii <live-hii-export.bin> <offline-hii-export.bin> [--output=compare.json]");
        Console.WriteLine("  RENDAREN.Firmware.Cli hii <package-stream.bin>");
        Console.WriteLine("  RENDAREN.Firmware.Cli ifr <ifr-stream.bin>");
        Console.WriteLine("  RENDAREN.Firmware.Cli setup <package-stream.bin>");
        Console.WriteLine("  RENDAREN.Firmware.Cli inspect-setup <hii-export.bin> [prompt-filter]");
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneMachineModelHiiExportBinPromptFilterJsonLine);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneEvidenceUsage);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneLiveCoverageHiiExportBinNoWmiReadOnly);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneBackendGapsUsage);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneMappingSkeletonsUsage);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneMappingCandidatesUsage);
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_RendarenFirmwareStandaloneOnboardUsage);
    }

    /// <summary>
    /// Loads the snapshot, builds the model, and prints each setting as one unindented JSON line
    /// with enums as names. A filter keeps settings whose prompt or provenance form title contains
    /// it, ignoring case; a null form title never matches.
    /// </summary>
    internal static void PrintMachineModel(string path, string? promptFilter)
    {
        var snapshot = MachineSnapshotLoader.Load(path);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() }, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        foreach (var setting in model.Settings)
        {
            if (promptFilter is not null
                && !setting.Prompt.Contains(promptFilter, StringComparison.OrdinalIgnoreCase)
                && setting.Provenance.FormTitle?.Contains(promptFilter, StringComparison.OrdinalIgnoreCase) != true)
            {
                continue;
            }

            Console.WriteLine(JsonSerializer.Serialize(new
            {
                setting.Id,
                setting.Kind,
                setting.Source,
                Prompt = setting.Prompt.Trim(),
                setting.ValueType,
                setting.Provenance,
                Storage = setting.Storage is null ? null : new
                {
                    setting.Storage.Kind,
                    setting.Storage.Name,
                    setting.Storage.Guid,
                    setting.Storage.VarStoreId,
                    setting.Storage.Offset,
                    setting.Storage.Width,
                    setting.Storage.DeclaredSize,
                },
                Live = setting.Live is null ? null : new { setting.Live.State, setting.Live.Detail },
                setting.Current,
                setting.DisplayValue,
                setting.Snapshot,
                setting.Defaults,
                Range = setting.Minimum is null ? null : new { setting.Minimum, setting.Maximum, setting.Step },
                Options = setting.Options.Select(x => new { Text = x.Text.Trim(), x.Value }),
                setting.State,
                Conditions = setting.Conditions.Select(c => c.Type + ": " + string.Join(" ", c.Expression.Select(t => t.Type))),
                setting.Capabilities,
            }, options));
        }
    }
    /// <summary>
    /// Unless noWmi is set, captures the discovered setting sources and loads the snapshot with
    /// them. The load skips the Windows runtime and takes an optional offline export. The model
    /// becomes an evidence graph, whose coverage and per-setting attestations are printed or
    /// written as indented JSON.
    /// </summary>
    internal static void PrintMachineEvidence(
        string path,
        string? offlinePath,
        string? outputPath,
        bool noWmi)
    {
        var runtimeSources = noWmi
            ? Array.Empty<IFirmwareSettingSource>()
            : FirmwareSourceDiscovery.Capture().SettingSources().ToArray();
        var snapshot = MachineSnapshotLoader.Load(
            path,
            useWindowsRuntime: false,
            additionalSources: runtimeSources,
            offlineExportPath: offlinePath);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var graph = SettingEvidenceGraphBuilder.Build(model);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        var json = JsonSerializer.Serialize(new
        {
            snapshot.ExportPath,
            snapshot.OfflineExportPath,
            CapturedAt = DateTimeOffset.UtcNow,
            graph.Coverage,
            Settings = graph.Settings.Select(x => new
            {
                Key = x.Key.ToString(),
                Prompt = x.Prompt.Trim(),
                x.Discovered,
                x.Applicable,
                x.ApplicabilityBasis,
                x.Visible,
                x.Value,
                x.Writable,
                Attestations = x.Attestations.Select(a => new
                {
                    a.Source,
                    a.SettingId,
                    a.StoreContext,
                    a.Identity,
                    a.Detail,
                }),
            }),
        }, options);

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(json);
            return;
        }

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, json, System.Text.Encoding.UTF8);
        Console.WriteLine("Evidence report: " + fullPath);
    }

    /// <summary>
    /// Builds the backend gap report from the model and emits its coverage and gaps as JSON to
    /// standard output or to the given file.
    /// </summary>
    internal static void PrintBackendGaps(string path, string? outputPath)
    {
        var snapshot = MachineSnapshotLoader.Load(path);
        var report = BackendGapReport.Build(EffectiveMachineModelBuilder.Build(snapshot));
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        var json = JsonSerializer.Serialize(new
        {
            snapshot.ExportPath,
            CapturedAt = DateTimeOffset.UtcNow,
            report.Coverage,
            report.Gaps,
        }, options);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(json);
            return;
        }

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, json, System.Text.Encoding.UTF8);
        Console.WriteLine("Backend gap report: " + fullPath);
    }

    /// <summary>
    /// Mapping skeletons are derived from the gap report, so the snapshot passes through the model,
    /// then the gaps, then the skeletons.
    /// </summary>
    internal static void PrintMappingSkeletons(string path, string? outputPath)
    {
        var snapshot = MachineSnapshotLoader.Load(path);
        var gaps = BackendGapReport.Build(EffectiveMachineModelBuilder.Build(snapshot));
        var report = MappingSkeletonReport.Build(gaps);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        var json = JsonSerializer.Serialize(new
        {
            snapshot.ExportPath,
            CapturedAt = DateTimeOffset.UtcNow,
            report.NameValueMappings,
            report.BufferMappings,
        }, options);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(json);
            return;
        }

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(fullPath, json, System.Text.Encoding.UTF8);
        Console.WriteLine("Mapping skeletons: " + fullPath);
    }

    /// <summary>
    /// Combines the backend gaps with an OEM inventory built from the Windows data source and WMI
    /// discovery, passing 25 to the candidate report. No enum converter is set here, so any enums
    /// serialize as numbers.
    /// </summary>
    internal static async Task PrintMappingCandidatesAsync(string path, string? outputPath)
    {
        var snapshot = MachineSnapshotLoader.Load(path);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var gaps = BackendGapReport.Build(model);
        IFirmwareDataSource dataSource = new WindowsFirmwareDataSource();
        var system = await dataSource.ReadSystemSnapshotAsync().ConfigureAwait(false);
        var interfaces = OemWmiDiscovery.Discover();
        var inventory = OemProviderInventoryReport.Build(system, interfaces);
        var report = OemMappingCandidateReport.Build(gaps, inventory, 25);
        var options = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        var json = JsonSerializer.Serialize(new
        {
            snapshot.ExportPath,
            CapturedAt = DateTimeOffset.UtcNow,
            System = inventory.System,
            report.Groups,
        }, options);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            Console.WriteLine(json);
            return;
        }

        var fullPath = Path.GetFullPath(outputPath);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        await File.WriteAllTextAsync(fullPath, json, System.Text.Encoding.UTF8).ConfigureAwait(false);
        Console.WriteLine("Mapping candidates: " + fullPath);
    }

    /// <summary>
    /// Requires an output directory; without one it throws InvalidDataException, which Main reports
    /// with exit 3. It builds one onboarding report from the model, the system snapshot and the WMI
    /// interfaces, and writes five JSON files from it. Finally it writes a manifest naming those
    /// files, with the SHA-256 hash of the export.
    /// </summary>
    internal static async Task RunHardwareOnboardingAsync(string path, string? outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new InvalidDataException("onboard requires --output-dir=<directory>.");
        }

        var root = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(root);
        var snapshot = MachineSnapshotLoader.Load(path);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        IFirmwareDataSource dataSource = new WindowsFirmwareDataSource();
        var system = await dataSource.ReadSystemSnapshotAsync().ConfigureAwait(false);
        var interfaces = OemWmiDiscovery.Discover().ToArray();
        var report = HardwareOnboardingReport.Build(model, system, interfaces);
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        string exportHash;
        using (var stream = File.OpenRead(path))
        {
            // The hash covers the export file bytes and is written as upper-case hex, as
            // Convert.ToHexString returns it.
            exportHash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(stream)
                .ConfigureAwait(false));
        }
        var systemPath = Path.Combine(root, "system.json");
        var inventoryPath = Path.Combine(root, "oem-provider-inventory.json");
        var gapsPath = Path.Combine(root, "backend-gaps.json");
        var skeletonsPath = Path.Combine(root, "mapping-skeletons.json");
        var candidatesPath = Path.Combine(root, "mapping-candidates.json");
        var manifestPath = Path.Combine(root, "onboarding-manifest.json");
        await File.WriteAllTextAsync(systemPath,
            JsonSerializer.Serialize(report.System, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        await File.WriteAllTextAsync(inventoryPath,
            JsonSerializer.Serialize(report.OemInventory, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        await File.WriteAllTextAsync(gapsPath,
            JsonSerializer.Serialize(report.BackendGaps, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        await File.WriteAllTextAsync(skeletonsPath,
            JsonSerializer.Serialize(report.MappingSkeletons, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        await File.WriteAllTextAsync(candidatesPath,
            JsonSerializer.Serialize(report.MappingCandidates, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        // The manifest is written last, after every file it names. Its Safety block holds fixed
        // literals, not values taken from this run.
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new
        {
            CapturedAt = DateTimeOffset.UtcNow,
            Evidence = new { Source = snapshot.ExportPath, Sha256 = exportHash },
            report.Summary,
            Files = new
            {
                System = Path.GetFileName(systemPath),
                OemInventory = Path.GetFileName(inventoryPath),
                BackendGaps = Path.GetFileName(gapsPath),
                MappingSkeletons = Path.GetFileName(skeletonsPath),
                MappingCandidates = Path.GetFileName(candidatesPath),
            },
            Safety = new
            {
                ReadOnly = true,
                StagesPendingChanges = false,
                ExecutesVendorMethods = false,
            },
        }, options), System.Text.Encoding.UTF8).ConfigureAwait(false);
        Console.WriteLine("Hardware onboarding bundle: " + root);
        Console.WriteLine($"Questions {report.Summary.VisibleQuestions}, gaps {report.Summary.BackendGaps}, " +
            $"candidates {report.Summary.CandidateCount}, OEM settings {report.Summary.OemSettings}");
    }

    /// <summary>
    /// Prints runtime access and privilege, coverage counts, a per-variable-store table, and the
    /// standard global variables from the snapshot probe. Unless skipWmi is set, it also prints the
    /// discovered OEM WMI interfaces.
    /// </summary>
    internal static void PrintLiveCoverage(string path, bool skipWmi)
    {
        var snapshot = MachineSnapshotLoader.Load(path);
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var access = snapshot.Access;
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_Export, snapshot.ExportPath));
        // Privilege text is appended only when the snapshot recorded a privilege attempt.
        Console.WriteLine(
            string.Format(RENDAREN.Firmware.Cli.Strings.Program_RuntimeAccess, access.RuntimeAvailable ? RENDAREN.Firmware.Cli.Strings.Program_Available : RENDAREN.Firmware.Cli.Strings.Program_Unavailable_53) +
            (snapshot.Privilege is { } privilege
                ? string.Format(RENDAREN.Firmware.Cli.Strings.Program_Sesystemenvironmentprivilege, privilege.Enabled ? RENDAREN.Firmware.Cli.Strings.Program_Enabled_204 : string.Format(RENDAREN.Firmware.Cli.Strings.Program_NotEnabledError, privilege.NativeError))
                : ""));
        Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_SnapshotValueBlocksEfiVariableRecords, snapshot.Blocks.Count, snapshot.EfiVariableCount));
        var coverage = model.Coverage;
        Console.WriteLine(
            string.Format(RENDAREN.Firmware.Cli.Strings.Program_QuestionsVisibleReadableLiveSnapshotOnly,
            coverage.Questions, coverage.Readable, coverage.Live, coverage.SnapshotOnly) +
            string.Format(RENDAREN.Firmware.Cli.Strings.Program_WithDeterminedWritePathApplicable,
            coverage.Writable, coverage.Applicable));
        Console.WriteLine();
        Console.WriteLine(string.Format(
            RENDAREN.Firmware.Cli.Strings.Program_Detail, RENDAREN.Firmware.Cli.Strings.Program_VarStore, RENDAREN.Firmware.Cli.Strings.Program_Kind,
            RENDAREN.Firmware.Cli.Strings.Program_Size, RENDAREN.Firmware.Cli.Strings.Program_Qs, RENDAREN.Firmware.Cli.Strings.Program_Live, RENDAREN.Firmware.Cli.Strings.Program_Snap,
            RENDAREN.Firmware.Cli.Strings.Program_None_212, RENDAREN.Firmware.Cli.Strings.Program_Captured, RENDAREN.Firmware.Cli.Strings.Program_LiveState));
        // Prints one row per variable store in padded columns; names pass through LiveWidth so
        // long names keep the table aligned.
        foreach (var store in LiveCoverageReport.Build(snapshot, model))
        {
            Console.WriteLine(
                $"{LiveWidth(store.Name, 34), -34} {SettingFormatter.Describe(store.Kind), -9} {store.DeclaredSize, 5} " +
                $"{store.Questions, 5} {store.LiveValues, 5} {store.SnapshotOnlyValues, 5} " +
                $"{store.Unread, 5}  {SettingFormatter.Describe(store.SnapshotCaptured), -8}  " +
                $"{SettingFormatter.Describe(store.LiveState), -15} {store.LiveDetail}");
        }

        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_StandardUefiVariables);
        // Each name is looked up in the snapshot probe under the global variable GUID.
        foreach (var name in new[] { "BootOrder", "BootCurrent", "BootNext", "Timeout", "SecureBoot", "SetupMode", "OsIndicationsSupported" })
        {
            Console.WriteLine($"  {name,-24} {access.Probe.Get(name, UefiGlobalSettings.GlobalVariable).Describe()}");
        }

        if (skipWmi)
        {
            return;
        }

        Console.WriteLine();
        Console.WriteLine(RENDAREN.Firmware.Cli.Strings.Program_OemWmiInterfacesDiscoveryOnlyNoAutomaticMapping);
        foreach (var item in OemWmiDiscovery.Discover())
        {
            Console.WriteLine($"  {item.Vendor,-7} {item.Namespace}/{item.ClassName}: " +
                (item.Available
                    ? item.Detail
                    : RENDAREN.Firmware.Cli.Strings.Status_NotAvailablePrefix + item.Detail));
            // Prints at most ten settings per interface, each with at most six choices; the number
            // left out is printed after them.
            foreach (var setting in item.Settings.Take(10))
            {
                Console.WriteLine("      " + setting.Name + " = " + setting.Value +
                    (setting.Choices.Count > 0 ? "  [" + string.Join(", ", setting.Choices.Take(6)) + "]" : ""));
            }

            if (item.Settings.Count > 10)
            {
                Console.WriteLine(string.Format(RENDAREN.Firmware.Cli.Strings.Program_More, item.Settings.Count - 10));
            }
        }
    }

    /// <summary>
    /// Cuts text longer than max to max-1 characters plus '~', which keeps the column width. A
    /// 40-character name with max 34 prints 33 characters and '~'. Text of exactly max characters
    /// stays whole, and a max of 0 would throw.
    /// </summary>
    internal static string LiveWidth(string text, int max) => text.Length > max ? text[..(max - 1)] + "~" : text;
}
