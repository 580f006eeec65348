/*
 * Tests the Bluetooth diagnostics end to end. Hand-built adapter, device and advertisement data is
 * saved as a snapshot in a per-instance temp folder, reloaded, and shown in a BluetoothView inside
 * a visible form on an STA thread. The tests then read the view's lists and detail rows. Other
 * tests call the advertisement parsing, distance and endpoint helpers directly, and some launch
 * the built executable under mono to check the command-line snapshot and the headless export. The
 * assembly attribute runs the tests one at a time, because some of them open windows and one sets
 * a process-wide environment variable.
 */
using System.Text;
using System.Text.Json;
using RENDAREN.App;
using RENDAREN.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RENDAREN.Bluetooth.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
/// deletes it with everything written into it.
/// </summary>
public sealed class BluetoothJobsTests : IDisposable
{
    /// <summary>
    /// The GUID in the name keeps folders from different runs or instances apart; the folder exists
    /// as soon as the instance is constructed.
    /// </summary>
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bt-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>
    /// The WinForms controls below are created and used only inside work handed to StaThread.Run.
    /// </summary>
    static void Sta(Action work) => StaThread.Run(work);

    /// <summary>
    /// Turns each pair of hex digits into one byte, so "0AFF" gives [0x0A, 0xFF]; a trailing odd
    /// digit is dropped because the length is halved with integer division.
    /// </summary>
    static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

    /// <summary>Advertisements as a radio hears them: an iBeacon, a BTHome thermometer and the paired mouse.</summary>
    static Dictionary<ulong, BleObservation> Observe(DateTime now)
    {
        var packets = new List<BleReceived>();
        // Counting i down from 3 to 0 gives packets from three seconds ago up to now, oldest
        // first, with three advertisers per second.
        for (var i = 3; i >= 0; i--)
        {
            var time = now.AddSeconds(-i);
            // The raw advertisement bytes are cut into sections by BleAdvertisement.Split before
            // they go into the packet.
            packets.Add(new(time, 0x112233445566, BleAddressType.Public, -59,
                BleAdvertisement.Split(Hex("020106" + "1AFF4C000215" + "E2C56DB5DFFB48D2B060D0F5A71096E0" + "0001" + "0002" + "C5")), false, false, false, false, false, null));
            packets.Add(new(time, 0xC0FFEE000001, BleAddressType.Random, -75,
                BleAdvertisement.Split(Hex("09094154435F31323334" + "0916D2FC40015A026608")), false, true, false, false, false, null));
            // This address equals the paired mouse's address in WriteSnapshot, so the monitor can
            // match this advertiser to that paired device.
            packets.Add(new(time, 0x51E2F3A4B5C6, BleAddressType.Random, -90,
                BleAdvertisement.Split(Hex("0E094D5820416E7977686572652033" + "0319C203")), false, true, false, false, false, null));
        }
        var observations = new Dictionary<ulong, BleObservation>();
        // Four rounds of three packets: the test expects Merge to report all 12.
        Assert.Equal(12, BleMonitor.Merge(observations, packets));
        return observations;
    }

