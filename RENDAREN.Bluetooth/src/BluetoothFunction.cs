namespace RENDAREN.Bluetooth;

/// <summary>
/// One enumerated function on the Bluetooth bus, a radio, a speaker, a mouse, a watch, with its
/// driver behind it.
/// </summary>
/// <remarks>
/// This is the device the Device Manager tools call a device: what is installed, what it is called
/// there, which driver is bound, which version, dated what. The operating system's own pairing view
/// never lists these; that is what this is the other half of.
/// </remarks>
public sealed class BluetoothFunction
{
    public string Name { get; set; }

    /// <summary>
    /// The PnP Class as Windows files it: "Bluetooth" for an adapter, "Media" for a speaker,
    /// "Keyboard" for a keyboard, "HIDClass" for a mouse.
    /// </summary>
    public string DeviceClass { get; set; }

    public string InstanceId { get; set; } = "";

    /// <summary>The service bound to it. Empty if none is.</summary>
    public string Service { get; set; }

    public string Manufacturer { get; set; }

    /// <summary>The Device Manager problem code. Zero is no problem.</summary>
    public int ProblemCode { get; set; }

    public string DriverProvider { get; set; }

    public string DriverVersion { get; set; }

    public DateTime? DriverDate { get; set; }

    /// <summary>The profile for which this function is the endpoint, lower-case.</summary>
    public string ServiceUuid { get; set; }

    /// <summary>When Windows first installed this device node. Windows' own date, not ours.</summary>
    public DateTime? FirstInstalled { get; set; }

    /// <summary>
    /// The battery the device itself reports, if enumeration found one. Percent. Null means
    /// absent, not zero.
    /// </summary>
    public int? Battery { get; set; }

    /// <summary>Every interesting property Windows had to say.</summary>
    public Dictionary<string, string> RawProperties { get; set; }

    public bool Present { get; set; } = true;
}
