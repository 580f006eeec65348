using RENDAREN.Devices;

namespace RENDAREN.Usb;

/// <summary>
/// A node of the USB topology: a controller, hub, device or port connection.
/// </summary>
public sealed class UsbNode
{
    public UsbNodeKind Kind { get; set; }

    /// <summary>The physical parent, hub or controller; <c>null</c> at the top of the tree. JSON
    /// deserialization ignores it and <see cref="Restore"/> sets it.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbNode? Parent { get; private set; }

    /// <summary>
    /// Device instance id (<c>USB\VID_xxxx&amp;PID_xxxx\&lt;serial&gt;</c>): the stable key the device
    /// is identified by across runs.
    /// </summary>
    public string? InstanceId { get; init; }

    /// <summary>The device's own description (what the driver reports), <c>null</c> when it had none.</summary>
    public string? Description { get; set; }

    /// <summary>The name the device reported on its own bus.</summary>
    public string? BusReportedName { get; set; }

    public string? Manufacturer { get; set; }

    /// <summary>The container the physical device belongs to.</summary>
    public Guid? ContainerId { get; set; }

    /// <summary>The device setup class, e.g. USB or USBDevice.</summary>
    public string? DeviceClass { get; set; }

    /// <summary>The driver's service.</summary>
    public string? Service { get; set; }

    public string? DriverVersion { get; set; }

    public string? DriverProvider { get; set; }

    public DateTime? DriverDate { get; set; }

    public int ProblemCode { get; set; }

    public int? Port { get; set; }

    public UsbConnectionStatus? Status { get; set; }

    public ushort? VendorId { get; set; }

    public ushort? ProductId { get; set; }

    public ushort? UsbVersion { get; set; }

    public ushort? DeviceRevision { get; set; }

    public bool? DeviceSuperSpeedCapable { get; set; }

    public bool? DeviceSuperSpeedPlusCapable { get; set; }

    public bool? PortSupportsUsb3 { get; set; }

    public bool? UserConnectable { get; set; }

    public bool? TypeC { get; set; }

    public int? CompanionPort { get; set; }

    public DateTime? FirstInstalled { get; set; }

    public DateTime? LastArrival { get; set; }

    public string? LocationPath { get; set; }

    public bool? Removable { get; set; }

    public bool? InComputerContainer { get; set; }

    /// <summary>
    /// Why this device looks internal, as displayable notes: not user connectable, not user visible,
    /// not removable, or in the computer's own container. Empty when there is nothing to flag.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<string> InternalEvidence
    {
        get
        {
            if (Kind is not (UsbNodeKind.Device or UsbNodeKind.MultiTransDevice) ||
                InComputerContainer == false) { return Array.Empty<string>(); }

            var evidence = new List<string>();
            if (UserConnectable == false) { evidence.Add(Strings.Internal_NotConnectable); }
            if (Location is { UserVisible: false }) { evidence.Add(Strings.Internal_NotVisible); }
            if (Removable == false) { evidence.Add(Strings.Internal_NotRemovable); }
            if (InComputerContainer == true) { evidence.Add(Strings.Internal_Container); }
            return evidence;
        }
    }

    /// <summary>Whether the device looks internal rather than a port: see <see cref="InternalEvidence"/>.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsInternal => InternalEvidence.Count > 0;

    /// <summary>The other half of a composite hub, or <c>null</c> when it has none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbNode? OtherHalf => Kind == UsbNodeKind.Hub && Companion is { Kind: UsbNodeKind.Hub } companion
        ? companion : null;

    /// <summary>Whether this half of a composite hub is the USB 3 one: its port supports USB 3 or it
    /// runs at SuperSpeed or faster.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsUsb3Half => OtherHalf is not null && (PortSupportsUsb3.GetValueOrDefault() || Speed >= UsbSpeed.Super);

    /// <summary>Whether this half of a composite hub is the USB 2 one.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsUsb2Half => OtherHalf is not null && !IsUsb3Half;

    /// <summary>The localized role of this half in a composite-hub pair, or <c>null</c> when it has
    /// none.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? HalfName => IsUsb3Half ? Strings.Half_Usb3
        : IsUsb2Half ? Strings.Half_Usb2 : null;

