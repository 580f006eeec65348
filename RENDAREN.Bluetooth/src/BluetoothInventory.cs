/*
 * Builds a snapshot of the local Bluetooth adapter and its paired classic and LE devices from
 * Windows Runtime APIs, adding data from the configuration manager. ReadAsync reads the adapter
 * first: the WinRT properties, the radio state, then the device-node properties. When no LMP
 * version is found, it falls back to a BluetoothApis radio query and an IOCTL. It then enumerates
 * paired association endpoints for both transports and converts each one through FromEndpoint.
 * AttachFunctions matches device-node instance ids to each entry by address and takes any battery
 * level found there. ReadGattAsync is a separate per-device call for paired LE entries that runs
 * under a timeout.
 */
using System.Runtime.InteropServices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace RENDAREN.Bluetooth;

/// <summary>Read the paired Bluetooth endpoints and their configuration-manager functions.</summary>
public static class BluetoothInventory
{
    public const string ClassicProtocol = "{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}";
    /// <summary>
    /// Compared, with braces trimmed and case ignored, against an endpoint's ProtocolId in
    /// FromEndpoint; any other or missing ProtocolId makes the entry Classic.
    /// </summary>
    public const string LowEnergyProtocol = "{bb7bb05e-5972-42b5-94fc-76eaa7084d49}";

