namespace RENDAREN.Bluetooth;

/// <summary>The radio as Windows reports it.</summary>
public sealed class BluetoothAdapterInfo
{
    public string Name { get; set; }

    public ulong Address { get; set; }

    public BluetoothRadioState State { get; set; }

    public bool? ClassicSupported { get; set; }

    public bool? LowEnergySupported { get; set; }

    public bool? CentralRoleSupported { get; set; }

    public bool? PeripheralRoleSupported { get; set; }

    public bool? AdvertisementOffloadSupported { get; set; }

    public bool? ExtendedAdvertisingSupported { get; set; }

    public uint? MaxAdvertisementDataLength { get; set; }

    public int? LmpVersion { get; set; }

    public int? LmpSubversion { get; set; }

    public int? HciVersion { get; set; }

    public int? HciRevision { get; set; }

    public ushort? ChipManufacturer { get; set; }

    public uint? ClassOfDevice { get; set; }

    public string InstanceId { get; set; }

    /// <summary>The enumerated function behind this radio, device id, driver and all.</summary>
    public BluetoothFunction Device { get; set; }

    /// <summary>What Windows said about the radio. Better than nothing.</summary>
    public List<string> Diagnostics { get; set; } = [];

    /// <summary>The raw property list, for <c>--raw</c> and the log.</summary>
    public string RawLocalInfo { get; set; }

    /// <summary>
    /// The LMP version as the specification has it, word for word, because that is what anybody
    /// wanting to know what this radio does will search for.
    /// </summary>
    public static string SpecVersion(int? lmp) => lmp switch
    {
        0 => "1.0b", 1 => "1.1", 2 => "1.2",
        3 => "2.0 + EDR", 4 => "2.1 + EDR", 5 => "3.0 + HS",
        6 => "4.0", 7 => "4.1", 8 => "4.2",
        9 => "5.0", 10 => "5.1", 11 => "5.2", 12 => "5.3", 13 => "5.4",
        14 => "6.0", 15 => "6.1", 16 => "6.2",
        _ => null,
    };
}