    /// <summary>A radio with a headset (critical battery, a function without driver) and a mouse unused for
    /// 120 days, both paired; a phone found nearby; and the advertisements around.</summary>
    string WriteSnapshot()
    {
        // LmpVersion 11 and ChipManufacturer 2 are what the adapter detail "Bluetooth 5.2 (LMP
        // 11), chip by 0x0002" is checked against.
        var adapter = new BluetoothAdapterInfo { Name = "Intel Wireless Bluetooth", Address = 0x001A7DDA7113, State = BluetoothRadioState.On, LmpVersion = 11, ChipManufacturer = 2, ClassicSupported = true, LowEnergySupported = true };
        // The headset carries the two faults the summary counts: battery at 8 %, and a hands-free
        // function with problem code 28. CodServices [18, 21] is expected to show as "Rendering,
        // Audio".
        var headset = new BluetoothDeviceEntry
        {
            Id = "Bluetooth#Bluetooth00:1a:7d:da:71:13-a0:b1:c2:d3:e4:f5", Name = "WH-1000XM4", Address = 0xA0B1C2D3E4F5, IsPaired = true, IsConnected = true,
            CodMajor = 4, CodMinor = 6, CodServices = [18, 21], Battery = 8, BatterySource = "Windows",
            Functions =
            [
                new() { Name = "WH-1000XM4", InstanceId = @"BTHENUM\DEV_A0B1C2D3E4F5\7&1", DeviceClass = "Bluetooth" },
                new() { Name = "WH-1000XM4 Hands-Free", InstanceId = @"BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_VID&0001054c\7&2", ProblemCode = 28, ServiceUuid = "111E" },
            ],
        };
        // LastSeen 120 days back drives the "Not seen since … (120 days)" warning, and the test
        // expects its 55 % battery to show as last known.
        var mouse = new BluetoothDeviceEntry
        {
            Id = "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-51:e2:f3:a4:b5:c6", Name = "MX Anywhere 3", Address = 0x51E2F3A4B5C6, Transport = BluetoothTransport.LowEnergy,
            AddressType = BleAddressType.Random, IsPaired = true, Appearance = 0x03C2, Battery = 55, BatterySource = "GATT cache", LastSeen = DateTime.UtcNow.AddDays(-120),
        };
        // The phone is not part of the snapshot's device list; it is added afterwards through
        // Found, so it lands in the "Found nearby" group.
        var phone = new BluetoothDeviceEntry { Id = "Bluetooth#Bluetooth00:1a:7d:da:71:13-3c:28:6d:00:00:01", Name = "Pixel 8", Address = 0x3C286D000001, CodMajor = 2, CodMinor = 3, CanPair = true, SignalStrength = -59 };
        // Advertisement times use local time, while the mouse's LastSeen above uses UTC.
        var now = DateTime.Now;
        // The file name uses the library's extension, but Open shows it under the fixed name
        // "machine.cpsbluetooth", which the summary assertion expects.
        var path = Path.Combine(folder, "machine" + BluetoothDiagnostics.Extension);
        (BluetoothDiagnostics.Capture(new BluetoothSnapshot(adapter, [headset, mouse]), Observe(now).Values) with { Found = [phone] }).Save(path);
        return path;
    }

    /// <summary>The view in a shown window (Mono's list views raise their selection events only with a handle).</summary>
    void Open(Action<BluetoothView> test) => Sta(() =>
    {
        // The form is disposed when the STA action ends, after the test callback has run against
        // the live view.
        using var form = new Form { Width = 1200, Height = 700 };
        var view = new BluetoothView { Dock = DockStyle.Fill };
        form.Controls.Add(view);
        view.ShowDiagnostics(BluetoothDiagnostics.Load(WriteSnapshot()), "machine.cpsbluetooth");
        // The form is shown after the data is loaded but before the test runs, so the Select calls
        // in each test trigger selection events that refill the details list.
        form.Show();
        test(view);
    });

    /// <summary>
    /// Gives every column's text of a row, the first column included.
    /// </summary>
    static string[] Row(ListViewItem item) => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray();

    /// <summary>
    /// Flattens the details list to "key=value" strings; findings use a warning or info symbol as
    /// their key.
    /// </summary>
    static List<string> Details(BluetoothView view) => view.details.Items.Cast<ListViewItem>().Select(i => i.Text + "=" + i.SubItems[1].Text).ToList();

    /// <summary>
    /// Clears the selection first so exactly one item ends up selected; Single throws if no item,
    /// or more than one, has this text.
    /// </summary>
    static void Select(ListView list, string text)
    {
        list.SelectedItems.Clear();
        list.Items.Cast<ListViewItem>().Single(i => i.Text == text).Selected = true;
    }

