/*
 * Immutable records for one timestamped reading of a device tree: each device holds its sensors,
 * with nullable value, min and max, and its nested child devices.
 */
namespace RENDAREN.Hardware;

public sealed record HardwareSnapshot(DateTimeOffset CapturedAt, IReadOnlyList<HardwareDevice> Devices);

public sealed record HardwareDevice(
	string Id,
	string Name,
	string Type,
	IReadOnlyList<HardwareSensor> Sensors,
	IReadOnlyList<HardwareDevice> Children)
{
	/// <summary>
	/// Set through an object initializer, not the constructor, so it stays null unless a creator
	/// assigns it.
	/// </summary>
	public string? PnpDeviceId { get; init; }
}

public sealed record HardwareSensor(string Id, string Name, string Type, float? Value, float? Min, float? Max);
