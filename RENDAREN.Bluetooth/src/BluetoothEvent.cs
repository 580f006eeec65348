namespace RENDAREN.Bluetooth;

/// <summary>One entry from a device's Plug and Play configuration history.</summary>
public sealed record BluetoothEvent(DateTime Time, int Id, string Text);