    [Fact]
    public void OpeningASnapshotShowsTheAdapterPairedDevicesClassesBatteryAndFindings() => Open(view =>
    {
        Assert.StartsWith("From machine.cpsbluetooth", view.summary.Text);
        // Two paired devices; the headset is the one with a problem (code 28) and also the one
        // with low battery (8 %).
        Assert.EndsWith("Intel Wireless Bluetooth · 2 paired · 1 with problems · 1 with low battery", view.summary.Text);
        var items = view.devices.Items.Cast<ListViewItem>().ToList();
        Assert.Equal(["Intel Wireless Bluetooth", "WH-1000XM4", "MX Anywhere 3", "Pixel 8"], items.Select(i => i.Text));
        Assert.Equal(["Adapter", "Paired", "Paired", "Found nearby"], items.Select(i => i.Group.Header));
        Assert.Equal(["WH-1000XM4", "A0:B1:C2:D3:E4:F5", "8 %", "Connected"], Row(items[1]));
        Assert.Equal("55 % (last known)", Row(items[2])[2]);
        Assert.Equal(["Headphones!", "Mouse?"], new[] { items[1].ImageKey, items[2].ImageKey });

        Select(view.devices, "Intel Wireless Bluetooth");
        Assert.Contains("ℹ=Bluetooth 5.2 (LMP 11), chip by 0x0002", Details(view));
        Select(view.devices, "WH-1000XM4");
        var headset = Details(view);
        // The driver problem comes first among the headset's details.
        Assert.Equal("⚠=WH-1000XM4 Hands-Free reports problem code 28: no driver is installed", headset[0]);
        Assert.Contains("⚠=Battery critically low: 8 % reported by Windows", headset);
        Assert.Contains("ℹ=Connected, battery at 8 %.", headset);
        Assert.Contains("Kind=Headphones", headset);
        Assert.Contains("Services=Rendering, Audio", headset);
        Select(view.devices, "MX Anywhere 3");
        Assert.Contains(Details(view), d => d.StartsWith("⚠=Not seen since ") && d.EndsWith(" (120 days)."));
        Assert.Contains("Kind=Mouse", Details(view));
    });

    [Fact]
    public void TheMonitorDecodesAdvertisementsAndPlacesThemInTheListAndOnTheRadar() => Open(view =>
    {
        var rows = view.advertisers.Items.Cast<ListViewItem>().Select(Row).ToList();
        // The beacon's -59 dBm equals its reference at 1 m, which gives the 1.0 m estimate.
        Assert.Equal(["(no name)", "11:22:33:44:55:66", "-59 dBm", "1.0 m", "0x004C", ""], rows[0]);
        Assert.Equal(["ATC_1234", "C0:FF:EE:00:00:01", "-75 dBm", "4 m", "", "90 %"], rows[1]);
        Assert.Equal("MX Anywhere 3", rows[2][0]);
        // Every item on the radar must have been given a position.
        Assert.All(view.radar.TerminalItems, item => Assert.NotNull(view.radar.Position(item)));

        // The monitor page is made current, and after that, selecting an advertiser also selects
        // the matching radar item.
        view.pages.SelectedIndex = 1;
        Select(view.advertisers, "(no name)");
        Assert.Same(view.radar.TerminalItems.First(), view.radar.Selected);
        var beacon = Details(view);
        Assert.Contains("ℹ=Near, about 1.0 m (-59 dBm, -59 dBm at 1 m from iBeacon)", beacon);
        Assert.Contains("Beacon ID=e2c56db5-dffb-48d2-b060-d0f5a71096e0 / 1 / 2", beacon);
        Assert.Contains("Recognized=iBeacon", beacon);
        Select(view.advertisers, "ATC_1234");
        var sensor = Details(view);
        Assert.Contains("Temperature=21.5 °C", sensor);
        Assert.Contains("Battery=90 % (BTHome)", sensor);
        Assert.Contains("Recognized=BTHome", sensor);
        // This sensor's address is random but static, so no note about a changing address is
        // expected.
        Assert.DoesNotContain(sensor, d => d.Contains("Uses a "));  // a static random address keeps its address
        // Setting the radar's selection also updates the details, the reverse of the list-to-radar
        // direction checked above.
        view.radar.Selected = view.radar.TerminalItems.Last();
        Assert.Contains("ℹ=Paired with this computer as MX Anywhere 3.", Details(view));
        Assert.Contains("ℹ=Uses a resolvable private address, so it may show up under a new address.", Details(view));
    });

