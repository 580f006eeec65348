/*
 * Exercises the machine model end to end on a synthetic capture. WriteExport puts an HII export, a
 * Setup config capture and a preboot EFI variable file into a temp directory.
 * MachineSnapshotLoader.Load reads them, optionally with an in-memory runtime and a write journal.
 * EffectiveMachineModelBuilder then turns the snapshot into settings, which the tests stage,
 * validate, plan, route and write. The Variables fake stands in for the UEFI runtime so that a
 * write can be applied and read back. Tests share only the static byte builders and the HiiInput
 * forms and strings, and Dispose removes the directory.
 */
using System.Text;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Core.Tests;

public sealed class MachineModelTests : IDisposable
{
    /// <summary>
    /// GUID under which WriteExport stores BootOrder and Boot0001; the Extra variable uses
    /// ExtraGuid instead.
    /// </summary>
    private static readonly Guid Global = new("8BE4DF61-93CA-11D2-AA0D-00E098032B8C");
    /// <summary>
    /// A per-instance path, and xUnit makes a new instance for each test, so tests never share
    /// files; the directory is not created here.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    // Variables in memory, as the UEFI runtime would hold them.
    private sealed class Variables : IUefiVariableAccess
    {
        /// <summary>
        /// Stored bytes keyed by name alone: the GUID is ignored, so the same name under two GUIDs
        /// maps to one entry.
        /// </summary>
        public readonly Dictionary<string, byte[]> Data = [];
        /// <summary>
        /// Hands out a copy so a caller changing the returned array cannot alter the stored bytes.
        /// A found read reports status 0 and attributes 7; a missing one reports status 203 with no
        /// data or attributes.
        /// </summary>
        public UefiVariableReadResult Read(string name, Guid guid) =>
            Data.TryGetValue(name, out var d) ? new(name, guid, true, 0, [.. d], 7) : new(name, guid, false, 203, null, null);
        /// <summary>
        /// Stores a copy and always reports success, so UefiVariableWriter's Write and Readback
        /// steps see the new bytes.
        /// </summary>
        public UefiVariableWriteResult Write(string name, Guid guid, byte[] data, uint attributes) { Data[name] = [.. data]; return new(name, guid, true, 0); }
        /// <summary>
        /// Succeeds only when the name was present.
        /// </summary>
        public UefiVariableWriteResult Delete(string name, Guid guid, uint attributes) => new(name, guid, Data.Remove(name), 0);
    }

    /// <summary>
    /// The Exists check covers tests that never write a file, such as the decoder test.
    /// </summary>
    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Lays out a load option: attributes 1 (decoded as Active), the device path length, the
    /// NUL-terminated UTF-16 description, the path and the optional data, in that order.
    /// </summary>
    private static byte[] LoadOption(string description, byte[] path, byte[] optional) =>
        Bytes(1u, path.Length, Encoding.Unicode.GetBytes(description + "\0"), path, optional);

    /// <summary>
    /// The length field counts the body plus four header bytes, so the empty end node has length 4.
    /// </summary>
    private static byte[] Node(byte type, byte subtype, byte[] body) => Bytes(type, subtype, body.Length + 4, body);

    /// <summary>
    /// Three nodes that the decoder renders as
    /// HD(1,GPT,&lt;ExtraGuid&gt;,0x800,0x100000)/\EFI\Boot\bootx64.efi, closed by the 0x7F/0xFF
    /// end-of-path node.
    /// </summary>
    private static readonly byte[] DevicePath = [.. Node(4, 1, Bytes(1u, 0x800UL, 0x100000UL, ExtraGuid, (byte)2, (byte)2)),
        .. Node(4, 4, Encoding.Unicode.GetBytes(@"\EFI\Boot\bootx64.efi" + "\0")), .. Node(0x7F, 0xFF, [])];

    /// <summary>
    /// One record of the preboot variable file: GUID, attributes 7, name byte length, data length,
    /// name and data. The name takes two bytes per UTF-16 char with no terminator, so "Extra" gives
    /// a length of 10.
    /// </summary>
    private static byte[] EfiVar(Guid guid, string name, byte[] data) => Bytes(guid, 7u, (uint)(name.Length * 2), (uint)data.Length, Encoding.Unicode.GetBytes(name), data);

