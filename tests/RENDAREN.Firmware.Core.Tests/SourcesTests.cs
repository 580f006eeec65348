/*
 * Covers the source layer around the HII export. It compares preboot EFI variable records with
 * what the OS reads, compares firmware identities, matches OEM WMI settings to IFR questions, and
 * discovers machine and management sources. Two fakes feed it: Os answers reads from a fixed list
 * and refuses writes, and Values reports question values by id. The last test serves a Redfish
 * endpoint on loopback and points FirmwareManagementConfig's environment variable at a config file
 * naming it. It clears the variable afterwards.
 */
using System.Text;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Hii.Strings;
using RENDAREN.Firmware.Core.Sources;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Core.Tests;

public class SourcesTests
{
    /// <summary>
    /// GUID of the BootOrder, PK and Timeout records; the Setup record uses SetupGuid instead.
    /// </summary>
    private static readonly Guid Global = new("8BE4DF61-93CA-11D2-AA0D-00E098032B8C");

    private sealed class Os(params (string Name, byte[] Data)[] variables) : IUefiVariableAccess
    {
        /// <summary>
        /// Returns the stored array itself rather than a copy. Lookup is by name only, and a name
        /// with null data counts as missing.
        /// </summary>
        public UefiVariableReadResult Read(string name, Guid guid) => variables.FirstOrDefault(x => x.Name == name) is { Data: { } d }
            ? new(name, guid, true, 0, d, 7) : new(name, guid, false, 203, null, null);
        /// <summary>
        /// Writes and deletes throw, so any path that tries to change a variable fails the test.
        /// </summary>
        public UefiVariableWriteResult Write(string name, Guid guid, byte[] data, uint attributes) => throw new NotSupportedException();
        public UefiVariableWriteResult Delete(string name, Guid guid, uint attributes) => throw new NotSupportedException();
    }

    private sealed class Values(params (ushort Id, ulong Value)[] values) : IFirmwareSetupQuestionValueSource
    {
        public bool TryGetQuestionValue(ushort questionId, out ulong value)
        {
            // The value of the first match, or 0 with false when the id is absent.
            value = values.FirstOrDefault(x => x.Id == questionId).Value;
            return values.Any(x => x.Id == questionId);
        }
    }

    /// <summary>
    /// Same record layout as the preboot variable file: GUID, attributes 7, UTF-16 name byte
    /// length, data length, name, data.
    /// </summary>
    private static byte[] EfiVar(Guid guid, string name, byte[] data) => Bytes(guid, 7u, (uint)(name.Length * 2), (uint)data.Length, Encoding.Unicode.GetBytes(name), data);

    [Fact]
    public void Variable_evidence_compares_the_preboot_snapshot_with_the_os()
    {
        var records = UefiVariableEvidence.ReadPrebootSnapshot(Bytes(Encoding.ASCII.GetBytes("RDNEFIV1"), 4u, EfiVar(SetupGuid, "Setup", [1, 2]),
            EfiVar(Global, "BootOrder", [1, 0]), EfiVar(Global, "PK", [9, 9]), EfiVar(Global, "Timeout", [5, 0])));
        (string, Guid)[] stores = [("Setup", SetupGuid), ("Extra", ExtraGuid)];
        // The OS sees Setup and PK unchanged, BootOrder altered and no Timeout.
        var os = new Os(("Setup", [1, 2]), ("BootOrder", [2, 0]), ("PK", [9, 9]));

        // Entries follow capture order, then come the declared stores found in neither source,
        // classed Unobserved.
        var evidence = UefiVariableEvidence.Build(records, stores, os, FirmwareIdentityStatus.Match, "collector", "os");
        Assert.Equal([("Setup", "VarStore", "Consistent"), ("BootOrder", "Global", "Changed"), ("PK", "Global", "Consistent"),
            ("Timeout", "Global", "PrebootOnly"), ("Extra", "VarStore", "Unobserved")], evidence.Select(x => (x.Name, x.Group, x.Class)));
        var pk = evidence.Single(x => x.Name == "PK");
        // PK's bytes are withheld on both sides, so its Hex is null even though both sides hold
        // data.
        Assert.True(pk.Redacted);
        Assert.Equal((null, null), (pk.Preboot!.Hex, pk.Os!.Hex));
        // BootOrder's preboot hex is its bytes in order, 0100; Timeout is missing from the OS.
        Assert.Equal(("0100", VariableReadStatus.NotFound), (evidence[1].Preboot!.Hex, evidence[3].Os!.Status));

        // Different firmware: a difference is not attributed to a change; without OS access nothing is verified.
        Assert.Equal("Unattributed", UefiVariableEvidence.Build(records, stores, os, FirmwareIdentityStatus.AlternativeObserved, "c", "o")[1].Class);
        // Without OS access every record stays Unverified; with no stores, none are added.
        Assert.All(UefiVariableEvidence.Build(records, [], null, FirmwareIdentityStatus.Match, "c", "o"), x => Assert.Equal("Unverified", x.Class));
    }