    [Fact]
    public void AdvertisementParsingSkipsDamagedSectionsAndReadsEddystoneAndAppleProtocols()
    {
        // Two hand-made sections come before the split bytes. The one with the non-hex text "ZZ"
        // is skipped, and the one with "4142" supplies the name "AB".
        var data = BleAdvertisement.Parse([new BleSection(0x09, "ZZ"), new BleSection(0x08, "4142"), .. BleAdvertisement.Split(Hex("0E16AAFE1000036578616D706C6507" + "05FF4C001205" + "1107FB349B5F80000080001000000F180000" + "0300"))]);
        Assert.Equal("AB", data.Name);
        Assert.Equal("https://example.com", data.Url);
        Assert.Equal(["Eddystone-URL"], data.BeaconFormats);
        Assert.Equal(["Apple Find My"], data.Protocols);
        Assert.Equal(["180F"], data.ServiceUuids);
        // The service UUID is the 16-bit part of the GUID embedded in the device instance id.
        Assert.Equal("111E", BluetoothInventory.ServiceUuidOf(@"BTHENUM\{0000111e-0000-1000-8000-00805f9b34fb}_VID&0001054c\7&2"));
        // With parsed advertisement data the estimate takes its reference from Eddystone; with
        // only an RSSI of -90 the range is Far.
        Assert.Equal(BleReferenceSource.Eddystone, BleDistance.Estimate(-41, data).Source);
        Assert.Equal(BleRange.Far, BleDistance.Estimate(-90).Range);
        // A section holding an odd number of hex digits cannot be turned into bytes.
        Assert.Throws<FormatException>(() => new BleSection(1, "0").Bytes());
    }

