// Stand-in for LibreHardwareMonitorLib's LibreHardwareMonitor.Hardware API (the library and its kernel driver are
// Windows-only and not served). Only the members RENDAREN calls; the sensor hardware is a device, so this
// stand-in reports no hardware and no sensors.
namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { GpuNvidia, GpuAmd, GpuIntel }

    public enum SensorType { Temperature, Clock, Power, Fan, Control, Load, SmallData, Data, Voltage, Current, Throughput }

    public sealed class Identifier
    {
    }

    public interface ISensor
    {
        Identifier Identifier { get; }
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
    }

    public interface IHardware
    {
        Identifier Identifier { get; }
        string Name { get; }
        HardwareType HardwareType { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public sealed class Computer
    {
        public bool IsBatteryEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }
        public bool IsPsuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public IList<IHardware> Hardware { get; } = new List<IHardware>();
        public void Open() { }
        public void Close() { }
        public string GetReport() => "No sensor hardware is available." + Environment.NewLine;
    }
}

namespace LibreHardwareMonitor.Hardware.Gpu
{
    public abstract class GenericGpu : IHardware
    {
        public abstract string DeviceId { get; }
        public abstract Identifier Identifier { get; }
        public abstract string Name { get; }
        public abstract HardwareType HardwareType { get; }
        public abstract ISensor[] Sensors { get; }
        public abstract IHardware[] SubHardware { get; }
        public abstract void Update();
    }
}