    [Fact]
    public void Firmware_identity_compares_vendor_then_version()
    {
        FirmwareIdentity Id(string? vendor, string? version) => new(vendor, version, null, null);
        // Vendors are compared without regard to case, and versions after trimming.
        Assert.Equal(FirmwareIdentityStatus.Match, FirmwareIdentity.Compare(Id("AMI", " 1.2 "), Id("ami", "1.2")));
        // A missing vendor with a different version gives AlternativeObserved; a differing vendor
        // gives Mismatch; a missing version gives Unknown.
        Assert.Equal(FirmwareIdentityStatus.AlternativeObserved, FirmwareIdentity.Compare(Id("AMI", "1.2"), Id(null, "1.3")));
        Assert.Equal(FirmwareIdentityStatus.Mismatch, FirmwareIdentity.Compare(Id("AMI", "1.2"), Id("Phoenix", "1.2")));
        Assert.Equal(FirmwareIdentityStatus.Unknown, FirmwareIdentity.Compare(Id("AMI", null), Id("AMI", "1.2")));
    }

    [Fact]
    public void Oem_settings_match_ifr_questions_by_prompt_options_and_value()
    {
        // Parses the shared package stream, decodes each forms package and builds the single form
        // set with its strings.
        var packages = HiiPackageListParser.ParsePackages(PackageStream());
        var strings = packages.Where(x => x.Header.Type == HiiPackageType.Strings).Select(x => HiiStringPackageParser.Parse(x.Data)).ToArray();
        var formSet = FirmwareSetupModelBuilder.Build(packages.Where(x => x.Header.Type == HiiPackageType.Forms)
            .SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data))), strings).FormSets.Single();
        OemWmiSetting Setting(string name, string value, params string[] choices) => new(name, value, choices);
        var provider = new OemWmiInterface("Dell", @"root\dcim\sysman", "DCIM_BIOSEnumeration", true, "", [Setting("Boot Mode", "On", "Off", "On"),
            Setting("FastBoot", "Enabled", "Disabled", "Enabled"), Setting("Timeout", "5"), Setting("Boot-Mode", "Auto", "Off", "On", "Auto")]);

        // Questions 0x10 and 0x11 both read 1, agreeing with On and Enabled. The second provider
        // is marked unavailable and adds nothing.
        var result = OemSetupMatcher.Match([(formSet, new Values((0x10, 1), (0x11, 1)))], [provider, provider with { Available = false, Vendor = "HP" }]);
        Assert.Equal(["Boot Mode", "FastBoot"], result.Matches.Select(x => x.ProviderKey));
        var bootMode = result.Matches[0];
        // Boot Mode resolves to byte 0, width 1, of the classic Setup store.
        Assert.Equal((FirmwareSetupVarStoreKind.Classic, "Setup", SetupGuid, (ushort)0x10, 0, 1), (bootMode.StoreKind, bootMode.StoreName, bootMode.StoreGuid,
            bootMode.QuestionId, bootMode.Offset, bootMode.Width));
        // Options come in value order with their IFR labels.
        Assert.Equal([new OemMatchOption(0, "Off"), new OemMatchOption(1, "On")], bootMode.Options);
        Assert.Equal([new OemMatchOption(0, "Disabled"), new OemMatchOption(1, "Enabled")], result.Matches[1].Options);
        // The other two provider settings are rejected; each reason begins with a short code
        // before a colon.
        Assert.Equal(["no question", "options differ"], result.Rejected.Select(x => x.Reason.Split(':')[0]));

        // With question 0x10 reading 0 (Off), the provider's On no longer agrees, so Boot Mode
        // moves to the rejections.
        var disagreeing = OemSetupMatcher.Match([(formSet, new Values((0x10, 0)))], [provider]);
        Assert.StartsWith("value disagrees", disagreeing.Rejected.Single(x => x.ProviderKey == "Boot Mode").Reason);
    }

    [Fact]
    public async Task Machine_sources_are_not_available_here_and_management_is_read_only_when_configured()
    {
        // No machine firmware is exposed on this host, so the snapshot and the survey come back
        // empty.
        Assert.Equal(FirmwareSystemSnapshot.NotAvailable, await new LocalFirmwareDataSource().ReadSystemSnapshotAsync());
        var survey = await WindowsFirmwareSurvey.CaptureAsync();
        Assert.Equal((false, 0, 0, 0), (survey.UefiRuntimeAvailable, survey.UefiVariables.Count, survey.AcpiTables.Count, survey.RawSmbiosBytes));
        var target = new HiiBufferTarget(FormSetGuid, SetupGuid, 1, 0, 1, null, null, 0x10, "Boot Mode", "OneOf", "Setup");
        // A backend whose delegate throws reports itself unavailable rather than throwing.
        Assert.False(new AmiSmmHiiBufferBackend(() => throw new InvalidOperationException(), true).Read(target).Available);
        // Clearing the variable first means discovery finds no WMI or management sources.
        Environment.SetEnvironmentVariable(FirmwareManagementConfig.EnvironmentVariable, null);
        Assert.Equal((0, 0), ((await FirmwareSourceDiscovery.CaptureAsync()).Wmi.Count, (await FirmwareSourceDiscovery.CaptureAsync()).Management.Count));

        // A Redfish service on loopback, named only by the configuration file.
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Binding port 0 lets the OS choose a free port, which is then released for HttpListener
        // to take.
        port.Start();
        var prefix = $"http://127.0.0.1:{((System.Net.IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var server = new System.Net.HttpListener { Prefixes = { prefix } };
        server.Start();
        // Answers exactly two requests in order: the systems collection, then the BIOS attributes.
        var serving = Task.Run(async () =>
        {
            foreach (var body in new[] { """{"Members":[{"@odata.id":"/redfish/v1/Systems/1"}]}""", """{"Attributes":{"BootMode":"Uefi"}}""" })
            {
                var context = await server.GetContextAsync();
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
        var config = Path.GetTempFileName();
        // The config names only the endpoint; the system and its BIOS resource are found from the
        // responses.
        File.WriteAllText(config, $$"""{"redfish":[{"endpoint":"{{prefix}}"}]}""");
        Environment.SetEnvironmentVariable(FirmwareManagementConfig.EnvironmentVariable, config);
        try
        {
            var sources = await FirmwareSourceDiscovery.CaptureAsync();
            // Awaiting the server raises any failure inside it and confirms both requests were
            // answered.
            await serving;
            Assert.Equal(("Redfish", "1 BIOS resources"), (sources.Management.Single().Protocol, sources.Management.Single().Detail));
            // The one setting source yields the single attribute, its name as prompt and its value
            // as display.
            var setting = Assert.Single(sources.SettingSources()).ReadSettings().Single();
            Assert.Equal(("BootMode", "Uefi"), (setting.Prompt, setting.DisplayValue));
        }
        finally
        {
            // Cleared even on failure, so later tests see no configuration.
            Environment.SetEnvironmentVariable(FirmwareManagementConfig.EnvironmentVariable, null);
            File.Delete(config);
        }
    }
}