    /// <summary>hii-export.bin with hii-config.txt (Setup bytes 0-3) and hii-efivars.bin (Extra, BootOrder, Boot0001) beside it.</summary>
    private string WriteExport()
    {
        var path = Path.Combine(_dir, "hii-export.bin");
        UefiHiiExportWriter.WriteFile(path, [new UefiHiiPackageList(FormSetGuid, PackageStream())]);
        // Config header naming the Setup store: the GUID's bytes in hex, NAME as four hex digits
        // per char ("S" becomes 0053), and PATH=00.
        var header = $"GUID={Convert.ToHexString(SetupGuid.ToByteArray())}&NAME={string.Concat("Setup".Select(c => ((int)c).ToString("x4")))}&PATH=00";
        // VALUE is the little-endian number written in hex, so 002A0100 yields bytes 00 01 2A 00.
        // That gives Boot Mode (byte 0) = 0 (Off), Fast Boot (byte 1) = 1 (Enabled) and Timeout
        // (bytes 2-3) = 0x002A = 42. Bytes 4 and up stay uncaptured.
        File.WriteAllBytes(Path.Combine(_dir, "hii-config.txt"), Encoding.Unicode.GetBytes($"{header}&OFFSET=0&WIDTH=4&VALUE=002A0100"));
        // Magic, record count 3, then the records. Extra's bytes 4-7 hold the Date question: year
        // 0x07EA = 2026 little-endian, month 12, day 18. BootOrder [1, 0] lists Boot0001.
        File.WriteAllBytes(Path.Combine(_dir, "hii-efivars.bin"), Bytes(Encoding.ASCII.GetBytes("RDNEFIV1"), 3u,
            EfiVar(ExtraGuid, "Extra", [2, 1, 0, 0, 0xEA, 0x07, 12, 18]), EfiVar(Global, "BootOrder", [1, 0]),
            EfiVar(Global, "Boot0001", LoadOption("Disk", DevicePath, []))));
        return path;
    }

    /// <summary>
    /// Single throws when a prompt is missing or repeated, so each lookup also proves the prompt is
    /// unique.
    /// </summary>
    private static EffectiveSetting Named(EffectiveMachineModel model, string prompt) => model.Settings.Single(x => x.Prompt == prompt);

    [Fact]
    public void Loads_an_export_with_its_companions_into_the_effective_model()
    {
        var export = WriteExport();
        // Offline image export in a subfolder, with its own package list under ExtraGuid; the
        // second form set is defined by this external export.
        var offline = Path.Combine(_dir, "image", "hii-export.bin");
        UefiHiiExportWriter.WriteFile(offline, [new UefiHiiPackageList(ExtraGuid, [.. Package(0x02, [.. Op(0x0E, true, ExtraGuid, 1, 2, (byte)0), .. End]), .. Package(0xDF, [])])]);
        // Origin file beside the offline export, read back below through OfflineImageOrigin.
        File.WriteAllText(Path.Combine(_dir, "image", "hii-origin.json"), "{\"SourceFile\":\"bios.cap\",\"FirmwareVersion\":\"1.2\"}");

        var snapshot = MachineSnapshotLoader.Load(export, offlineExportPath: offline);
        // The counts follow from WriteExport: one package list in the export and three records in
        // hii-efivars.bin.
        Assert.Equal((1, 3, 4), (snapshot.PackageListCount, snapshot.EfiVariableCount, snapshot.Blocks.Count));
        Assert.Equal([HiiDefinitionSource.CapturedVariable, HiiDefinitionSource.External], snapshot.FormSets.Select(x => x.DefinitionSource));
        Assert.Equal("1.2", OfflineImageOrigin.TryRead(Path.GetDirectoryName(offline))!.FirmwareVersion);
        Assert.Equal("Disk", Assert.Single(snapshot.Boot!.Options).Description);
        // No runtime argument was given, so the snapshot is offline; this later blocks every
        // write.
        Assert.False(snapshot.Access.RuntimeAvailable);

        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var bootMode = Named(model, "Boot Mode");
        // Byte 0 of the config capture is 0, shown as Off, and its origin is the preboot capture.
        Assert.Equal(("Off", FirmwareSetupValueOrigin.Preboot, SettingReadMethod.CapturedUefi), (bootMode.DisplayValue, bootMode.Current!.Origin, bootMode.Current.Method));
        Assert.Equal((SettingStorageKind.BufferStorage, "Setup", (int?)0, (int?)1), (bootMode.Storage!.Kind, bootMode.Storage.Name, bootMode.Storage.Offset, bootMode.Storage.Width));
        Assert.Equal(1UL, bootMode.StandardDefault!.Value);
        Assert.Equal(("42", VisibilityCategory.Visible), (Named(model, "Timeout").DisplayValue, Named(model, "Timeout").Visibility!.Category));
        Assert.Equal("Enabled", Named(model, "Fast Boot").DisplayValue);
        Assert.Equal(("On, Off", SettingKind.OrderedList), (Named(model, "Order").DisplayValue, Named(model, "Order").Kind));
        Assert.Equal("2026-12-18", Named(model, "Date").DisplayValue);
        Assert.Null(Named(model, "Owner").Current);                        // string bytes 4-11 were not captured
        Assert.Equal(SettingKind.Navigation, Named(model, "Advanced").Kind);
        Assert.Equal((SettingKind.Label, VisibilityCategory.Unknown), (Named(model, "Info").Kind, Named(model, "Info").Visibility!.Category));
        // Position 0 of BootOrder is option 0x0001, displayed with its load-option description.
        Assert.Equal("Boot0001 Disk", model.Find("uefi:BootOrder:0")!.DisplayValue);

        Assert.False(bootMode.Capabilities.CanWrite);
        Assert.Contains("Offline", bootMode.Capabilities.Reason);
        // Offline, none of the six questions with storage resolves to a backend.
        Assert.Equal(new MachineCoverage(6, 5, 0, 5, 0, 0), model.Coverage);
        Assert.Equal((6, 0, 6), (model.BackendCoverage.QuestionsWithStorage, model.BackendCoverage.Resolved, model.BackendCoverage.Unresolved));
    }

