/*
 * Enumerates display connector kinds and signal states; both list Unknown first, so it takes value
 * zero, which is what default values and uninitialized fields of these types hold.
 */
namespace RENDAREN.MSInfo;

public enum DisplayConnectorKind
{
    Unknown,
    Vga,
    Hdmi,
    DisplayPort,
    Dvi,
    SVideo,
    Composite,
    Component,
    Internal,
    Miracast,
    IndirectWired,
    IndirectVirtual,
    DisplayPortUsbTunnel,
    Udi,
    Sdi,
    JapaneseD,
    Dongle,
    UsbC
}

public enum DisplaySignalState
{
    Unknown,
    ActivePath,
    InactivePath,
    Standby,
    Disconnected
}
