/*
 * Declares the enumerations for Bluetooth transports, radio states, device categories, BLE address
 * types, range bands, range reference sources, signal trends and finding severity.
 */
namespace RENDAREN.Bluetooth;

public enum BluetoothTransport
{
    Classic,
    LowEnergy
}

public enum BluetoothRadioState
{
    /// <summary>
    /// Unknown is value 0, so an unset field of this type reads as Unknown.
    /// </summary>
    Unknown,
    On,
    Off,
    Disabled
}

public enum BluetoothCategory
{
    Unknown,
    Computer,
    Phone,
    Headset,
    Headphones,
    Speaker,
    Audio,
    Keyboard,
    Mouse,
    Gamepad,
    Input,
    Pen,
    Watch,
    Health,
    Imaging,
    Network,
    Tag,
    Sensor,
    Display,
    Car
}

public enum BleAddressType
{
    Unknown,
    Public,
    Random
}

public enum BleRange
{
    Unknown,
    Near,
    Medium,
    Far
}

public enum BleReferenceSource
{
    /// <summary>
    /// Assumed is value 0 and is the default.
    /// </summary>
    Assumed,
    TxPower,
    Eddystone,
    IBeacon
}

public enum BleTrend
{
    Steady,
    Approaching,
    Receding
}

public enum FindingLevel
{
    /// <summary>
    /// Levels rise in value from Info to Problem, so they can be compared numerically.
    /// </summary>
    Info,
    Notice,
    Problem
}
