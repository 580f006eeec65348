using System.Text.Json.Serialization;
using RENDAREN.Devices;

namespace RENDAREN.Bluetooth;

public sealed class BluetoothDeviceEntry
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public ulong Address { get; set; }

    public BluetoothTransport Transport { get; set; }

    public BleAddressType AddressType { get; set; }

    public bool IsPaired { get; set; }

    public bool IsConnected { get; set; }

    public bool? IsPresent { get; set; }

    public bool? CanPair { get; set; }

    public bool? IsConnectable { get; set; }

    public int? SignalStrength { get; set; }

    public int? CodMajor { get; set; }

    public int? CodMinor { get; set; }

    public ushort? Appearance { get; set; }

    public List<int> CodServices { get; set; } = [];

    public List<string> GattServices { get; set; } = [];

    public string Manufacturer { get; set; }

    public string ModelName { get; set; }

    /// <summary>
    /// When this row was last seen, as that word means for the source it came from.
    /// For BR mode that is Windows' own timestamp.
    /// </summary>
    public DateTime? LastSeen { get; set; }

    /// <summary>
    /// What Windows groups this device under. Every function a device exposes shares one, a radio
    /// across the bus it hangs off, which is how each profile of a paired device can be named as
    /// though it were a device of its own.
    /// </summary>
    public Guid? ContainerId { get; set; }

    /// <summary>The endpoints Windows found behind it, and any error on the ones it couldn't install.</summary>
    public List<BluetoothFunction> Functions { get; set; } = [];

    public List<string> Diagnostics { get; set; } = [];

    /// <summary>Battery, percent, if any of this device's functions reported one. Null is absent.</summary>
    public int? Battery { get; set; }

    /// <summary>Which source the figure came from. Null when Battery is null.</summary>
    public string BatterySource { get; set; }

    [JsonIgnore]
    public BluetoothCategory Category =>
        CodMajor is { } major
        && BluetoothClass.Category(major, CodMinor ?? 0) is var c and not BluetoothCategory.Unknown
            ? c
            : Appearance is { } appearance
                ? BluetoothClass.Category(appearance)
                : BluetoothCategory.Unknown;

    /// <summary>
    /// What the Bluetooth SIG calls this device. Class of Device when that exists, because it is
    /// the more specific; GAP Appearance for the BLE-only ones.
    /// </summary>
    [JsonIgnore]
    public string KindText => CodMajor is { } major
        ? BluetoothClass.Describe(major, CodMinor ?? 0)
        : Appearance is { } a and > 0 ? BluetoothClass.DescribeAppearance(a) : null;

    /// <summary>The same observation while it is on the air. Matched on address, otherwise on name.</summary>
    [JsonIgnore]
    public BleObservation LeTwin { get; set; }

    /// <summary>
    /// The battery that is only there because Windows still remembers it. A device that is not
    /// connected does not report it, so the reading could be weeks old, and the view says so.
    /// </summary>
    [JsonIgnore]
    public bool BatteryIsLastKnown => BatterySource == "GATT cache" && !IsConnected;

    [JsonIgnore]
    public DeviceIdentity Identity => new(
        Functions.FirstOrDefault(f => BluetoothInventory.IsDeviceNode(f.InstanceId))?.InstanceId,
        ContainerId,
        null,
        null,
        null,
        Address != 0 ? Address : (ulong?)null,
        Manufacturer,
        string.IsNullOrWhiteSpace(ModelName) ? Name : ModelName)
    {
        NativeIds = string.IsNullOrWhiteSpace(Id)
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["bluetooth.aep"] = Id,
            },
    };

    [JsonIgnore]
    public bool HasProblem => Functions.Any(f => f.ProblemCode != 0 && f.Present);

    /// <summary>
    /// What the device can do, by name, from the service UUIDs of its functions and its GATT
    /// services. Unknown numbers are left out rather than guessed at.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<string> Profiles =>
        Functions.Select(f => f.ServiceUuid)
            .OfType<string>()
            .Concat(GattServices)
            .Distinct(StringComparer.Ordinal)
            .Select(uuid => uuid.Length == 4 && ushort.TryParse(uuid, System.Globalization.NumberStyles.HexNumber, null, out var s)
                ? BluetoothClass.ProfileName(s) ?? BluetoothNumbers.ServiceName(s)
                : null)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal);
}