    /// <summary>
    /// Identity and speeds the BOS descriptor reported, <c>null</c> when the device has none or it could
    /// not be read.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbCapabilities? Capabilities { get; set; }

    /// <summary>The name of the Thunderbolt Host Router this controller runs above, or <c>null</c>
    /// when there is none.</summary>
    public string? ThunderboltHost { get; set; }

    /// <summary>A controller outside the computer's own container that does not run above a
    /// Thunderbolt Host Router.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsExternalController => Kind == UsbNodeKind.Controller && InComputerContainer == false &&
        ThunderboltHost is null;

    /// <summary>The badge shown for the connection a controller is reached through.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? TunnelBadge { get; set; }

    /// <summary>Whether the controller's connection is integrated.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool TunnelIntegrated { get; set; }

    /// <summary>The protocol a device behind the host router is using, e.g. "Thunderbolt/USB 3";
    /// <c>null</c> when nothing is connected there.</summary>
    public string? BehindThunderbolt { get; set; }

    /// <summary>The mirrored hub of a composite pair.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbNode? Companion { get; set; }

    /// <summary>The device node this node was built from.</summary>
    internal uint DevInst { get; init; }

    /// <summary>The controller at the top of this device's tree.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbNode? Controller
    {
        get
        {
            var node = this;
            while (node.Parent is not null) { node = node.Parent; }
            return node.Kind == UsbNodeKind.Controller ? node : null;
        }
    }

    /// <summary>The decoded physical location; not serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbPhysicalLocation? Location { get; set; }

    /// <summary>The raw <c>DEVPKEY_Device_PhysicalDeviceLocation</c> bytes.</summary>
    public string? RawPld { get; set; }

    /// <summary>The raw <c>DEVPKEY_UsbDevice_BOSDescriptor</c> bytes.</summary>
    public string? RawBos { get; set; }

    /// <summary>The raw <c>DEVPKEY_UsbDevice_ConfigurationDescriptor</c> bytes.</summary>
    public string? RawConfiguration { get; set; }

    /// <summary>The maximum power the active configuration draws, in milliamps; USB2 descriptor units
    /// are 2 milliamps each and USB3 8, which is why the same byte appears four times the value on a
    /// SuperSpeed device. <c>null</c> when the device has no configuration or it could not be read.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? MaxPowerMilliamps { get; private set; }

    /// <summary>Whether the active configuration is self powered; the alternative is drawing the
    /// power it advertises from the connection.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool? SelfPowered { get; private set; }

    /// <summary>
    /// Reads the bus power figures straight off the raw configuration bytes.
    /// </summary>
    internal void ApplyConfiguration()
    {
        if (RawConfiguration is null) { return; }
        var value = Convert.FromHexString(RawConfiguration);
        if (value.Length < 9 || value[1] != 2) { return; }   // not a configuration descriptor
        SelfPowered = (value[7] & 0x40) != 0;
        MaxPowerMilliamps = value[8] * (Speed >= UsbSpeed.Super ? 8 : 2);
    }

    /// <summary>The raw <c>DEVPKEY_UsbDevice_PortConnectorProperties</c> protocol bits.</summary>
    public uint? RawPortProtocols { get; set; }

    /// <summary>The raw <c>DEVPKEY_UsbDevice_SpeedsSupported</c> bits.</summary>
    public uint? RawSpeedFlags { get; set; }

    public uint? RawConnectorProperties { get; set; }

    /// <summary>Where the device hangs on the bus: controller, root hub, hubs and port, in bus order.
    /// Two identical devices in different places get different paths, so a snapshot fingerprint built
    /// from it tells them apart.</summary>
    public List<string>? PciPath { get; set; }

    /// <summary>
    /// Reads the connection's speed ceiling off the raw capability bits.
    /// </summary>
    internal void ApplySpeedFlags()
    {
        if (RawSpeedFlags is not { } flags || Kind == UsbNodeKind.FreePort) { return; }
        if ((flags & 4u) != 0)
        {
            Speed = UsbSpeed.SuperPlus;
        }
        else if ((flags & 1u) != 0 && Speed < UsbSpeed.Super)
        {
            Speed = UsbSpeed.Super;
        }
    }