    [Fact]
    public void Stages_a_change_reevaluates_visibility_validates_and_plans_a_dry_run()
    {
        // Built without a runtime, so the plan at the end of this test has to stay blocked.
        var model = EffectiveMachineModelBuilder.Build(MachineSnapshotLoader.Load(WriteExport()));
        var changes = new SettingChangeSet();
        // Boot Mode moves from the captured 0 (Off) to 1 (On); the old value comes from the EFI
        // block.
        var staged = changes.Stage(Named(model, "Boot Mode"), 1);
        Assert.True(staged.Staged && !staged.HasErrors);
        Assert.Equal(("Off", "On", PendingChangeSource.EfiBlock), (changes.Changes[0].OldDisplay, changes.Changes[0].NewDisplay, changes.Changes[0].Source));
        var timeout = Named(model, "Timeout");
        Assert.False(timeout.State.Suppressed);
        Assert.True(StagedSettingStateEvaluator.Evaluate(timeout, model.Settings, changes.Changes).Suppressed);   // SUPPRESS_IF Boot Mode == 1

        // 101 is outside Timeout's range and 5 is no Boot Mode option, so both validations report
        // errors. Fast Boot refuses 2 before staging it.
        Assert.Contains(ChangeValidator.Validate(timeout, 101), x => x.Severity == ChangeIssueSeverity.Error);
        Assert.Contains(ChangeValidator.Validate(Named(model, "Boot Mode"), 5), x => x.Severity == ChangeIssueSeverity.Error);
        Assert.False(changes.Stage(Named(model, "Fast Boot"), 2).Staged);
        Assert.Empty(ChangeValidator.Validate(timeout, 50));
        Assert.False(changes.Stage(Named(model, "Boot Mode"), 0).Staged);                                      // back to the current value
        // Staging the current value removed the earlier Boot Mode change instead of adding a
        // second entry.
        Assert.Equal(0, changes.Count);
        // An ordered list may not repeat a value, and Owner's storage cannot hold the text "Too
        // long".
        Assert.Contains(OrderedListChangeValidator.Validate(Named(model, "Order"), [1, 1]), x => x.Severity == ChangeIssueSeverity.Error);
        Assert.Contains(TextChangeValidator.Validate(Named(model, "Owner"), "Too long"), x => x.Severity == ChangeIssueSeverity.Error);

        // With the Boot Mode change gone only Timeout is staged, so there is one plan; it shows 42
        // -> 50 but cannot apply offline.
        changes.Stage(timeout, 50);
        var plan = Assert.Single(WritePlanner.Plan(model, changes.Changes));
        Assert.False(plan.CanApply);
        Assert.Contains(plan.Blockers, x => x.Contains("nothing is written"));
        Assert.Contains(plan.Describe(), x => x.Contains("42 -> 50"));
    }

