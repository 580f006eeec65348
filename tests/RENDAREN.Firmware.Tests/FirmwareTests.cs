/*
 * Drives the desktop tools against an HII export written into a fresh temp directory. The retro
 * setup view is rendered to text and steered with keys through reflection, and the explorer and
 * app forms are shown. The firmware executable runs under mono for its command-line jobs, and the
 * vendor codecs are called directly. The constructor writes the default export and its Setup
 * capture, and some tests overwrite the export with their own forms. Window tests go through
 * StaThread.Run, and Dispose removes the directory.
 */
using System.Diagnostics;
using System.Reflection;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Setup;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Tests;

/// <summary>The jobs of RENDAREN.Firmware and RENDAREN.Firmware.Windows on an HII export written here.</summary>
public sealed class FirmwareTests : IDisposable
{
    /// <summary>
    /// Created eagerly under a unique name, so each test instance owns its files.
    /// </summary>
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rendaren-fw-" + Guid.NewGuid().ToString("N"))).FullName;

    public FirmwareTests()
    {
        // Package list with an arbitrary GUID wrapping the shared package stream from HiiInput.
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(new Guid("99999999-8888-7777-6666-555555555555"), PackageStream())]);
        // The captured Setup bytes beside the export: Boot Mode = On, Fast Boot = off, Timeout = 42.
        var header = $"GUID={BitConverter.ToString(SetupGuid.ToByteArray()).Replace("-", "")}&NAME={string.Concat("Setup".Select(c => ((int)c).ToString("x4")))}&PATH=00";
        // VALUE 002A0001 is little-endian: bytes 01 00 2A 00. So byte 0 = 1, byte 1 = 0, and bytes
        // 2-3 = 42.
        File.WriteAllBytes(In("hii-config.txt"), System.Text.Encoding.Unicode.GetBytes($"{header}&OFFSET=0&WIDTH=4&VALUE=002A0001"));
    }

    /// <summary>
    /// The field initializer created the directory, so it exists here.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private string In(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Retro_setup_shows_the_export_navigates_stages_a_change_and_plans_the_write()
    {
        // File names with write times, compared at the end to show the view wrote nothing into the
        // directory.
        var before = Directory.GetFiles(_dir).Select(f => (f, File.GetLastWriteTimeUtc(f))).ToArray();
        Sta(() =>
        {
            using var form = new Form { Size = new Size(1200, 800) };
            // As Program starts it: writes only behind the licence capability.
            var view = new RetroSetupView(null, RENDAREN.Licensing.LicenseRuntime.HasCapability("firmware.write"), false, true) { Dock = DockStyle.Fill };
            form.Controls.Add(view);
            form.Show();
            view.LoadSource(In("hii-export.bin"));
            var screen = Screen(view);
            Assert.Contains("Main    Advanced    Security    Boot    Power    Save & Exit", screen);
            Assert.Matches(@"Boot Mode\s+\[On\]", screen);
            Assert.Matches(@"Fast Boot\s+\[Disabled\]", screen);
            Assert.DoesNotContain("Timeout", screen);                       // suppressed while Boot Mode is On
            // Five Downs reach Boot Mode, whose help shows its value On.
            for (var i = 0; i < 5; i++) Key(view, Keys.Down);
            // The help pane, its wrapped lines joined: the current value, then the question's help.
            var help = string.Join(" ", Screen(view).Split('\n').Select(line => line.Split('│')).Where(cells => cells.Length > 2).Select(cells => cells[2].Trim()));
            Assert.Contains("Value: On Write:", help);
            Assert.Contains("Boot help", help);
            Key(view, Keys.Down);
            // Enter on this item only brings up the dry-run hint.
            Key(view, Keys.Enter);
            Assert.Contains("Enter stages the change (dry run).", Screen(view));
            Key(view, Keys.Down);
            // Enter on Fast Boot flips it from Disabled to Enabled and stages the change.
            Key(view, Keys.Enter);
            screen = Screen(view);
            Assert.Matches(@"! \*Fast Boot\s+\[Disabled→Enabled\]", screen);   // staged, blocked: no backend writes offline
            Assert.Contains("Pending: 1 1 blocked", screen);
            // F10 asks to save and reports why the offline snapshot cannot be written.
            Key(view, Keys.F10);
            Assert.Contains("Offline snapshot: the UEFI runtime is not available,", Screen(view));
            Key(view, Keys.Escape);
            // Escape dismisses the message, and Right moves to the Advanced tab, whose name shows
            // on row 3.
            Key(view, Keys.Right);
            Assert.Contains("Advanced", Screen(view).Split('\n')[3]);
        });
        // Same files with the same times: loading, staging and F10 left the directory untouched.
        Assert.Equal(before, Directory.GetFiles(_dir).Select(f => (f, File.GetLastWriteTimeUtc(f))).ToArray());
    }

    [Fact]
    public void Product_setup_shows_a_submenu_holding_a_setting_and_tabs_walk_the_shown_pages() => Sta(() =>
    {
        // Main holds only a REF to "Advanced Form", which holds Fast Boot (captured beside the export); the boot variables hold a timeout.
        byte[] forms = [.. Op(0x0E, true, FormSetGuid, 1, 2, (byte)0), .. Op(0x24, false, SetupGuid, 1, 16, "Setup"),
            .. Op(0x01, true, 1, 3), .. Op(0x0F, false, Q(14, 0x17, 0, 0), 2), .. End,
            .. Op(0x01, true, 2, 15), .. Op(0x06, false, Q(9, 0x11, 1, 1), (byte)0), .. End, .. End];
        // Overwrites the constructor's export with strings, these forms and an end package.
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(Guid.NewGuid(), [.. Package(0x04, Strings()), .. Package(0x02, forms), .. Package(0xDF, [])])]);
        static byte[] Global(string name, byte[] data) =>
            Bytes(new Guid("8BE4DF61-93CA-11D2-AA0D-00E098032B8C"), 7u, (uint)(name.Length * 2), (uint)data.Length, System.Text.Encoding.Unicode.GetBytes(name), data);
        // Two variables under the global GUID: BootOrder, and a two-byte Timeout of 5.
        File.WriteAllBytes(In("hii-efivars.bin"), Bytes("RDNEFIV1"u8.ToArray(), 2u, Global("BootOrder", [1, 0]), Global("Timeout", [5, 0])));
        using var form = new Form { Size = new Size(1200, 800) };
        var view = new RetroSetupView(null, false, false, diagnosticsMode: false) { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        view.LoadSource(In("hii-export.bin"));
        var screen = Screen(view);
        // Only Main, Boot and Save & Exit are tabs. Right moves from Main to Boot, where the
        // captured timeout shows.
        Assert.Contains("Main    Boot    Save & Exit", screen);
        Assert.Matches(@"► Advanced\s", screen);
        Key(view, Keys.Right);
        Assert.Matches(@"Boot timeout\s+\[5\]", Screen(view));
    });

    [Fact]
    public void Product_setup_shows_a_submenu_whose_only_setting_was_not_captured() => Sta(() =>
    {
        // Main holds only a REF to "Advanced Form", whose Timeout lies past the captured Setup bytes.
        byte[] forms = [.. Op(0x0E, true, FormSetGuid, 1, 2, (byte)0), .. Op(0x24, false, SetupGuid, 1, 16, "Setup"),
            .. Op(0x01, true, 1, 3), .. Op(0x0F, false, Q(14, 0x17, 0, 0), 2), .. End,
            .. Op(0x01, true, 2, 15), .. Op(0x07, false, Q(10, 0x12, 1, 8), (byte)0x01, 1, 100, 1), .. End, .. End];
        UefiHiiExportWriter.WriteFile(In("hii-export.bin"), [new UefiHiiPackageList(Guid.NewGuid(), [.. Package(0x04, Strings()), .. Package(0x02, forms), .. Package(0xDF, [])])]);
        using var form = new Form { Size = new Size(1200, 800) };
        var view = new RetroSetupView(null, false, false, diagnosticsMode: false) { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        form.Show();
        view.LoadSource(In("hii-export.bin"));
        Assert.Matches(@"► Advanced\s", Screen(view));
        // End moves to the last item, the submenu entry, and Enter opens it.
        Key(view, Keys.End);
        Key(view, Keys.Enter);
        var screen = Screen(view);
        Assert.Contains("Main ► Advanced Form", screen);
        // The submenu's only setting has no captured bytes, so its value reads Not captured.
        Assert.Contains("Value: Not captured", screen);
    });

    [Fact]
    public void C64_colours_keep_dark_areas_darker_than_bright_ones()
    {
        // The frame as the setup view paints it: a black half and a white half, then the filter in place.
        using var frame = new Bitmap(16, 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(frame))
        {
            g.Clear(Color.Black);
            g.FillRectangle(Brushes.White, 8, 0, 8, 4);
        }
        // The filter rewrites the bitmap's pixels in place.
        CrtFilter.ApplyInPlace(frame, new CrtFilterOptions().WithMode(CrtMode.C64Color));
        // One sample from the black half, one from the white half.
        Assert.True(frame.GetPixel(1, 1).GetBrightness() < frame.GetPixel(14, 1).GetBrightness());
    }

    [Fact]
    public void Explorer_lists_the_forms_and_questions_of_the_export() => Sta(() =>
    {
        using var form = new MainForm(In("hii-export.bin"));
        form.Show();
        // Pumps pending window messages before the controls are inspected.
        Application.DoEvents();
        var tree = All<TreeView>(form).Single();
        // Nodes walks the whole tree, so Main may sit at any depth.
        Assert.Contains("Main", Nodes(tree.Nodes).Select(n => n.Text));
        var grid = All<DataGridView>(form).Single();
        // The grid's first column holds the question prompt.
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells[0].Value == "Boot Mode");
    });

    [Fact]
    public void Validate_only_writes_each_audit()
    {
        // Two photo entries, one naming a prompt the export lacks, which gives found=1 missing=1.
        File.WriteAllText(In("photo.json"), """{"device":"T","biosVersion":"1","entries":[{"menu":"Main","prompt":"Boot Mode","observedValue":"On"},{"menu":"Main","prompt":"Missing"}]}""");
        File.WriteAllText(In("reference.json"), """{"device":"T","biosVersion":"1","settings":[{"id":"boot","description":"Boot Mode","formSet":"11111111-2222-3333-4444-555555555555","questionIds":[16]}]}""");
        File.WriteAllText(In("signals.json"), """{"manufacturer":"M","model":"X","biosVersion":"1","capturedUtc":"2026-01-01T00:00:00Z","signals":[]}""");
        // Every audit output is paired with the manifest or signals file it needs.
        var (code, output) = Run("--validate-only", In("hii-export.bin"), "--reference-manifest=" + In("reference.json"), "--reference-audit-output=" + In("ref-out.json"),
            "--photo-manifest=" + In("photo.json"), "--photo-audit-output=" + In("photo-out.json"), "--value-audit-output=" + In("value-out.json"),
            "--candidate-visibility-output=" + In("vis-out.json"), "--independent-signals=" + In("signals.json"), "--corroboration-output=" + In("cor-out.json"));
        // The process output doubles as the failure message when the exit code is not 0.
        Assert.True(code == 0, output);
        Assert.Contains("SETUP-VIEWER-VALID packageLists=1 formSets=1 forms=2", output);
        Assert.Contains("SETUP-PHOTO-AUDIT expected=2 found=1 missing=1", output);
        Assert.Contains("SETUP-VALUE-EVIDENCE expected=2 live=0 snapshot=1", output);
        Assert.Contains("SETUP-CANDIDATE-VISIBILITY", output);
        Assert.Contains("SETUP-INDEPENDENT-CORROBORATION identity=False", output);
        foreach (var file in new[] { "ref-out.json", "photo-out.json", "value-out.json", "vis-out.json", "cor-out.json" }) Assert.True(File.Exists(In(file)), file);
        // An audit output without its manifest is refused.
        Assert.NotEqual(0, Run("--validate-only", In("hii-export.bin"), "--photo-audit-output=" + In("x.json")).Code);
    }

    [Fact]
    public void Mapping_audit_reports_the_coverage_of_a_name_value_map()
    {
        File.WriteAllText(In("map.json"), """[{"formSetGuid":"11111111-2222-3333-4444-555555555555","storeGuid":"0A0B0C0D-0E0F-1011-1213-141516171819","varStoreId":2,"nameStringId":1,"questionId":20,"providerKey":"BootOrder"}]""");
        // A single mapping entry for BootOrder, which the audit file has to echo back.
        var (code, output) = Run(In("hii-export.bin"), "--name-value-map=" + In("map.json"), "--mapping-audit-output=" + In("audit.json"), "--mapping-audit-strict");
        var audit = File.ReadAllText(In("audit.json"));
        Assert.Contains("\"IsComplete\": false", audit);
        Assert.Equal(5, code);                                          // strict: incomplete coverage fails
        Assert.Contains("BootOrder", audit);                            // the mapping file was loaded
    }

    [Fact]
    public void Cli_survey_reports_the_firmware_sources_as_missing_here()
    {
        // With no UEFI runtime here, the survey marks uefi-variables as missing and still exits 0.
        var (code, output) = Run("--cli", "survey");
        Assert.Equal(0, code);
        Assert.Contains("UEFI: False", output);
        Assert.Contains("[missing] uefi-variables", output);
    }

    [Fact]
    public void Vendor_codecs_map_provider_values_to_ifr_values()
    {
        // An ordered list of up to three containers, with option 1 Disk and option 2 Usb.
        var boot = new HiiNameValueTarget(Guid.Empty, Guid.Empty, 1, 1, "BootOrder", 1, "Boot Order", "OrderedList", 1,
            [new(1, "BootListType-1:Disk"), new(2, "BootListType-1:Usb")]) { MaxContainers = 3, OrderedListFlags = 1 };
        // The numbers order the labels, so Usb then Disk gives [2, 1], padded with 0 to
        // MaxContainers. The unknown Other is skipped, and the list type comes back as 1.
        Assert.True(RENDAREN.Firmware.Windows.DellBootOrderCodec.TryDecode(boot, [new("BootListType-1:Usb", 1), new("BootListType-1:Disk", 2), new("Other", 3)], out var dell, out var type, out _));
        Assert.Equal([2, 1, 0], dell.ToArray());
        Assert.Equal(1, type);
        // Two labels at the same position are refused with a message naming the duplicate.
        Assert.False(RENDAREN.Firmware.Windows.DellBootOrderCodec.TryDecode(boot, [new("BootListType-1:Usb", 1), new("BootListType-1:Disk", 1)], out _, out _, out var duplicate));
        Assert.Contains("duplicate", duplicate);
        // This codec's text is comma separated: items are trimmed and empty ones skipped.
        Assert.True(RENDAREN.Firmware.Windows.HpBootOrderCodec.TryDecode(boot with { Key = "Boot Order" }, " BootListType-1:Usb , ,BootListType-1:Disk", out var hp, out _));
        Assert.Equal([2, 1, 0], hp.ToArray());
        // Plain labels for the generic codec, which splits on colons and trims each item.
        var order = boot with { Options = [new(1, "Disk"), new(2, "Usb")] };
        Assert.True(RENDAREN.Firmware.Windows.VendorOrderedListCodec.TryDecode(order, " Usb : : Disk ", out var list, out _));
        Assert.Equal([2, 1, 0], list.ToArray());
        // A repeated label breaks the unique-set rule.
        Assert.False(RENDAREN.Firmware.Windows.VendorOrderedListCodec.TryDecode(order, "Usb:Usb", out _, out var unique));
        Assert.Contains("unique-set", unique);
        // Encoding drops the zero padding, so [2, 1, 0] becomes Usb:Disk.
        Assert.True(RENDAREN.Firmware.Windows.VendorOrderedListCodec.TryEncode(order, [2, 1, 0], out var encoded, out _));
        Assert.Equal("Usb:Disk", encoded);
        var mode = new HiiNameValueTarget(Guid.Empty, Guid.Empty, 1, 1, "Mode", 2, "Mode", "OneOf", 1, [new(0, "Off"), new(1, "On")]);
        // Option labels are matched after trimming the input.
        Assert.True(RENDAREN.Firmware.Windows.VendorValueCodec.TryDecode(mode, " On ", out var value) && value == 1);
        Assert.False(RENDAREN.Firmware.Windows.VendorValueCodec.TryDecode(mode, "1", out _));      // named options take no raw numbers
        var number = mode with { Options = [] };
        // With no options the text is a number, so hex is accepted and 256 fails to fit one byte.
        Assert.True(RENDAREN.Firmware.Windows.VendorValueCodec.TryDecode(number, "0xFF", out value) && value == 255);
        Assert.False(RENDAREN.Firmware.Windows.VendorValueCodec.TryDecode(number, "256", out _)); // wider than the 1-byte question
    }

    [Fact]
    public void Vendor_ordered_lists_read_back_the_labels_they_wrote()
    {
        // Firmware labels with surrounding spaces: the providers return the trimmed labels the codecs wrote.
        var order = new HiiNameValueTarget(Guid.Empty, Guid.Empty, 1, 1, "Boot Order", 1, "Boot Order", "OrderedList", 1,
            [new(1, " Disk "), new(2, "Usb ")]) { MaxContainers = 3, OrderedListFlags = 1 };
        // Encoding and decoding must return the same values even though the firmware labels carry
        // spaces.
        Assert.True(RENDAREN.Firmware.Windows.VendorOrderedListCodec.TryEncode(order, [2, 1, 0], out var text, out _));
        Assert.True(RENDAREN.Firmware.Windows.VendorOrderedListCodec.TryDecode(order, text, out var list, out _));
        Assert.Equal([2, 1, 0], list.ToArray());
        Assert.True(RENDAREN.Firmware.Windows.HpBootOrderCodec.TryEncode(order, [2, 1, 0], out text, out _));
        Assert.True(RENDAREN.Firmware.Windows.HpBootOrderCodec.TryDecode(order, text, out list, out _));
        Assert.Equal([2, 1, 0], list.ToArray());
    }

    [Fact]
    public void The_apps_firmware_card_opens_the_setup_view() => Sta(() =>
    {
        using var form = new RENDAREN.App.MainForm(RENDAREN.Core.UserSettings.Load());
        // Reading Handle creates the window before Program.Register receives the form.
        _ = form.Handle;
        RENDAREN.App.Program.Register(form);
        form.Show();
        // Opening the firmware-setup tool must select a tab whose first control is the setup view.
        form.OpenTool(new RENDAREN.Core.ToolEntry("firmware-setup", "firmware-setup", "system", "", "", RENDAREN.Core.ToolKind.Diagnostic, "firmware-setup"));
        var tabs = All<TabControl>(form).Single(t => t.Name == "tabs");
        Assert.IsType<RetroSetupView>(tabs.SelectedTab.Controls[0]);
    });

    /// <summary>
    /// Direct children of type T first, then those of every descendant, depth first.
    /// </summary>
    private static IEnumerable<T> All<T>(Control root) => root.Controls.OfType<T>().Concat(root.Controls.Cast<Control>().SelectMany(All<T>));

    /// <summary>
    /// Pre-order: each node comes before its children.
    /// </summary>
    private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) => nodes.Cast<TreeNode>().SelectMany(n => Nodes(n.Nodes).Prepend(n));

    private (int Code, string Output) Run(params string[] args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "RENDAREN.Firmware.exe");
        // Runs the built executable under mono, wrapping each argument in quotes.
        var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        using var process = Process.Start(info)!;
        // Standard error drains in the background while output is read, so neither pipe can fill
        // and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Standard output followed by standard error.
        return (process.ExitCode, output + error.Result);
    }

    private static string Screen(RetroSetupView view)
    {
        // Calls the view's private BuildTextScreen by reflection and turns its cells into one
        // string per row, with rows joined by newlines.
        var screen = (BiosTextScreen)typeof(RetroSetupView).GetMethod("BuildTextScreen", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, null)!;
        return string.Join("\n", Enumerable.Range(0, screen.Height).Select(y => new string([.. Enumerable.Range(0, screen.Width).Select(x => screen[x, y].Glyph)])));
    }

    /// <summary>
    /// Passes a key to the private HandleKeyDown with the view as sender, so no focus is needed.
    /// </summary>
    private static void Key(RetroSetupView view, Keys key) =>
        typeof(RetroSetupView).GetMethod("HandleKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, [view, new KeyEventArgs(key)]);

    /// <summary>
    /// Every window test goes through StaThread.Run.
    /// </summary>
    private static void Sta(Action action) => StaThread.Run(action);
}
