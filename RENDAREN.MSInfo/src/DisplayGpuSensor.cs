/*
 * Immutable record of one GPU sensor reading with optional minimum and maximum.
 */
namespace RENDAREN.MSInfo;

public sealed record DisplayGpuSensor(
    string Id,
    string Name,
    string Type,
    double? Value,
    string Unit)
{
    public double? Min { get; init; }
    public double? Max { get; init; }
}