    [Fact]
    public void Writes_a_planned_change_through_the_runtime_and_verifies_it_after_a_restart()
    {
        var export = WriteExport();
        var runtime = new Variables();
        // Live Setup: Boot Mode 1, Fast Boot 1, Timeout 0x2A little-endian, padded with zeros to
        // 16 bytes.
        runtime.Data["Setup"] = [1, 1, 0x2A, 0, .. new byte[12]];
        var journal = new FirmwareWriteJournal(Path.Combine(_dir, "journal.json"));
        var model = EffectiveMachineModelBuilder.Build(MachineSnapshotLoader.Load(export, runtime: runtime, journal: journal));
        var bootMode = Named(model, "Boot Mode");
        Assert.Equal((1UL, "Off"), (bootMode.Current!.Raw, SettingFormatter.Format(bootMode, bootMode.Snapshot!)));   // live wins over the capture
        // With a runtime and a journal the setting can apply, routed through HII Setup.
        Assert.True(bootMode.Capabilities.CanApply);
        Assert.Equal(SettingBackendRoute.HiiSetup, bootMode.Capabilities.BackendResolution!.Route);

        var changes = new SettingChangeSet();
        // Both changes touch the same Setup variable, so the planner yields a single plan for
        // them.
        changes.Stage(bootMode, 0);
        changes.Stage(Named(model, "Fast Boot"), 0);
        var plan = Assert.Single(WritePlanner.Plan(model, changes.Changes));
        // Apply runs the named steps in order, so the journal entry exists before the variable is
        // written.
        var result = new UefiVariableWriter(runtime, journal, FirmwareWriteJournal.CurrentBootUtc).Apply(plan);
        Assert.True(result.Success);
        Assert.Equal(["Plan", "Read", "Compose", "Journal", "Write", "Readback"], result.Steps.Select(x => x.Name));
        // Bytes 0 and 1 become 0, while Timeout's byte keeps the value that was read.
        Assert.Equal([0, 0, 0x2A], runtime.Data["Setup"].Take(3));

        var stale = new UefiVariableWriter(runtime, journal, FirmwareWriteJournal.CurrentBootUtc).Apply(plan);    // the bytes moved on
        // The second apply stops at Compose, before Journal and Write, so nothing more is written.
        Assert.Equal(("Compose", false), (stale.Steps[^1].Name, stale.Steps[^1].Success));

        // Within the same boot the journal entry can only be pending a reboot.
        var sameBoot = MachineSnapshotLoader.Load(export, runtime: runtime, journal: journal);
        Assert.Equal(WriteVerifyOutcome.PendingReboot, Assert.Single(sameBoot.Verifications).Outcome);
        // A clock one day later counts as a new boot: the readback matches, the verification
        // succeeds and the entry leaves the journal.
        var restarted = MachineSnapshotLoader.Load(export, runtime: runtime, journal: journal, currentTimeSource: () => DateTimeOffset.UtcNow.AddDays(1));
        Assert.True(Assert.Single(restarted.Verifications).Success);
        Assert.Empty(journal.Entries());
    }

    [Fact]
    public void Routes_staged_fields_as_a_config_response_for_the_preboot_agent()
    {
        var snapshot = MachineSnapshotLoader.Load(WriteExport());
        var model = EffectiveMachineModelBuilder.Build(snapshot);
        var changes = new SettingChangeSet();
        // Timeout 80 is 0x50.
        changes.Stage(Named(model, "Timeout"), 80);
        // Date packs the year into the low 16 bits, then month and day bytes: 0x07E9 = 2025, month
        // 1, day 1. It lives in the Extra store.
        changes.Stage(Named(model, "Date"), 0x0107E9UL | 1UL << 24);
        var routes = HiiConfigRoutePlanner.Plan(model, snapshot.Blocks, changes.Changes);
        var setup = routes.Single(x => x.Name == "Setup");
        Assert.True(setup.CanRoute);
        // Old and new bytes appear in memory order (2A00 -> 5000), while the response's VALUE
        // holds the number (0050).
        Assert.Equal(new HiiConfigRouteRange(2, 2, "2A00", "5000"), Assert.Single(setup.Ranges));
        Assert.EndsWith("&PATH=00&OFFSET=2&WIDTH=2&VALUE=0050", setup.ConfigResponse);
        Assert.Equal([0x50, 0], HiiConfigSnapshotParser.Parse(setup.ConfigResponse!).Single().Value);   // the parser reads it back
        Assert.False(routes.Single(x => x.Name == "Extra").CanRoute);        // captured as a variable, without a device path
        // A preboot plan accepts only routable stores, so the full route list throws.
        Assert.Throws<InvalidOperationException>(() => HiiConfigPrebootPlan.Create(routes));

        var binary = Path.Combine(_dir, "plan.bin");
        // In the binary plan, offset 12 holds the response's byte length and its UTF-16 text
        // starts at offset 16.
        HiiConfigPrebootPlan.WriteBinaryAtomic(binary, HiiConfigPrebootPlan.Create([setup]));
        var bytes = File.ReadAllBytes(binary);
        Assert.Equal(setup.ConfigResponse, Encoding.Unicode.GetString(bytes, 16, BitConverter.ToInt32(bytes, 12)));
    }

