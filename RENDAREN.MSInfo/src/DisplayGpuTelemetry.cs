/*
 * Holds one recorded GPU telemetry sample, where each optional reading is a nullable property.
 * Validate checks the text fields and the readings, and throws InvalidDataException if any check
 * fails. CurrentPowerWatts reduces the three power readings to one figure and is left out of JSON.
 */
using System.Text.Json.Serialization;

namespace RENDAREN.MSInfo;

/// <summary>Recorded GPU telemetry sample.</summary>
public sealed record DisplayGpuTelemetry(
    DateTimeOffset CapturedAt,
    string HardwareId,
    string HardwareName,
    string AssociationEvidence)
{
    public string Source { get; init; } = "RENDAREN.Hardware / LibreHardwareMonitor";
    public string? PnpDeviceId { get; init; }
    public double? CoreTemperatureCelsius { get; init; }
    public double? HotSpotTemperatureCelsius { get; init; }
    public ulong? VideoMemoryUsedBytes { get; init; }
    public ulong? VideoMemoryTotalBytes { get; init; }
    public double? CoreClockMHz { get; init; }
    public double? MemoryClockMHz { get; init; }
    public double? BoardPowerWatts { get; init; }
    public double? PackagePowerWatts { get; init; }
    public double? ChipPowerWatts { get; init; }
    public string PowerSensorName { get; init; } = "";
    public string BoardPowerSource { get; init; } = "";
    public double? FanRpm { get; init; }
    public double? FanDutyPercent { get; init; }
    public IReadOnlyList<DisplayGpuSensor> Sensors { get; init; } = [];
    public IReadOnlyList<string> Errors { get; init; } = [];

    /// <summary>
    /// Not serialized because it is derived. It takes the first non-null of board, package and chip
    /// power. For example, if board power is null and package power is 45, the result is 45.
    /// </summary>
    [JsonIgnore]
    public double? CurrentPowerWatts => BoardPowerWatts ?? PackagePowerWatts ?? ChipPowerWatts;

    /// <summary>Validates that the recorded GPU sample holds complete text and finite, in-range values.</summary>
    public void Validate()
    {
        // The null checks are needed because deserialization or init can still assign null to
        // non-nullable properties. Only HardwareId must be non-blank; the other strings may be
        // empty. Sensor readings use double.MinValue as their floor, so only NaN and infinities
        // fail them.
        if (string.IsNullOrWhiteSpace(HardwareId)
            || HardwareName is null
            || AssociationEvidence is null
            || Source is null
            || PowerSensorName is null
            || BoardPowerSource is null
            || Sensors is null
            || Errors is null
            || Sensors.Count > 65536
            || Errors.Any(error => error is null)
            || Finite(CoreTemperatureCelsius, -273.15)
            || Finite(HotSpotTemperatureCelsius, -273.15)
            || Finite(CoreClockMHz)
            || Finite(MemoryClockMHz)
            || Finite(BoardPowerWatts)
            || Finite(PackagePowerWatts)
            || Finite(ChipPowerWatts)
            || Finite(FanRpm)
            || Finite(FanDutyPercent, 0, 100)
            || Sensors.Any(sensor => sensor is null
                || sensor.Id is null
                || sensor.Name is null
                || sensor.Type is null
                || sensor.Unit is null
                || Finite(sensor.Value, double.MinValue)
                || Finite(sensor.Min, double.MinValue)
                || Finite(sensor.Max, double.MinValue)))
            throw new InvalidDataException("Invalid recorded GPU telemetry.");
    }

    /// <summary>
    /// Returns true when the value is invalid, meaning it is present and NaN, infinite, or outside
    /// the range from minimum to maximum. Null counts as valid. For example, a FanDutyPercent of
    /// 120 returns true, so Validate throws.
    /// </summary>
    internal static bool Finite(double? value, double minimum = 0, double maximum = double.MaxValue)
        => value is double finite && (!double.IsFinite(finite) || finite < minimum || finite > maximum);
}
