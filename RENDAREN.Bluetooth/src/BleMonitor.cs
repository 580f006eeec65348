/*
 * Scans for Bluetooth LE advertisements with an active watcher and turns each received packet into
 * a BleReceived record, which the Received handler puts on a concurrent queue. A caller later
 * calls Drain, which empties that queue and merges the packets into a dictionary of observations
 * keyed by device address. The concurrent queue lets the handler and Drain run on different
 * threads. Stopped reports null after a normal stop and error text otherwise, and Dispose only
 * stops scanning.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation.Metadata;
using Windows.Storage.Streams;

namespace RENDAREN.Bluetooth;

/// <summary>Drains the watcher on the thread that pumps the message loop.</summary>
public sealed class BleMonitor : IDisposable
{
    private readonly BluetoothLEAdvertisementWatcher watcher = new() { ScanningMode = BluetoothLEScanningMode.Active };

    private readonly System.Collections.Concurrent.ConcurrentQueue<BleReceived> queue = new();

    public event Action<string?>? Stopped;

    public BleMonitor()
    {
        // AllowExtendedAdvertisements is set only when the running platform has that property, so
        // older systems skip it rather than fail.
        if (ApiInformation.IsPropertyPresent("Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher", nameof(BluetoothLEAdvertisementWatcher.AllowExtendedAdvertisements)))
        {
            watcher.AllowExtendedAdvertisements = true;
        }
        watcher.Received += (_, args) => queue.Enqueue(Convert(args));
        watcher.Stopped += (_, args) => Stopped?.Invoke(args.Error == BluetoothError.Success ? null : ErrorText(args.Error));
    }

    public bool Running => watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;

    public void Start()
    {
        if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
        {
            watcher.Start();
        }
    }

    public void Stop()
    {
        if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
        {
            watcher.Stop();
        }
    }

    /// <summary>
    /// DrainQueue yields lazily, so each packet leaves the queue only as Merge reaches it; the
    /// result is the number of packets merged.
    /// </summary>
    public int Drain(IDictionary<ulong, BleObservation> observations) => Merge(observations, DrainQueue());

    private IEnumerable<BleReceived> DrainQueue()
    {
        while (queue.TryDequeue(out var packet))
        {
            yield return packet;
        }
    }

    public static int Merge(IDictionary<ulong, BleObservation> observations, IEnumerable<BleReceived> packets)
    {
        var count = 0;
        foreach (var packet in packets)
        {
            if (!observations.TryGetValue(packet.Address, out var observation))
            {
                // The first packet from an unseen address creates its observation, so later
                // packets update the same entry.
                observations[packet.Address] = observation = new BleObservation { Address = packet.Address };
            }
            observation.AddressType = packet.AddressType;
            observation.Add(packet.Time, packet.Rssi, packet.Sections, packet.ScanResponse);
            // Connectivity flags come only from primary advertisements, so a scan response cannot
            // overwrite them with its own values.
            if (!packet.ScanResponse)
            {
                observation.Connectable = packet.Connectable;
                observation.Scannable = packet.Scannable;
                observation.Directed = packet.Directed;
            }
            // The OR makes the flag sticky: once any extended packet is seen, the observation
            // stays marked extended.
            observation.ExtendedAdvertising |= packet.Extended;
            // A packet without a header TX power keeps the last known value rather than clearing
            // it.
            if (packet.TxPower is { } tx)
            {
                observation.HeaderTxPower = tx;
            }
            count++;
        }
        return count;
    }

    private static BleReceived Convert(BluetoothLEAdvertisementReceivedEventArgs args)
    {
        var sections = new List<BleSection>();
        foreach (var section in args.Advertisement.DataSections)
        {
            var bytes = new byte[section.Data.Length];
            using (var reader = DataReader.FromBuffer(section.Data))
            {
                reader.ReadBytes(bytes);
            }
            sections.Add(BleSection.Of(section.DataType, bytes));
        }
        // The local name becomes a type 0x09 section only when no 0x08 or 0x09 section is present,
        // so a name is never duplicated.
        if (!string.IsNullOrEmpty(args.Advertisement.LocalName) && !sections.Any(s => s.Type is 0x08 or 0x09))
        {
            sections.Add(BleSection.Of(0x09, System.Text.Encoding.UTF8.GetBytes(args.Advertisement.LocalName)));
        }
        var type = args.AdvertisementType;
        return new BleReceived(
            args.Timestamp.LocalDateTime,
            args.BluetoothAddress,
            args.BluetoothAddressType switch
            {
                BluetoothAddressType.Public => BleAddressType.Public,
                BluetoothAddressType.Random => BleAddressType.Random,
                _ => BleAddressType.Unknown
            },
            args.RawSignalStrengthInDBm,
            sections,
            ScanResponse: type == BluetoothLEAdvertisementType.ScanResponse,
            Connectable: type is BluetoothLEAdvertisementType.ConnectableUndirected or BluetoothLEAdvertisementType.ConnectableDirected || args.IsConnectable,
            Scannable: type is BluetoothLEAdvertisementType.ScannableUndirected || args.IsScannable,
            Directed: type is BluetoothLEAdvertisementType.ConnectableDirected || args.IsDirected,
            Extended: type is BluetoothLEAdvertisementType.Extended,
            TxPower: args.TransmitPowerLevelInDBm);
    }

    public static string ErrorText(BluetoothError error) => error switch
    {
        BluetoothError.NotSupported => Strings.Monitor_NotSupported,
        BluetoothError.DisabledByUser => Strings.Monitor_Disabled,
        BluetoothError.DisabledByPolicy => Strings.Monitor_Disabled,
        BluetoothError.RadioNotAvailable => Strings.Monitor_RadioNotAvailable,
        BluetoothError.ResourceInUse => Strings.Monitor_InUse,
        var other when other.ToString() == "TransportNotSupported" => Strings.Monitor_TransportNotSupported,
        _ => error.ToString()
    };

    public void Dispose() => Stop();
}
