/*
 * Enumerates port kinds and chassis placements; each lists Unknown first, giving it value zero, so
 * a default or unset field reads as Unknown.
 */
namespace RENDAREN.MSInfo;

public enum BackPanelPortKind
{
    Unknown,
    Serial,
    Parallel,
    Usb,
    UsbA,
    UsbC,
    Vga,
    Hdmi,
    DisplayPort,
    Dvi,
    Ps2,
    Ethernet,
    Audio,
    Speaker,
    Microphone,
    LineIn,
    Spdif,
    FireWire,
    LineOut,
    Headphone
}

public enum BackPanelPlacement
{
    Unknown,
    Rear,
    Front,
    Side
}
