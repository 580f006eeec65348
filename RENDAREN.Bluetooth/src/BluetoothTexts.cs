/*
 * Exposes the display names and descriptions of the devices and monitor tools, each read from
 * Strings whenever the property is accessed.
 */
namespace RENDAREN.Bluetooth;

public static class BluetoothTexts
{
    public static string DevicesName => Strings.Tool_Devices_Name;

    public static string DevicesDescription => Strings.Tool_Devices_Description;

    public static string MonitorName => Strings.Tool_Monitor_Name;

    public static string MonitorDescription => Strings.Tool_Monitor_Description;
}
