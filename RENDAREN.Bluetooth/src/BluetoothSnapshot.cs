namespace RENDAREN.Bluetooth;

/// <summary>
/// Everything as of one enumeration. The panes refresh by assigning a fresh snapshot, never by
/// editing the current one.
/// </summary>
public sealed record BluetoothSnapshot(
    BluetoothAdapterInfo? Adapter,
    IReadOnlyList<BluetoothDeviceEntry> Devices)
{
    public string Error { get; init; }
}