    [Fact]
    public void SearchResultsShowAsFoundWithTheirRangeAndTheFilterNarrowsTheLists()
    {
        var properties = new Dictionary<string, object?>
        {
            ["System.Devices.Aep.SignalStrength"] = -70, ["System.Devices.Aep.IsPaired"] = false,
            ["System.Devices.Aep.ProtocolId"] = BluetoothInventory.LowEnergyProtocol, ["System.Devices.Aep.Bluetooth.Le.AddressType"] = (byte)1,
        };
        // The address is read from the end of the endpoint id, and the address type byte 1 maps to
        // Random.
        var fresh = BluetoothInventory.FromEndpoint("BluetoothLE#BluetoothLE00:1a:7d:da:71:13-c0:ff:ee:00:00:02", "Tag", properties, search: true);
        Assert.Equal((-70, BluetoothTransport.LowEnergy, BleAddressType.Random, 0xC0FFEE000002UL), (fresh.SignalStrength, fresh.Transport, fresh.AddressType, fresh.Address));
        // With search false the signal strength stays null, even though the property is present.
        Assert.Null(BluetoothInventory.FromEndpoint("x-c0:ff:ee:00:00:02", "Tag", properties, search: false).SignalStrength);

        Open(view =>
        {
        Select(view.devices, "Pixel 8");
        // The phone is unpaired, so its battery is not available, and its distance uses an assumed
        // -59 dBm reference.
        Assert.Equal(["ℹ=Not paired with this computer.", "ℹ=The battery level can only be read after pairing.", "ℹ=Near, about 1.0 m (-59 dBm, -59 dBm at 1 m assumed)"], Details(view).Take(3));
        Assert.Contains("Kind=Smartphone", Details(view));
        // Lower-case "pixel" still matches "Pixel 8". The adapter row stays in the list, and no
        // advertiser matches this text.
        view.filter.Text = "pixel";
        Assert.Equal(["Intel Wireless Bluetooth", "Pixel 8"], view.devices.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Empty(view.advertisers.Items);
        // The filter also matches address text, so the sensor is found by part of its address.
        view.filter.Text = "C0:FF";
        Assert.Equal("ATC_1234", Assert.Single(view.advertisers.Items.Cast<ListViewItem>()).Text);
        });
    }

    /// <summary>
    /// Standard output is read to the end before WaitForExit, so the child cannot stall on a full
    /// output pipe.
    /// </summary>
    static (string Output, int ExitCode) Run(string arguments)
    {
        var start = new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "RENDAREN.Bluetooth.exe")}\" {arguments}")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, process.ExitCode);
    }

    [Fact]
    public void CliSnapshotSaysThereIsNoAdapterAsTextAndAsJson()
    {
        // The run is expected to find no adapter. It still exits with 0 and prints the
        // missing-source line after the message.
        Assert.Equal((Strings.Cli_NoAdapter + "\n[missing] bluetooth\n", 0), Run("--cli snapshot"));
        var (json, code) = Run("--cli snapshot --scan 1 --format json");
        Assert.Equal(0, code);
        using var document = JsonDocument.Parse(json);
        Assert.Equal("unavailable", document.RootElement.GetProperty("sources")[0].GetProperty("state").GetString());
        var data = document.RootElement.GetProperty("data");
        Assert.Equal("RENDAREN.Bluetooth", data.GetProperty("Format").GetString());
        var file = Path.Combine(folder, "cli.cpsbluetooth");
        // The JSON's data section is written out on its own to prove it loads as a snapshot file.
        File.WriteAllText(file, data.GetRawText());
        var loaded = BluetoothDiagnostics.Load(file);
        Assert.Equal((null, 0, 0), (loaded.Adapter, loaded.Devices.Count, loaded.Observations!.Count));
        // A null adapter yields exactly one finding, at Problem level.
        Assert.Equal([new BluetoothFinding(FindingLevel.Problem, Strings.Finding_NoAdapter)], BluetoothFindings.ForAdapter(loaded.Adapter));
    }

    [Fact]
    public void ExportAndReimportKeepDevicesAndAdvertisementsAndRejectOtherFiles() => Open(view =>
    {
        var exported = Path.Combine(folder, "again.cpsbluetooth");
        Assert.True(view.TryExportDiagnostics(exported));
        // A folder path cannot be exported to; the call returns false instead of throwing.
        Assert.False(view.TryExportDiagnostics(folder));
        var again = BluetoothDiagnostics.Load(exported);
        Assert.Equal(["WH-1000XM4", "MX Anywhere 3"], again.Devices.Select(d => d.Name));
        Assert.Equal(28, again.Devices[0].Functions[1].ProblemCode);
        Assert.Equal(["Pixel 8"], again.Found!.Select(d => d.Name));
        Assert.Equal("ATC_1234", again.Observations!.Single(o => o.Address == 0xC0FFEE000001).Data.Name);

        var text = File.ReadAllText(exported);
        // Each edit must be refused on load: another format name, format version 2, or a device
        // without a name. The Replace calls rely on the exported JSON's exact spacing, such as
        // "\"FormatVersion\": 1".
        foreach (var broken in new[] { text.Replace("\"RENDAREN.Bluetooth\"", "\"Other\""), text.Replace("\"FormatVersion\": 1", "\"FormatVersion\": 2"), text.Replace("\"Name\": \"Pixel 8\"", "\"Name\": null") })
        {
            File.WriteAllText(exported, broken);
            Assert.Throws<InvalidDataException>(() => BluetoothDiagnostics.Load(exported));
        }

        var headless = Path.Combine(folder, "headless.cpsbluetooth");
        // The headless export stamps the snapshot with this machine's name.
        Assert.Equal(0, Run($"--export \"{headless}\" --scan 1").ExitCode);
        Assert.Equal(Environment.MachineName, BluetoothDiagnostics.Load(headless).Computer);
    });

    [Fact]
    public void TheAppsCardsOpenTheDeviceListAndTheMonitor() => Sta(() =>
    {
        // Settings are read from and written to the temp folder instead of the user's file; the
        // variable is cleared in finally.
        Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", Path.Combine(folder, "settings.json"));
        try
        {
            using var form = new MainForm(UserSettings.Load());
            // Reading Handle creates the form's window before Register and Show.
            _ = form.Handle;
            RENDAREN.App.Program.Register(form);
            form.Show();
            var tabs = (TabControl)form.Controls.Find("tabs", true).Single();
            // Both tool ids open a BluetoothView; they differ only in whether it starts in the
            // monitor.
            foreach (var (id, monitor) in new[] { ("bluetooth-devices", false), ("ble-monitor", true) })
            {
                form.OpenTool(new ToolEntry(id, id, "devices", "", "", ToolKind.Diagnostic, id));
                var view = Assert.IsType<BluetoothView>(tabs.SelectedTab.Controls[0]);
                Assert.Equal(monitor, view.StartInMonitor);
            }
        }
        finally { Environment.SetEnvironmentVariable("RENDAREN_SETTINGS_PATH", null); }
    });
}