    /// <summary>
    /// Pairs each class-of-device service flag property with a bit number. FromEndpoint stores the
    /// bits of the flags that are true, and the names are appended to EndpointProperties so the
    /// search requests them.
    /// </summary>
    private static readonly (string Name, int Bit)[] CodServiceProperties =
    [
        ("System.Devices.Aep.Bluetooth.Cod.Services.LimitedDiscovery", 13),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Positioning", 16),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Networking", 17),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Rendering", 18),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Capturing", 19),
        ("System.Devices.Aep.Bluetooth.Cod.Services.ObjectXfer", 20),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Audio", 21),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Telephony", 22),
        ("System.Devices.Aep.Bluetooth.Cod.Services.Information", 23)
    ];

    /// <summary>
    /// Keys requested from FindAllAsync. FromEndpoint only sees keys listed here, so a new field
    /// needs its key added. The spread at the end appends the nine class-of-device service keys.
    /// </summary>
    public static readonly string[] EndpointProperties =
    [
        "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected",
        "System.Devices.Aep.IsPaired", "System.Devices.Aep.IsPresent",
        "System.Devices.Aep.CanPair", "System.Devices.Aep.SignalStrength", "System.Devices.Aep.ProtocolId",
        "System.Devices.Aep.ContainerId", "System.Devices.Aep.Manufacturer", "System.Devices.Aep.ModelName",
        "System.Devices.Aep.Bluetooth.Cod.Major", "System.Devices.Aep.Bluetooth.Cod.Minor",
        "System.Devices.Aep.Bluetooth.Le.Appearance", "System.Devices.Aep.Bluetooth.Le.AddressType",
        "System.Devices.Aep.Bluetooth.Le.IsConnectable", "System.Devices.Aep.Bluetooth.LastSeenTime",
        .. CodServiceProperties.Select(p => p.Name)
    ];

    /// <summary>
    /// Catches the WinRT failure types instead of throwing them. The first error message goes to
    /// Error, and everything gathered before a failure is still returned.
    /// </summary>
    public static async Task<BluetoothSnapshot> ReadAsync()
    {
        BluetoothAdapterInfo? adapter = null;
        string? error = null;
        // An adapter failure leaves adapter null, but enumeration still runs.
        try { adapter = await ReadAdapterAsync(); }
        catch (Exception e) when (IsWinRtFailure(e)) { error = e.ToString(); }

        // Devices added before an enumeration failure are kept; a failure during the classic pass
        // skips the LE pass.
        var devices = new List<BluetoothDeviceEntry>();
        try
        {
            // BluetoothDevice.* enumerates classic (BR/EDR) devices, BluetoothLEDevice.* BLE.
            foreach (var selector in new[]
            {
                BluetoothDevice.GetDeviceSelectorFromPairingState(true),
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true)
            })
            {
                // AssociationEndpoint results carry the requested Aep keys in Properties.
                foreach (var item in await DeviceInformation.FindAllAsync(
                             selector, EndpointProperties, DeviceInformationKind.AssociationEndpoint))
                {
                    // search: false means the signal strength is not taken from this read, so
                    // SignalStrength stays unset here.
                    devices.Add(FromEndpoint(item.Id, item.Name, item.Properties, search: false));
                }
            }
        }
        catch (Exception e) when (IsWinRtFailure(e))
        {
            // ??= keeps an earlier adapter error, so Error reports the first failure.
            error ??= e.ToString();
        }

        // Runs after both passes, so every collected device gets its functions whichever pass
        // supplied it.
        AttachFunctions(devices);
        // Connected devices come first, because false sorts before true on !IsConnected; names
        // follow in current-culture, case-insensitive order.
        return new BluetoothSnapshot(adapter, [.. devices
            .OrderBy(d => !d.IsConnected)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)])
        {
            Error = error
        };
    }

    /// <summary>
    /// Exception types that the catch filters in this class treat as recoverable; any other type
    /// propagates to the caller.
    /// </summary>
    internal static bool IsWinRtFailure(Exception exception) =>
        exception is COMException or UnauthorizedAccessException or InvalidOperationException or
        ArgumentException or TypeLoadException or InvalidCastException;

    /// <summary>
    /// Build an entry from an endpoint's advertised properties: the form both watchers deliver and
    /// the one the persistent cache stores.
    /// </summary>
    public static BluetoothDeviceEntry FromEndpoint(
        string id, string? name, IReadOnlyDictionary<string, object?> properties, bool search)
    {
        // A missing key reads as null, so each field below falls back to null, false or 0 when its
        // property is absent or has another type.
        object? Value(string key) => properties.TryGetValue(key, out var value) ? value : null;
        // A flag counts only when its value is a boxed true.
        bool Flag((string Name, int Bit) prop) => Value(prop.Name) is bool b && b;
        // The Address falls back to 0 when the property is missing or malformed, and the id-based
        // fallback below then retries. LastSeen becomes null for year 1601 or earlier; DateTime
        // values are converted to UTC.
        var device = new BluetoothDeviceEntry
        {
            Id = id,
            Name = name,
            Transport = string.Equals(
                    Value("System.Devices.Aep.ProtocolId")?.ToString()?.Trim('{', '}'),
                    LowEnergyProtocol.Trim('{', '}'), StringComparison.OrdinalIgnoreCase)
                ? BluetoothTransport.LowEnergy
                : BluetoothTransport.Classic,
            Address = ParseAddress(Value("System.Devices.Aep.DeviceAddress") as string) ?? 0,
            IsPaired = Value("System.Devices.Aep.IsPaired") is bool paired && paired,
            IsConnected = Value("System.Devices.Aep.IsConnected") is bool connected && connected,
            IsPresent = Value("System.Devices.Aep.IsPresent") as bool?,
            CanPair = Value("System.Devices.Aep.CanPair") as bool?,
            IsConnectable = Value("System.Devices.Aep.Bluetooth.Le.IsConnectable") as bool?,
            Manufacturer = Value("System.Devices.Aep.Manufacturer") as string,
            ModelName = Value("System.Devices.Aep.ModelName") as string,
            ContainerId = Value("System.Devices.Aep.ContainerId") as Guid?,
            LastSeen = Value("System.Devices.Aep.Bluetooth.LastSeenTime") switch
            {
                DateTimeOffset time when time.Year > 1601 => time.UtcDateTime,
                DateTime time when time.Year > 1601 => time.ToUniversalTime(),
                _ => null
            }
        };

        // Only the watcher's use fresh radio reports; keep the cached value when a plain endpoint
        // search lacks one.
        if (search && Number(Value("System.Devices.Aep.SignalStrength")) is { } rssi and > -127 and < 20)
        {
            // Stored only for watcher results whose reading lies strictly between -127 and 20. For
            // example, -60 is stored, while -127 or a missing value leaves the previous
            // SignalStrength untouched.
            device.SignalStrength = rssi;
        }

        // Class-of-device fields are read only for classic entries, and appearance and address
        // type only for LE ones; the other transport's fields keep their defaults.
        if (device.Transport == BluetoothTransport.Classic)
        {
            device.CodMajor = Number(Value("System.Devices.Aep.Bluetooth.Cod.Major"));
            device.CodMinor = Number(Value("System.Devices.Aep.Bluetooth.Cod.Minor"));
            // Bits follow table order; for example, true Audio and Telephony flags give [21, 22].
            device.CodServices = [.. CodServiceProperties.Where(Flag).Select(p => p.Bit)];
        }
        else
        {
            // Zero and values above 0xFFFF are dropped; Number has already rejected uint values
            // above int.MaxValue.
            if (Number(Value("System.Devices.Aep.Bluetooth.Le.Appearance")) is { } appearance and > 0 and <= 0xFFFF)
            {
                device.Appearance = (ushort)appearance;
            }

            // Only 0 and 1 are mapped; any other number, or a missing one, gives Unknown.
            device.AddressType = Number(Value("System.Devices.Aep.Bluetooth.Le.AddressType")) switch
            {
                0 => BleAddressType.Public,
                1 => BleAddressType.Random,
                _ => BleAddressType.Unknown
            };
        }

        // With no address property, the text after the last '-' in the id is parsed. For example,
        // an id ending "-aa:bb:cc:dd:ee:ff" yields 0xAABBCCDDEEFF. A tail that isn't twelve hex
        // digits after stripping separators leaves 0, and an id whose only '-' is at index 0 is
        // skipped.
        if (device.Address == 0)
        {
            var separator = id.LastIndexOf('-');
            if (separator > 0)
            {
                device.Address = ParseAddress(id[(separator + 1)..]) ?? 0;
            }
        }

        return device;
    }

    /// <summary>
    /// Widens the integer types a property may be boxed as to int; a uint above int.MaxValue, a
    /// long, or a non-integer gives null.
    /// </summary>
    private static int? Number(object? value) => value switch
    {
        byte b => b,
        sbyte b => b,
        short b => b,
        ushort b => b,
        int b => b,
        uint b => b <= int.MaxValue ? (int)b : null,
        _ => null
    };

    /// <summary>
    /// Strips ':' and '-' and requires exactly twelve hex digits. For example, "00-1A-7D-DA-71-13"
    /// gives 0x001A7DDA7113, while empty, shorter or non-hex text gives null.
    /// </summary>
    public static ulong? ParseAddress(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var hex = text.Replace(":", "").Replace("-", "").Trim();
        return hex.Length == 12 && ulong.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var b)
            ? b
            : null;
    }

    // Property set on the radio's device node holding the chip manufacturer, the LMP version and
    // subversion, and the HCI version and revision.
    private static readonly Guid RadioProperties = new("a92f26ca-eda7-4b1d-9db2-27b68aa5a2eb");

    /// <summary>
    /// Returns null when there is no default adapter. Each later stage is guarded separately: a
    /// failure adds a Diagnostics line and leaves that stage's fields unset, while the following
    /// stages still run.
    /// </summary>
    private static async Task<BluetoothAdapterInfo?> ReadAdapterAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            return null;
        }

        var info = new BluetoothAdapterInfo
        {
            Address = adapter.BluetoothAddress,
            ClassicSupported = adapter.IsClassicSupported,
            LowEnergySupported = adapter.IsLowEnergySupported,
            CentralRoleSupported = adapter.IsCentralRoleSupported,
            PeripheralRoleSupported = adapter.IsPeripheralRoleSupported,
            AdvertisementOffloadSupported = adapter.IsAdvertisementOffloadSupported
        };
        // These two members are read only when the running API contract has them; otherwise they
        // keep their defaults.
        if (Windows.Foundation.Metadata.ApiInformation.IsPropertyPresent(
                "Windows.Devices.Bluetooth.BluetoothAdapter", "IsExtendedAdvertisingSupported"))
        {
            info.ExtendedAdvertisingSupported = adapter.IsExtendedAdvertisingSupported;
            info.MaxAdvertisementDataLength = adapter.MaxAdvertisementDataLength;
        }

        try
        {
            var radio = await adapter.GetRadioAsync();
            // A null radio, or any unlisted state, maps to Unknown.
            info.State = radio?.State switch
            {
                Windows.Devices.Radios.RadioState.On => BluetoothRadioState.On,
                Windows.Devices.Radios.RadioState.Off => BluetoothRadioState.Off,
                Windows.Devices.Radios.RadioState.Disabled => BluetoothRadioState.Disabled,
                _ => BluetoothRadioState.Unknown
            };
        }
        catch (Exception e) when (IsWinRtFailure(e))
        {
            info.Diagnostics.Add($"Radio state: {e.GetType().Name}: {e.Message}");
        }

        try
        {
            // CfgMgr.Locate needs the instance id below; if this step fails, the whole
            // configuration-manager stage is skipped.
            var device = await DeviceInformation.CreateFromIdAsync(
                adapter.DeviceId, new[] { "System.Devices.DeviceInstanceId" });
            info.InstanceId = device.Properties.TryGetValue("System.Devices.DeviceInstanceId", out var id)
                ? id as string
                : null;
            info.Name = device.Name;
        }
        catch (Exception e) when (IsWinRtFailure(e))
        {
            info.Diagnostics.Add($"Adapter device information: {e.GetType().Name}: {e.Message}");
        }

        if (info.InstanceId != null && OperatingSystem.IsWindows() && CfgMgr.Locate(info.InstanceId) is { } node)
        {
            info.Device = CfgMgr.Function(node, info.InstanceId);
            info.Device.RawProperties = CfgMgr.RawProperties(node);
            // Reads indices 2 and 4 to 7 of RadioProperties; a manufacturer above ushort.MaxValue
            // becomes null.
            info.ChipManufacturer = CfgMgr.Number(node, RadioProperties, 2) is { } manufacturer and <= ushort.MaxValue
                ? (ushort)manufacturer
                : null;
            info.LmpVersion = CfgMgr.Number(node, RadioProperties, 4);
            info.LmpSubversion = CfgMgr.Number(node, RadioProperties, 5);
            info.HciVersion = CfgMgr.Number(node, RadioProperties, 6);
            info.HciRevision = CfgMgr.Number(node, RadioProperties, 7);
            // The device node's name wins over the WinRT name when it has one.
            info.Name = info.Device.Name ?? info.Name;
        }

        // Runs when the node gave no LMP version, including when no instance id or node was found.
        if (info.LmpVersion == null && OperatingSystem.IsWindows())
        {
            RadioInfo.Fill(info);
        }

        return info;
    }

    /// <summary>
    /// When the device node carries no version report, the radio's IOCTL_BTH_GET_LOCAL_INFO
    /// supplies it.
    /// </summary>
    private static class RadioInfo
    {
        [DllImport("BluetoothApis.dll", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstRadio(
            ref BLUETOOTH_FIND_RADIO_PARAMS parameters, out IntPtr radio);

        [DllImport("BluetoothApis.dll")]
        private static extern bool BluetoothFindRadioClose(IntPtr find);

        [DllImport("BluetoothApis.dll")]
        private static extern uint BluetoothGetRadioInfo(IntPtr radio, ref BLUETOOTH_RADIO_INFO info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            IntPtr device, uint code, byte[]? input, int inputLength, byte[] output, int outputLength,
            out int returned, IntPtr overlapped);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private const uint IOCTL_BTH_GET_LOCAL_INFO = 0x410000;

        /// <summary>
        /// Uses the first radio only. A missing DLL or entry point leaves info unchanged. The find
        /// handle is closed after the inner Fill has used and closed the radio handle.
        /// </summary>
        public static void Fill(BluetoothAdapterInfo info)
        {
            var parameters = new BLUETOOTH_FIND_RADIO_PARAMS {dwSize = (uint)Marshal.SizeOf<BLUETOOTH_FIND_RADIO_PARAMS>()};
            IntPtr find;
            try
            {
                find = BluetoothFindFirstRadio(ref parameters, out var radio);
                // Zero means no radio was found, so there is no handle to close.
                if (find == IntPtr.Zero)
                {
                    return;
                }

                Fill(info, radio);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return; }

            BluetoothFindRadioClose(find);
        }

        /// <summary>
        /// Owns the radio handle: the finally closes it on every path, the early returns included.
        /// </summary>
        private static void Fill(BluetoothAdapterInfo info, IntPtr radio)
        {
            try
            {
                var radioInfo = new BLUETOOTH_RADIO_INFO {dwSize = (uint)Marshal.SizeOf<BLUETOOTH_RADIO_INFO>()};
                // A nonzero result is an error code, so nothing is filled.
                if (BluetoothGetRadioInfo(radio, ref radioInfo) != 0)
                {
                    return;
                }

                // Keep the registry's values when it already supplied some.
                info.ChipManufacturer ??= radioInfo.manufacturer;
                info.LmpSubversion ??= radioInfo.lmpSubversion;
                // Class of device is always overwritten; the address is filled only while it is
                // still 0.
                info.ClassOfDevice = radioInfo.ulClassofDevice;
                if (info.Address == 0)
                {
                    info.Address = radioInfo.address;
                }

                // returned tells how many bytes the driver wrote, and it bounds the hex dump.
                var local = new byte[512];
                if (!DeviceIoControl(radio, IOCTL_BTH_GET_LOCAL_INFO, null, 0, local, local.Length,
                        out var returned, IntPtr.Zero))
                {
                    // On failure, the Win32 error code is recorded in place of the dump and no
                    // version fields are set.
                    info.RawLocalInfo = $"error {Marshal.GetLastWin32Error()}";
                    return;
                }
                info.RawLocalInfo = Convert.ToHexString(local, 0, returned);

                // The version fields are only taken when the buffer's manufacturer and subversion
                // match the radio information.
                const int HeaderSize = 293;
                // The reads below reach byte 292, so a buffer shorter than 293 bytes is not
                // parsed.
                if (returned < HeaderSize)
                {
                    return;
                }
                // For example, if bytes 288–289 read 0x000F while radioInfo.manufacturer is
                // 0x0002, the version fields are left alone.
                if (BitConverter.ToUInt16(local, 288) != radioInfo.manufacturer ||
                    BitConverter.ToUInt16(local, 290) != radioInfo.lmpSubversion)
                {
                    return;
                }

                // These overwrite any HCI values from the device-node stage, since this path runs
                // whenever LmpVersion was still null.
                info.HciRevision = BitConverter.ToUInt16(local, 276);
                info.HciVersion = local[278];
                info.LmpVersion = local[292];
            }
            finally
            {
                CloseHandle(radio);
            }
        }

        /// <summary>
        /// Only dwSize is set, to this struct's marshalled size.
        /// </summary>
        private struct BLUETOOTH_FIND_RADIO_PARAMS
        {
            public uint dwSize;
        }

        /// <summary>
        /// Sequential Unicode layout with a fixed 248-character name; Marshal.SizeOf of this layout
        /// is what dwSize reports.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BLUETOOTH_RADIO_INFO
        {
            public uint dwSize;
            public ulong address;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
            public string szName;

            public uint ulClassofDevice;
            public ushort lmpSubversion;
            public ushort manufacturer;
        }
    }

    /// <summary>
    /// Attach the configuration-manager functions whose instance ids carry each device's address,
    /// with the descendants of the present ones, and take a battery level reported there.
    /// </summary>
    private static void AttachFunctions(List<BluetoothDeviceEntry> devices)
    {
        // There is nothing to match for an empty list, and off Windows the configuration-manager
        // calls are not made.
        if (devices.Count == 0 || !OperatingSystem.IsWindows())
        {
            return;
        }

        // Instance ids under these three enumerators are listed once and reused for every device.
        var nodes = new[] {"BTHENUM", "BTHLE", "BTHLEDEVICE"}.SelectMany(CfgMgr.InstanceIds).ToList();
        foreach (var device in devices.Where(d => d.Address != 0))
        {
            // Matching is a case-insensitive substring test on the twelve-digit uppercase hex
            // address; for example, 0x001A7DDA7113 gives "001A7DDA7113".
            var address = device.Address.ToString("X12");
            foreach (var id in nodes.Where(i => i.Contains(address, StringComparison.OrdinalIgnoreCase)))
            {
                // Skips an id already added, for example as a descendant of an earlier match.
                if (device.Functions.Any(f => string.Equals(f.InstanceId, id, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var located = CfgMgr.Locate(id);
                var present = located != null;
                // A non-present node is looked up as a phantom, so it is still listed with Present
                // false; an id found by neither lookup is skipped.
                var node = located ?? CfgMgr.LocatePhantom(id);
                if (node == null)
                {
                    continue;
                }

                var function = CfgMgr.Function(node.Value, id);
                function.Present = present;
                // Raw properties are kept only for the device node itself, not for its service
                // nodes.
                if (IsDeviceNode(id))
                {
                    function.RawProperties = CfgMgr.RawProperties(node.Value);
                }
                device.Functions.Add(function);

                // Only a present node has descendants to add.
                if (!function.Present)
                {
                    continue;
                }
                // Descendants get no raw properties and no descendant lookup of their own, and ids
                // already in the list are skipped.
                foreach (var child in CfgMgr.Descendants(node.Value))
                {
                    var childId = CfgMgr.InstanceId(child);
                    if (childId != null &&
                        device.Functions.All(f => !string.Equals(f.InstanceId, childId, StringComparison.OrdinalIgnoreCase)))
                    {
                        device.Functions.Add(CfgMgr.Function(child, childId));
                    }
                }
            }

            foreach (var function in device.Functions)
            {
                // Set for every function, descendants included.
                function.ServiceUuid = ServiceUuidOf(function.InstanceId);
            }
            // Device nodes first, then the rest by name.
            device.Functions = [.. device.Functions
                .OrderBy(f => !IsDeviceNode(f.InstanceId))
                .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)];

            // After sorting, the first non-null battery wins, so a device node's value is
            // preferred over a service node's.
            if (device.Functions.Select(f => f.Battery).FirstOrDefault(b => b is not null) is { } battery)
            {
                device.Battery = battery;
                device.BatterySource = "Windows";
            }
        }
    }

    /// <summary>The device node itself rather than one of its service nodes.</summary>
    public static bool IsDeviceNode(string instanceId) =>
        instanceId.StartsWith(@"BTHENUM\DEV_", StringComparison.OrdinalIgnoreCase) ||
        instanceId.StartsWith(@"BTHLE\DEV_", StringComparison.OrdinalIgnoreCase);

    /// <summary>The service identifier in braces in the instance id, if there is one.</summary>
    public static string? ServiceUuidOf(string instanceId)
    {
        // Uses the first '{' and the first '}'. The span between them, braces included, must parse
        // as a GUID; it is then given as ShortUuid's result, or as the full GUID text when that is
        // null. An unparseable span gives null.
        var open = instanceId.IndexOf('{');
        var close = instanceId.IndexOf('}');
        return open >= 0 && close > open && Guid.TryParse(instanceId.Substring(open, close + 1 - open), out var guid)
            ? BleAdvertisement.ShortUuid(guid) ?? guid.ToString()
            : null;
    }

    /// <summary>Populate the GATT service list and, when offered, the battery level, for one paired BLE device.</summary>
    public static async Task ReadGattAsync(BluetoothDeviceEntry device, TimeSpan timeout)
    {
        // Only paired LE entries are read; others are left unchanged.
        if (device.Transport != BluetoothTransport.LowEnergy || !device.IsPaired)
        {
            return;
        }

        // Returns when the read finishes or the timeout elapses, whichever comes first. The read
        // is not cancelled, so it can still update device after this returns.
        await Task.WhenAny(ReadGattCoreAsync(device), Task.Delay(timeout));
    }

    private static async Task ReadGattCoreAsync(BluetoothDeviceEntry device)
    {
        try
        {
            using var le = await BluetoothLEDevice.FromIdAsync(device.Id);
            if (le == null)
            {
                return;
            }
            // A connected device is queried uncached; otherwise cached values are read, and the
            // mode also labels the battery source below.
            var mode = le.ConnectionStatus == BluetoothConnectionStatus.Connected
                ? BluetoothCacheMode.Uncached
                : BluetoothCacheMode.Cached;
            var services = await le.GetGattServicesAsync(mode);
            if (services.Status != GattCommunicationStatus.Success)
            {
                return;
            }
            // Duplicate UUIDs collapse to one entry, in short form when ShortUuid gives one.
            device.GattServices = [.. services.Services
                .Select(s => BleAdvertisement.ShortUuid(s.Uuid) ?? s.Uuid.ToString())
                .Distinct()];

            try
            {
                // A battery level already taken from a device node is kept; GATT is read only when
                // none was found.
                if (device.Battery == null &&
                    services.Services.FirstOrDefault(s => s.Uuid == GattServiceUuids.Battery) is { } battery)
                {
                    var levels = await battery.GetCharacteristicsForUuidAsync(
                        GattCharacteristicUuids.BatteryLevel, mode);
                    if (levels.Status == GattCommunicationStatus.Success && levels.Characteristics.Count > 0)
                    {
                        var read = await levels.Characteristics[0].ReadValueAsync(mode);
                        if (read.Status == GattCommunicationStatus.Success && read.Value.Length >= 1)
                        {
                            var percent = Windows.Storage.Streams.DataReader.FromBuffer(read.Value).ReadByte();
                            // Values above 100 are ignored.
                            if (percent <= 100)
                            {
                                device.Battery = percent;
                                device.BatterySource = mode == BluetoothCacheMode.Cached ? "GATT cache" : "GATT";
                            }
                        }
                    }
                }
            }
            finally
            {
                // Each returned service is disposed even when the battery read throws; the device
                // itself is disposed by the using declaration.
                foreach (var service in services.Services)
                {
                    service.Dispose();
                }
            }
        }
        catch (Exception e) when (IsWinRtFailure(e) || e is ObjectDisposedException)
        {
            // Failures of these types are recorded on the device instead of escaping, so a caller
            // waiting on the timeout never sees them.
            device.Diagnostics.Add("GATT: " + e.GetType().Name + ": " + e.Message);
        }
    }
}
