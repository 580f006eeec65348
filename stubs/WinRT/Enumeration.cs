// Stand-in for WinRT's Windows.Devices.Enumeration: only the members RENDAREN calls. There is no Bluetooth
// radio here, so every query finds nothing and a watcher completes its enumeration without a device.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { Unknown, DeviceInterface, DeviceContainer, Device, DeviceInterfaceClass, AssociationEndpoint, AssociationEndpointContainer, AssociationEndpointService }

    public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopping, Stopped, Aborted }

    [Flags]
    public enum DevicePairingKinds { None = 0, ConfirmOnly = 1, DisplayPin = 2, ProvidePin = 4, ConfirmPinMatch = 8 }

    public enum DevicePairingResultStatus
    {
        Paired, NotReadyToPair, NotPaired, AlreadyPaired, ConnectionRejected, TooManyConnections, HardwareFailure,
        AuthenticationTimeout, AuthenticationNotAllowed, AuthenticationFailure, NoSupportedProfiles, ProtectionLevelCouldNotBeMet,
        AccessDenied, InvalidCeremonyData, PairingCanceled, OperationAlreadyInProgress, RequiredHandlerNotRegistered,
        RejectedByHandler, RemoteDeviceHasAssociation, Failed,
    }

    public enum DeviceUnpairingResultStatus { Unpaired, AlreadyUnpaired, OperationAlreadyInProgress, AccessDenied, Failed }

    public sealed class DeviceInformation
    {
        private static readonly Task<IReadOnlyList<DeviceInformation>> None = Task.FromResult<IReadOnlyList<DeviceInformation>>([]);

        private DeviceInformation() { }

        public string Id { get; private set; } = "";
        public string Name { get; private set; } = "";
        public IReadOnlyDictionary<string, object?> Properties { get; } = new Dictionary<string, object?>();
        public DeviceInformationPairing Pairing { get; } = new();

        public void Update(DeviceInformationUpdate updateInfo) { }

        /// <summary>
        /// Ignores the filter and always returns an empty list, unlike Windows, which returns the
        /// matching devices.
        /// </summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => None;

        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId) => CreateFromIdAsync(deviceId, []);

        /// <summary>
        /// Always fails, unlike Windows, which returns the information for an id that exists.
        /// </summary>
        public static Task<DeviceInformation> CreateFromIdAsync(string deviceId, IEnumerable<string> additionalProperties) =>
            Task.FromException<DeviceInformation>(new ArgumentException("Element not found: " + deviceId));

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new();
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; } = "";
    }

    public sealed class DeviceWatcher
    {
        internal DeviceWatcher() { }

        public DeviceWatcherStatus Status { get; private set; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
        public event TypedEventHandler<DeviceWatcher, object?>? Stopped;

        // Nothing is in range: the enumeration completes at once, empty.
        public void Start() => Status = DeviceWatcherStatus.EnumerationCompleted;

        public void Stop()
        {
            Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }
    }

    public sealed class DeviceInformationPairing
    {
        internal DeviceInformationPairing() { }

        /// <summary>
        /// Both are fixed at false, unlike Windows, which reports the device's real pairing state.
        /// </summary>
        public bool IsPaired => false;
        public bool CanPair => false;
        public DeviceInformationCustomPairing Custom { get; } = new();

        public Task<DeviceUnpairingResult> UnpairAsync() => Task.FromResult(new DeviceUnpairingResult(DeviceUnpairingResultStatus.Failed));
    }

    public sealed class DeviceInformationCustomPairing
    {
        internal DeviceInformationCustomPairing() { }

        public event TypedEventHandler<DeviceInformationCustomPairing, DevicePairingRequestedEventArgs>? PairingRequested;

        /// <summary>
        /// Always NotReadyToPair, and unpairing always Failed, whatever the device. Windows runs
        /// the ceremony instead.
        /// </summary>
        public Task<DevicePairingResult> PairAsync(DevicePairingKinds pairingKindsSupported) => Task.FromResult(new DevicePairingResult(DevicePairingResultStatus.NotReadyToPair));
    }

    public sealed class DevicePairingRequestedEventArgs
    {
        private DevicePairingRequestedEventArgs() { }

        public DevicePairingKinds PairingKind { get; }
        public string Pin { get; } = "";
        public Deferral GetDeferral() => new();
        public void Accept() { }
        public void Accept(string pin) { }
    }

    public sealed class DevicePairingResult(DevicePairingResultStatus status)
    {
        public DevicePairingResultStatus Status { get; } = status;
    }

    public sealed class DeviceUnpairingResult(DeviceUnpairingResultStatus status)
    {
        public DeviceUnpairingResultStatus Status { get; } = status;
    }
}
