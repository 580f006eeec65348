using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Gpu;

namespace RENDAREN.Hardware;

/// <summary>
/// In-process hardware telemetry provider backed by LibreHardwareMonitor. One
/// <see cref="Computer"/> is opened for the process lifetime and read on each Capture call;
/// reads are serialized — the underlying handle does blocking driver I/O and is not safe for
/// concurrent use.
/// </summary>
public sealed class LibreHardwareMonitorProvider : IDisposable
{
    public LibreHardwareMonitorProvider()
        : this(gpuOnly: false) { }

    /// <summary>
    /// When <paramref name="gpuOnly"/> is true only CPU and GPU hardware (GenericGpu, which covers
    /// Radeon/NVIDIA) is enabled, and Capture only walks the GPU devices — for headless collectors
    /// like the iGPU daemon that do not need (or want) memory/motherboard queries.
    /// </summary>
    public LibreHardwareMonitorProvider(bool gpuOnly)
    {
        this.gpuOnly = gpuOnly;
        this.computer = new Computer
        {
            IsBatteryEnabled = !gpuOnly,
            IsControllerEnabled = !gpuOnly,
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = !gpuOnly,
            IsMotherboardEnabled = !gpuOnly,
            IsNetworkEnabled = !gpuOnly,
            IsPowerMonitorEnabled = !gpuOnly,
            IsPsuEnabled = !gpuOnly,
            IsStorageEnabled = !gpuOnly,
        };

        this.computer.Open();
    }

    private readonly Computer computer;
    private readonly bool gpuOnly;
    private readonly object sync = new();
    private bool disposed;

    public HardwareSnapshot Capture()
    {
        lock (this.sync)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);

            var roots = this.computer.Hardware
                .Where(hardware => !this.gpuOnly || hardware is GenericGpu)
                .ToArray();
            foreach (var hardware in roots)
            {
                UpdateRecursive(hardware);
            }

            return new HardwareSnapshot(
                CapturedAt: DateTimeOffset.UtcNow,
                Devices: roots.Select(MapDevice).ToArray());
        }
    }

    public string GetProviderReport()
    {
        lock (this.sync)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            return this.computer.GetReport();
        }
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        lock (this.sync)
        {
            if (this.disposed)
            {
                return;
            }

            this.computer.Close();
            this.disposed = true;
        }
    }

    private static void UpdateRecursive(IHardware hardware)
    {
        hardware.Update();
        foreach (var sub in hardware.SubHardware)
        {
            UpdateRecursive(sub);
        }
    }

    private static HardwareDevice MapDevice(IHardware hardware)
    {
        return new HardwareDevice(
            Id: hardware.Identifier.ToString(),
            Name: hardware.Name,
            Type: hardware.HardwareType.ToString(),
            Sensors: hardware.Sensors.Select(MapSensor).ToArray(),
            Children: hardware.SubHardware.Select(MapDevice).ToArray())
        {
            PnpDeviceId = hardware is GenericGpu gpu ? gpu.DeviceId : null,
        };
    }

    private static HardwareSensor MapSensor(ISensor sensor)
    {
        return new HardwareSensor(
            Id: sensor.Identifier.ToString(),
            Name: sensor.Name,
            Type: sensor.SensorType.ToString(),
            Value: sensor.Value,
            Min: sensor.Min,
            Max: sensor.Max);
    }
}
