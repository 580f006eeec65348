// Stand-in for WinRT's Windows.Devices.Bluetooth, .GenericAttributeProfile and .Advertisement: only the members
// RENDAREN calls. The radio is a device and there is none here: no default adapter, no device by id or address,
// and an advertisement watcher that stops with RadioNotAvailable without raising an advertisement.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothAddressType { Public, Random, Unspecified }

    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public enum BluetoothError
    {
        Success, RadioNotAvailable, ResourceInUse, DeviceNotConnected, OtherError, DisabledByPolicy, NotSupported,
        DisabledByUser, ConsentRequired, TransportNotSupported,
    }

    public sealed class BluetoothAdapter
    {
        private BluetoothAdapter() { }

        /// <summary>
        /// Always null, unlike Windows, which returns the default adapter when one is present.
        /// </summary>
        public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult<BluetoothAdapter?>(null);

        public ulong BluetoothAddress { get; }
        public string DeviceId { get; } = "";
        public bool IsClassicSupported { get; }
        public bool IsLowEnergySupported { get; }
        public bool IsCentralRoleSupported { get; }
        public bool IsPeripheralRoleSupported { get; }
        public bool IsAdvertisementOffloadSupported { get; }
        public bool IsExtendedAdvertisingSupported { get; }
        public uint MaxAdvertisementDataLength { get; }

        /// <summary>
        /// Always null, unlike Windows, which returns the adapter's radio.
        /// </summary>
        public Task<Radio?> GetRadioAsync() => Task.FromResult<Radio?>(null);
    }

    public static class BluetoothDevice
    {
        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" AND System.Devices.Aep.IsPaired:=" + (pairingState ? "System.StructuredQueryType.Boolean#True" : "System.StructuredQueryType.Boolean#False");
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        private BluetoothLEDevice() { }

        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            "System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\" AND System.Devices.Aep.IsPaired:=" + (pairingState ? "System.StructuredQueryType.Boolean#True" : "System.StructuredQueryType.Boolean#False");

        /// <summary>
        /// Both lookups always give null, unlike Windows, which returns the device for a known id
        /// or address.
        /// </summary>
        public static Task<BluetoothLEDevice?> FromIdAsync(string deviceId) => Task.FromResult<BluetoothLEDevice?>(null);

        public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType bluetoothAddressType) => Task.FromResult<BluetoothLEDevice?>(null);

        public BluetoothConnectionStatus ConnectionStatus { get; }
        public DeviceInformation DeviceInformation => throw new InvalidOperationException();

        public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) => Task.FromResult(new GattDeviceServicesResult());

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) => Task.FromResult(new GattDeviceServicesResult());

        /// <summary>
        /// Empty here. In Windows, disposing releases the device object and its connection.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult() { }
        /// <summary>
        /// Fixed at Unreachable, with no services, unlike Windows, which reports the real outcome
        /// of the query. The characteristic and read results below are fixed the same way.
        /// </summary>
        public GattCommunicationStatus Status => GattCommunicationStatus.Unreachable;
        public IReadOnlyList<GattDeviceService> Services { get; } = [];
    }

    public sealed class GattDeviceService : IDisposable
    {
        private GattDeviceService() { }
        public Guid Uuid { get; }
        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) => Task.FromResult(new GattCharacteristicsResult());
        public void Dispose() { }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult() { }
        public GattCommunicationStatus Status => GattCommunicationStatus.Unreachable;
        public IReadOnlyList<GattCharacteristic> Characteristics { get; } = [];
    }

    public sealed class GattCharacteristic
    {
        private GattCharacteristic() { }
        public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) => Task.FromResult(new GattReadResult());
    }

    public sealed class GattReadResult
    {
        internal GattReadResult() { }
        public GattCommunicationStatus Status => GattCommunicationStatus.Unreachable;
        public IBuffer Value { get; } = new Storage.Streams.Buffer([]);
    }

    // The assigned numbers on the Bluetooth base UUID.
    public static class GattServiceUuids
    {
        public static Guid Battery { get; } = new("0000180f-0000-1000-8000-00805f9b34fb");
    }

    public static class GattCharacteristicUuids
    {
        public static Guid BatteryLevel { get; } = new("00002a19-0000-1000-8000-00805f9b34fb");
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active, None }

    public enum BluetoothLEAdvertisementWatcherStatus { Created, Started, Stopping, Stopped, Aborted }

    public enum BluetoothLEAdvertisementType { ConnectableUndirected, ConnectableDirected, ScannableUndirected, NonConnectableUndirected, ScanResponse, Extended }

    public sealed class BluetoothLEAdvertisementWatcher
    {
        public BluetoothLEScanningMode ScanningMode { get; set; }
        public bool AllowExtendedAdvertisements { get; set; }
        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

        // No radio: the watcher aborts at once, as Windows' does without an adapter.
        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.RadioNotAvailable));
        }

        public void Stop()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
            Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError.Success));
        }
    }

    public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs(BluetoothError error)
    {
        public BluetoothError Error { get; } = error;
    }

    public sealed class BluetoothLEAdvertisementDataSection
    {
        private BluetoothLEAdvertisementDataSection() { }
        public byte DataType { get; }
        public IBuffer Data { get; } = new Storage.Streams.Buffer([]);
    }

    public sealed class BluetoothLEAdvertisement
    {
        private BluetoothLEAdvertisement() { }
        public IList<BluetoothLEAdvertisementDataSection> DataSections { get; } = [];
        public string LocalName { get; } = "";
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        private BluetoothLEAdvertisementReceivedEventArgs() { }
        public BluetoothLEAdvertisement Advertisement { get; } = null!;
        public BluetoothLEAdvertisementType AdvertisementType { get; }
        public DateTimeOffset Timestamp { get; }
        public ulong BluetoothAddress { get; }
        public BluetoothAddressType BluetoothAddressType { get; }
        public short RawSignalStrengthInDBm { get; }
        public bool IsConnectable { get; }
        public bool IsScannable { get; }
        public bool IsDirected { get; }
        public short? TransmitPowerLevelInDBm { get; }
    }
}