    [Fact]
    public void Formats_numbers_choices_dates_times_and_ordered_lists()
    {
        var model = EffectiveMachineModelBuilder.Build(MachineSnapshotLoader.Load(WriteExport()));
        var timeout = Named(model, "Timeout");
        Assert.Equal("7", SettingFormatter.Format(timeout, 7));
        // Replacing ValueFlags changes the display; the low bits give a two-byte width in both
        // cases. 0x21 shows hex, and 0x01 reads the value as signed, so 0xFFFF becomes -1.
        Assert.Equal("0x1F", SettingFormatter.Format(timeout with { ValueFlags = 0x21 }, 0x1F));
        Assert.Equal("-1", SettingFormatter.Format(timeout with { ValueFlags = 0x01 }, 0xFFFF));
        // A value with no matching option shows as Unknown with its number; a null value shows as
        // Not captured.
        Assert.Equal(("On", "Unknown (9)"), (SettingFormatter.Format(Named(model, "Boot Mode"), 1), SettingFormatter.Format(Named(model, "Boot Mode"), 9)));
        Assert.Equal("Not captured", SettingFormatter.Format(timeout, (ulong?)null));
        // Order entries without an option fall back to two-digit hex.
        Assert.Equal("On, 0x07", SettingFormatter.FormatOrderedList(Named(model, "Order"), [2, 7]));

        Assert.True(FirmwareDateTimeValue.TryParseDate("2024-02-29", out var date));
        // Packed date: year in the low 16 bits, month in byte 2, day in byte 3, so 2024-02-29 is
        // 0x1D0207E8. 2023 has no Feb 29, so it is refused.
        Assert.Equal(("2024-02-29", 0x1D0207E8UL), (FirmwareDateTimeValue.FormatDate(date), date));
        Assert.False(FirmwareDateTimeValue.TryParseDate("2023-02-29", out _));
        Assert.True(FirmwareDateTimeValue.TryParseTime("23:05:09", out var time));
        // Packed time: hour in the low byte, then minute, then second, so 23:05:09 is 0x090517.
        // 24:00:00 is refused.
        Assert.Equal(("23:05:09", 0x090517UL), (FirmwareDateTimeValue.FormatTime(time), time));
        Assert.False(FirmwareDateTimeValue.TryParseTime("24:00:00", out _));
    }

    [Fact]
    public void Decodes_a_boot_option_and_the_boot_order()
    {
        // Attributes 1 marks the option active, and the two optional bytes are kept.
        var option = UefiBootVariableDecoder.DecodeBootOption(1, LoadOption("Windows Boot Manager", DevicePath, [9, 9]));
        Assert.Equal(("Windows Boot Manager", 1u, true, 2), (option.Description, option.Attributes, option.Active, option.OptionalData.Length));
        Assert.Equal($@"HD(1,GPT,{ExtraGuid.ToString().ToUpperInvariant()},0x800,0x100000)/\EFI\Boot\bootx64.efi", UefiDevicePathDecoder.Decode(option.DevicePath));
        // Boot order entries are little-endian 16-bit values: [1, 0] is 1 and [1, 0x20] is 0x2001.
        Assert.Equal([1, 0x2001], UefiBootVariableDecoder.DecodeBootOrder([1, 0, 1, 0x20]));
        Assert.Equal(0x0102, UefiBootVariableDecoder.DecodeUInt16([2, 1], "BootNext"));

        // An odd-length order, a one-byte UInt16 and a load option cut to 30 bytes each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => UefiBootVariableDecoder.DecodeBootOrder([1, 0, 2]));
        Assert.Throws<InvalidDataException>(() => UefiBootVariableDecoder.DecodeUInt16([1], "BootNext"));
        Assert.Throws<InvalidDataException>(() => UefiBootVariableDecoder.DecodeBootOption(1, [.. LoadOption("X", DevicePath, []).Take(30)]));
    }
}
