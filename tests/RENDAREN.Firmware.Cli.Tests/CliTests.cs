/*
 * Runs the firmware command-line program as a child process over inputs the HiiInput and
 * ImageInput helpers build: a package stream, IFR forms, an HII export file and a firmware image
 * written into a new folder per test. Each test checks exit codes and substrings of the combined
 * output of a group of verbs, and reads back the JSON files the verbs write. CliIn starts the
 * program in a given working folder and returns its exit code with stdout followed by stderr; Ok
 * fails with that output when the code isn't 0. Verbs that need Windows are expected to refuse or
 * report missing data on this host.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Sources;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;
using static RENDAREN.Firmware.Core.Tests.ImageInput;

namespace RENDAREN.Firmware.Cli.Tests;

/// <summary>Every verb group of RENDAREN.Firmware.Cli, run as a person runs it, on inputs written here.</summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// File GUID for the FFS file that holds the setup menu PE and, later, the file named "Setup".
    /// </summary>
    private static readonly Guid SetupFfs = new("A0000000-0000-0000-0000-00000000005E");
    /// <summary>
    /// Vendor GUID of the BootOrder variable in the snapshot.
    /// </summary>
    private static readonly Guid Global = new("8BE4DF61-93CA-11D2-AA0D-00E098032B8C");
    /// <summary>
    /// Created per test instance and removed in Dispose; relative paths in the runs resolve here.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-fw-cli-" + Guid.NewGuid().ToString("N"))).FullName;

    public CliTests()
    {
        // pkg.bin is the raw package stream, ifr.bin the forms alone, hii-export.bin the stream
        // wrapped as one package list under ListGuid, and image.bin a firmware image.
        System.IO.File.WriteAllBytes(In("pkg.bin"), PackageStream());
        System.IO.File.WriteAllBytes(In("ifr.bin"), Forms());
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(ListGuid, PackageStream())]);
        System.IO.File.WriteAllBytes(In("image.bin"), Image());
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private string In(string name) => Path.Combine(_dir, name);

    // The program as a person starts it (under Mono, Console.OutputEncoding replaces any redirected Console.Out in-process).
    private (int Code, string Output) Cli(params string[] args) => CliIn(_dir, args);

    private static (int Code, string Output) CliIn(string directory, params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.Firmware.Cli.exe");
        // Off Windows the .exe is started through mono with its path as the first argument.
        var info = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono")
        {
            WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        if (!OperatingSystem.IsWindows()) info.ArgumentList.Add(exe);
        // ArgumentList passes each argument separately, so no quoting is needed.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // stderr is read asynchronously while stdout is drained, so neither pipe can fill and
        // block the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// The output is the assert message, so a failing run shows what the program printed.
    /// </summary>
    private static void Ok((int Code, string Output) run, params string[] expected)
    {
        Assert.True(run.Code == 0, run.Output);
        foreach (var text in expected) Assert.Contains(text, run.Output);
    }

    [Fact]
    public void Package_stream_verbs_decode_strings_forms_and_setup()
    {
        // hii summarises packages and strings, ifr lists opcodes, and setup prints forms with
        // their options and conditions.
        Ok(Cli("hii", "pkg.bin"), "HII packages: 3", "Language en-US: 17 strings", "#9: Fast Boot", "IFR opcodes: 38");
        Ok(Cli("ifr", "ifr.bin"), "VARSTORE_EFI id=0x0002 name=Extra", "ONEOF question=0x0010");
        Ok(Cli("setup", "pkg.bin"), "[Main Set]", "ONEOF 0x0010: Boot Mode", "* On = 1", "condition SuppressIf: EqIdVal(q=0x0010)");
        // A missing input file exits with 2.
        Assert.Equal(2, Cli("hii", "missing.bin").Code);
    }

    [Fact]
    public void Export_verbs_report_on_an_offline_hii_export()
    {
        Ok(Cli("inspect-setup", "hii-export.bin", "Owner"), "\"Prompt\":\"Owner\"", "\"RawOpcode\":\"0x1C\"");
        var model = Cli("machine-model", "hii-export.bin", "Fast");
        Ok(model, "\"Prompt\":\"Fast Boot\"");
        Assert.DoesNotContain("Boot Mode", model.Output);
        Ok(Cli("visibility", "hii-export.bin", "--output=vis.json"), "Visibility: Unknown=2; Visible=3", "MissingValue=2");
        Ok(Cli("backend-gaps", "hii-export.bin", "--output=gaps.json"), "Backend gap report");
        // The gap report file counts all 6 questions as unresolved.
        Assert.Equal(6, JsonDocument.Parse(System.IO.File.ReadAllText(In("gaps.json"))).RootElement.GetProperty("Coverage").GetProperty("Unresolved").GetInt32());
        Ok(Cli("mapping-skeletons", "hii-export.bin", "--output=skeletons.json"), "Mapping skeletons");
        // Comparing the export with itself must find no differences.
        Ok(Cli("compare-hii", "hii-export.bin", "hii-export.bin", "--output=compare.json"), "Formsets: same=1; changed=0", "live-only=0; offline-only=0");
        Ok(Cli("evidence", "hii-export.bin", "--no-wmi", "--output=evidence.json"), "Evidence report");
        // With --no-wmi and no UEFI runtime, none of the 6 questions is readable.
        Ok(Cli("live-coverage", "hii-export.bin", "--no-wmi"), "Questions: 6; readable 0", "Setup", "The UEFI runtime is not available.");
        Ok(Cli("onboard", "hii-export.bin", "--output-dir=onboard"), "Questions 6, gaps 6, candidates 0, OEM settings 0");
        // onboard writes 6 JSON files into its output folder.
        Assert.Equal(6, Directory.GetFiles(In("onboard"), "*.json").Length);
    }

    [Fact]
    public void Image_verbs_find_volumes_hii_menus_and_agree_with_an_external_parser()
    {
        // The image has one volume with two FFS files, and both HII package lists carry forms.
        Ok(Cli("image-evidence", "image.bin", "--output-dir=evidence"), "Firmware volumes: 1; FFS files=2; sections=4", "HII package lists: 2; with forms=2");
        Ok(Cli("image-hii-export", "image.bin", "--output=image-export.bin"), "Package lists: 1", $"{ListGuid:D}: {PackageStream().Length} package-stream bytes");
        // ifr.bin is not a firmware image, so image-hii-export exits with 5.
        Assert.Equal(5, Cli("image-hii-export", "ifr.bin").Code);

        // AMI: SetupData ($SPF handles) and a PE whose menu table points at form 2 of the formset and a formset no IFR has.
        var missing = new Guid("77777777-0000-0000-0000-000000000007");
        // Section body: subtype GUID, "$SPF", an entry count of 2, then one entry for FormSetGuid
        // and one for the missing formset.
        byte[] setupData = [.. AmiSetupDataParser.SubtypeGuid.ToByteArray(), .. "$SPF"u8.ToArray(), .. BitConverter.GetBytes(2),
            .. Bytes(FormSetGuid, 0, 0), .. Bytes(missing, 0, 0)];
        // A PE whose menu table, after 16 leading bytes, points at form 2 of FormSetGuid and at
        // the missing formset.
        var menuPe = Pe([.. new byte[16], .. Bytes(FormSetGuid, 2, 0, 0u), .. Bytes(missing, 1, 0, 0u)]);
        // The volume holds the package stream, the setup data and the menu PE in three FFS files.
        System.IO.File.WriteAllBytes(In("ami.bin"), Volume(File(PlainFile, 0x02, Section(0x19, PackageStream())),
            File(LzmaFile, 0x02, Section(0x18, setupData)), File(SetupFfs, 0x07, Section(0x10, menuPe))));
        // Only the FormSetGuid entry has IFR behind it, so one menu entry resolves.
        Ok(Cli("ami-menu", "ami.bin", "--output=ami-menu.json", "--work-dir=ami"), "Menu        0x0002 Advanced Form", "resolved=1");
        // image.bin lacks those files, and ami-menu exits with 3.
        Assert.Equal(3, Cli("ami-menu", "image.bin", "--work-dir=plain").Code);

        // compare-parsers runs the external parser at the --uefiextract path and expects both
        // parsers to find the same items.
        Ok(Cli("compare-parsers", "image.bin", "--uefiextract=/usr/bin/UEFIExtract", "--output=differential.json", "--work-dir=differential"),
            "rendarenOnly=0; externalOnly=0");
        // Both parsers key the AMI setup-data section (freeform, subtype GUID) by its type, so the section found by both matches.
        Ok(Cli("compare-parsers", "ami.bin", "--uefiextract=/usr/bin/UEFIExtract", "--work-dir=ami-differential"), "rendarenOnly=0; externalOnly=0");
    }

    [Fact]
    public void Ami_menu_without_a_work_dir_leaves_no_temporary_folder_behind()
    {
        // TMPDIR points at a folder inside the test folder; the child inherits it, so any
        // temporary folder would appear there.
        var temp = Directory.CreateDirectory(In("tmp")).FullName;
        var previous = Environment.GetEnvironmentVariable("TMPDIR");
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            Assert.Equal(3, Cli("ami-menu", "image.bin", "--output=plain.json").Code);
        }
        finally
        {
            // Restored in finally because the variable is process-wide.
            Environment.SetEnvironmentVariable("TMPDIR", previous);
        }
        // Even the failing run (exit 3) removes its rendaren-ami-menu-* folder.
        Assert.Empty(Directory.GetDirectories(temp, "rendaren-ami-menu-*"));
    }

    [Fact]
    public void Firmware_hii_export_unpacks_the_update_and_takes_the_setup_ffs()
    {
        // The FFS named "Setup" wins over one with more questions; the update is a zip holding the image.
        byte[] small = [.. Package(0x02, [.. Op(0x0E, true, ExtraGuid, 1, 2, (byte)0), .. End]), .. Package(0xDF, [])];
        // other carries the full package stream; setup adds a section holding the UTF-16 name
        // "Setup" before its small package list.
        var (other, setup) = (File(PlainFile, 0x02, Section(0x19, PackageList(PackageStream()))),
            File(SetupFfs, 0x07, Sections(Section(0x15, Encoding.Unicode.GetBytes("Setup\0")), Section(0x19, PackageList(small)))));
        var image = Volume(other, setup);
        // The image goes into a zip under payload/, which the verb unpacks into work/container-00.
        using (var zip = ZipFile.Open(In("XPS_1.2.3.zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("payload/BIOS_1.2.3.bin").Open())
            entry.Write(image, 0, image.Length);

        // candidates=2 counts both FFS files; the lookup asks for PlainFile and the empty GUID.
        Ok(Cli("firmware-hii-export", "XPS_1.2.3.zip", "--output=out/hii-export.bin", "--work-dir=work", "--provenance=out/provenance.json",
            "--inventory=out/inventory.json", $"--lookup-ffs-guids={PlainFile:D},{Guid.Empty:D}"), $"Setup FFS: {SetupFfs:D} (Setup)", "candidates=2");
        Assert.True(System.IO.File.Exists(In("work/container-00/payload/BIOS_1.2.3.bin")));
        // Only the small stream is exported, showing the Setup-named FFS was taken.
        Assert.Equal(small, Assert.Single(UefiHiiExportReader.Read(System.IO.File.ReadAllBytes(In("out/hii-export.bin"))).PackageLists).PackageStream);
        var provenance = JsonSerializer.Deserialize<OfflineSetupProvenance>(System.IO.File.ReadAllText(In("out/provenance.json")))!;
        // Provenance records the unpacked image path, the selected GUID, two candidates found, one
        // examined before selection and one exported package list.
        Assert.Equal(("container-00/payload/BIOS_1.2.3.bin", $"{SetupFfs:D}", 2, 1, 1), (provenance.SelectedImageCandidate, provenance.SetupFfsGuid,
            provenance.DiscoveredSetupFfsCandidates, provenance.ExaminedSetupFfsCandidatesBeforeSelection, provenance.ExportedHiiPackageLists));
        // The hash covers the bytes of the whole setup FFS file, as uppercase hex.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(setup)), provenance.SetupFfsSha256);
        Assert.True(provenance.CompleteFirmwareHiiInventory);
        var lookups = JsonDocument.Parse(System.IO.File.ReadAllText(In("out/inventory.json"))).RootElement.GetProperty("Lookups");
        // PlainFile is found once; the empty GUID is not found.
        Assert.Equal([1, 0], lookups.EnumerateArray().Select(x => x.GetProperty("Found").GetArrayLength()));

        // pkg.bin is not an image and exits with 5; image.bin with a lookup exits with 1.
        Assert.Equal(5, Cli("firmware-hii-export", "pkg.bin").Code);
        Assert.Equal(1, Cli("firmware-hii-export", "image.bin", "--lookup-ffs-guid=" + PlainFile).Code);
    }

    [Fact]
    public void Variable_evidence_reads_the_preboot_snapshot_offline()
    {
        var snapshot = Directory.CreateDirectory(In("snapshot")).FullName;
        System.IO.File.Copy(In("hii-export.bin"), Path.Combine(snapshot, "hii-export.bin"));
        byte[] bootOrder = [1, 0];
        // A one-entry file: header "RDNEFIV1", count 1, then the Global GUID, the value 7, the
        // name size of 18 bytes (9 UTF-16 units of "BootOrder"), data size 2, name and data.
        System.IO.File.WriteAllBytes(Path.Combine(snapshot, "hii-efivars.bin"), Bytes("RDNEFIV1"u8.ToArray(), 1u,
            Bytes(Global, 7u, (uint)"BootOrder".Length * 2, (uint)bootOrder.Length, Encoding.Unicode.GetBytes("BootOrder"), bootOrder)));
        // The snapshot folder is the input; one global variable is reported unverified.
        Ok(Cli("variable-evidence", "snapshot", "--output=variable-evidence.json"), "Global/Unverified: 1", "VarStore/");
        var report = JsonDocument.Parse(System.IO.File.ReadAllText(In("variable-evidence.json"))).RootElement;
        // One preboot variable, two decoded variable stores, and no proof of writability.
        Assert.Equal((1, 2, false), (report.GetProperty("preboot").GetInt32(), report.GetProperty("decodedVarStores").GetInt32(),
            report.GetProperty("writableProofAvailable").GetBoolean()));
        // A plain file instead of a snapshot folder exits with 2.
        Assert.Equal(2, Cli("variable-evidence", "pkg.bin").Code);
    }

    [Fact]
    public void Windows_verbs_refuse_or_report_not_available_and_the_pure_ones_run()
    {
        // On this host system, uefi and survey still succeed but report their data as unavailable.
        Ok(Cli("system"), "not available", "BIOS vendor: unknown");
        Ok(Cli("uefi"), "SecureBoot: unavailable", "BootOrder: unavailable");
        Ok(Cli("survey"), "UEFI runtime: unavailable", "Saved:");
        Ok(Cli("oem-inventory", "--output=oem.json"), "OEM provider inventory");
        Ok(Cli("oem-mapping", "hii-export.bin", "--output=oem-mapping.json"), "Provider settings: 0; matched setup questions: 0");
        // Each verb that needs Windows refuses with exit 5.
        foreach (var verb in new[] { new[] { "uefi-var", "read", $"{Global}", "BootOrder" }, ["prepare"], ["collect"] })
        {
            var refused = Cli(verb);
            Assert.Equal(5, refused.Code);
            Assert.Contains("supported on Windows only", refused.Output);
        }

        Ok(Cli("self-test-hii-guid-scan"), "passed (5 cases)");
        // No arguments exits with 1; an unknown verb is named in the output.
        Assert.Equal(1, Cli().Code);
        Assert.Contains("Unknown mode: bogus", Cli("bogus", "pkg.bin").Output);
    }

    [Fact]
    public void Test_host_surveys_without_a_plan_and_runs_the_persistence_plan_until_the_runtime_refuses()
    {
        var host = Directory.CreateDirectory(In("host")).FullName;
        // Without test-plan.json, test-host surveys, and its files land in the parent of its
        // working folder.
        Ok(CliIn(host, "test-host"), "Survey complete");
        Assert.True(System.IO.File.Exists(In("firmware-survey.json")));

        // test-plan.json is written to the same parent folder the survey went to.
        void Plan(string json) => System.IO.File.WriteAllText(In("test-plan.json"), json);
        Plan("{\"kind\":\"variable-persistence\",\"variableName\":\"RendarenTest\",\"vendorGuid\":\"not-a-guid\"}");
        // A vendorGuid that doesn't parse exits with 20, a missing testValueHex with 22, and bad
        // hex with 21.
        Assert.Equal(20, CliIn(host, "test-host").Code);
        Plan($"{{\"kind\":\"variable-persistence\",\"variableName\":\"RendarenTest\",\"vendorGuid\":\"{SetupGuid}\"}}");
        Assert.Equal(22, CliIn(host, "test-host").Code);
        Plan($"{{\"kind\":\"variable-persistence\",\"variableName\":\"RendarenTest\",\"vendorGuid\":\"{SetupGuid}\",\"testValueHex\":\"0G\"}}");
        Assert.Equal(21, CliIn(host, "test-host").Code);

        Plan($"{{\"kind\":\"variable-persistence\",\"variableName\":\"RendarenTest\",\"vendorGuid\":\"{SetupGuid}\",\"testValueHex\":\"0102\"}}");
        // A complete plan reaches the write, which the runtime refuses; the state file records
        // FAIL, ErrorNotSupported and the test value.
        Assert.Equal(23, CliIn(host, "test-host").Code);
        var state = JsonDocument.Parse(System.IO.File.ReadAllText(In("firmware-test-state.json"))).RootElement;
        Assert.Equal(("FAIL", WindowsUefiRuntime.ErrorNotSupported, "0102"), (state.GetProperty("Write").GetString(),
            state.GetProperty("WriteNativeError").GetInt32(), state.GetProperty("TestValue").GetString()));
        Plan($"{{\"kind\":\"variable-persistence\",\"variableName\":\"Other\",\"vendorGuid\":\"{SetupGuid}\",\"testValueHex\":\"0102\"}}");
        // A plan for another variable while that state file remains exits with 24.
        Assert.Equal(24, CliIn(host, "test-host").Code);
    }
}
