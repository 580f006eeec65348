namespace RENDAREN.Bluetooth;

/// <summary>One AD structure of an advertisement: its type and its payload in hex, as saved.</summary>
public sealed record BleSection(byte Type, string Data)
{
    public static BleSection Of(byte type, ReadOnlySpan<byte> data) => new(type, Convert.ToHexString(data));

    /// <summary>The payload; a <see cref="FormatException"/> when the saved hex is damaged.</summary>
    public byte[] Bytes() => Convert.FromHexString(Data);
}

public sealed record BleManufacturerData(ushort Company, string Data);

public sealed record BleServiceData(string Uuid, string Data);

public sealed record BluetoothActionResult(bool Success, string Message);

/// <summary>The AD types of the assigned numbers that the parser reads.</summary>
public enum BluetoothAd : byte
{
    Flags = 0x01,
    Uuid16Incomplete = 0x02,
    Uuid16Complete = 0x03,
    Uuid32Incomplete = 0x04,
    Uuid32Complete = 0x05,
    Uuid128Incomplete = 0x06,
    Uuid128Complete = 0x07,
    ShortenedLocalName = 0x08,
    CompleteLocalName = 0x09,
    TxPowerLevel = 0x0A,
    ClassOfDevice = 0x0D,
    ServiceData16 = 0x16,
    Appearance = 0x19,
    ServiceData32 = 0x20,
    ServiceData128 = 0x21,
    Uri = 0x24,
    ManufacturerData = 0xFF,
}