    /// <summary>
    /// Names a hub, or a device that reported no name on its bus, from its vendor and product ids when
    /// <see cref="UsbIds.DeviceName"/> knows them.
    /// </summary>
    internal void ApplyListName()
    {
        if ((Kind == UsbNodeKind.Hub ||
            (Kind == UsbNodeKind.Device && string.IsNullOrWhiteSpace(BusReportedName))) &&
            InstanceId != null && VendorId is { } vendor && ProductId is { } product &&
            UsbIds.DeviceName(vendor, product) is { } named)
        {
            Name = named;
        }
    }

    /// <summary>
    /// Rebuilds what deserialization leaves out: the parent links, the kind of port connections, a
    /// fallback name and the data decoded from the raw bytes.
    /// </summary>
    internal void Restore(UsbNode? parent)
    {
        Parent = parent;
        if (parent?.Kind is UsbNodeKind.Hub or UsbNodeKind.MultiTransDevice &&
            Kind is UsbNodeKind.Controller)
        {
            Kind = Status is null or UsbConnectionStatus.ErrorNotConnected
                ? UsbNodeKind.FreePort : UsbNodeKind.Device;
        }
        // No name in hand: a port connection names its own number.
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = Port is { } number ? $"Port {number}" : InstanceId ?? "?";
        }
        // Raw port data decodes on the way back in.
        if (RawPld is { } pld) { Location = UsbPhysicalLocation.Parse(Convert.FromHexString(pld)); }
        if (RawBos is { } bos) { Capabilities = UsbCapabilities.Parse(Convert.FromHexString(bos)); }
        ApplySpeedFlags();
        ApplyConfiguration();
        foreach (var child in Children) { child.Restore(this); }
    }

    /// <summary>The hub's port count, or <c>null</c> on other devices.</summary>
    public int? PortCount { get; set; }

    /// <summary>What kind of hub, in the form the JSON snapshot carries.</summary>
    public string? HubKind { get; set; }

    /// <summary>
    /// The third segment of the instance id, or <c>null</c> where it contains <c>&amp;</c>: Windows
    /// makes such an id up when the device reports no serial number.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? SerialNumber
    {
        get
        {
            if (Kind is UsbNodeKind.Device or UsbNodeKind.MultiTransDevice)
            {
                var segments = InstanceId?.Split('\\');
                if (segments is { Length: 3 } && !segments[2].Contains('&')) { return segments[2]; }
            }
            return null;
        }
    }

    /// <summary>The identity record used to group physical devices.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public DeviceIdentity Identity => new(InstanceId, ContainerId, VendorId, ProductId,
        SerialNumber, null, Manufacturer, BusReportedName ?? Name);

    /// <summary>
    /// Whether a device reports a problem code or a connection status other than connected or not
    /// connected. Unwired ports are not errors.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasProblem => !IsUnwired &&
        (ProblemCode != 0 || Status is not (null or UsbConnectionStatus.ErrorNotConnected or UsbConnectionStatus.Success));

    /// <summary>
    /// Whether a device entry is a port with no wiring behind it; informational, not an error: no
    /// instance id, a general failure status and no port properties.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsUnwired => Kind == UsbNodeKind.Device && InstanceId == null &&
        Status == UsbConnectionStatus.GeneralFailure && UserConnectable == null &&
        PortSupportsUsb3 == null;

    public List<UsbNode> Children { get; } = [];

    public void Add(UsbNode child)
    {
        child.Parent = this;
        Children.Add(child);
    }

    public IEnumerable<UsbNode> DescendantsAndSelf()
    {
        yield return this;
        foreach (var child in Children)
        {
            foreach (var node in child.DescendantsAndSelf()) { yield return node; }
        }
    }

    /// <summary>The nearest hub above this node.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public UsbNode? UpstreamHub
    {
        get
        {
            for (var node = Parent; node is not null; node = node.Parent)
            {
                if (node.Kind is UsbNodeKind.Hub or UsbNodeKind.MultiTransDevice) { return node; }
            }
            return null;
        }
    }

    public string Name { get; set; } = "";

    public UsbSpeed Speed { get; set; } = UsbSpeed.Unknown;

    /// <summary>Devices connected to this entry's hub port before this one.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<UsbHistoryEntry> PreviousDevices { get; } = [];
}
