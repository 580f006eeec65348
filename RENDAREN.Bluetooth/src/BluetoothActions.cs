/*
 * Pairs and unpairs devices, reads a Bluetooth LE battery level over GATT and switches the
 * Bluetooth radio through WinRT, and each action returns a BluetoothActionResult built from a
 * status that the system or the device reported. PairAddressAsync turns an LE address into a
 * device id and then hands over to PairAsync. PairAsync attaches a custom-pairing handler that
 * sends PIN prompts to the caller's UI through the given SynchronizationContext, using Post or
 * OnUi. ReadBatteryAsync races ReadBatteryCoreAsync against a 15-second delay. Exceptions that
 * BluetoothInventory.IsWinRtFailure accepts become failed results instead of propagating, and
 * PairingText and Failed map status enums to Strings texts.
 */
#nullable enable

using global::Windows.Devices.Bluetooth;
using global::Windows.Devices.Bluetooth.GenericAttributeProfile;
using global::Windows.Devices.Enumeration;
using global::Windows.Devices.Radios;
using global::Windows.Storage.Streams;

namespace RENDAREN.Bluetooth;

/// <summary>
/// The handful of things that can be *done* to a device once it is seen – pair,
/// unpair, read its battery and switch the radio. Sits beside
/// <see cref="BluetoothInventory"/>, which only looks.
///
/// Every result is read off the device or the system BEFORE anything is reported as
/// done. Nothing here claims success it has not confirmed.
///
/// Pairing prompts are shown on the caller's UI thread via
/// <see cref="SynchronizationContext"/>.
/// </summary>
public static class BluetoothActions
{
    /// <summary>Pair a discovered device. Asynchronous – WinRT's own calls are.</summary>
    public static async Task<BluetoothActionResult> PairAsync(string id, string name, PairingPrompts prompts, SynchronizationContext ui)
    {
        // Exceptions accepted by IsWinRtFailure, whether from the lookup, the pairing call or the
        // handler's own await, end as a failed result carrying the exception message; any other
        // exception propagates to the caller.
        try
        {
            var info = await DeviceInformation.CreateFromIdAsync(id);
            // A device that is already paired is reported as success at once, so no handler is
            // attached and no pairing ceremony starts.
            if (info.Pairing.IsPaired)
                return new BluetoothActionResult(true, Strings.Pair_AlreadyPaired);
            if (!info.Pairing.CanPair)
                return new BluetoothActionResult(false, Strings.Pair_CannotPair);

            // The handler is attached to the custom-pairing object of the DeviceInformation
            // created on this call, so handlers do not pile up across calls.
            var custom = info.Pairing.Custom;

            // Ask not only for ConfirmOnly but also for DisplayPin/ConfirmPinMatch
            // /ProvidePin and a handler for whichever arrives. ConfirmOnly alone is
            // rejected by many devices. Everything not explicitly steered is rejected
            // in the handler.
            custom.PairingRequested += async (c, args) =>
            {
                // The deferral keeps the pairing request open while the handler awaits the UI. It
                // is completed in the finally, so it is released even when a prompt throws.
                var deferral = args.GetDeferral();
                try
                {
                    switch (args.PairingKind)
                    {
                        case DevicePairingKinds.ConfirmOnly:
                            // ConfirmOnly is accepted without asking the user.
                            args.Accept();
                            break;
                        case DevicePairingKinds.DisplayPin:
                            // Post does not wait, so the PIN is shown and the request is accepted
                            // in the same moment; the user then checks the PIN on the device.
                            ui.Post(_ => prompts.ShowPin(name, args.Pin), null);
                            args.Accept();
                            break;
                        case DevicePairingKinds.ConfirmPinMatch:
                            // The handler waits here for the user's answer; a false answer skips
                            // Accept and leaves the request unaccepted.
                            if (await OnUi(ui, () => prompts.ConfirmPin(name, args.Pin)))
                                args.Accept();
                            break;
                        case DevicePairingKinds.ProvidePin:
                            // A null or empty PIN skips Accept. Any pairing kind not listed in
                            // this switch also falls through without Accept.
                            var pin = await OnUi(ui, () => prompts.RequestPin(name));
                            if (pin is { Length: > 0 })
                                args.Accept(pin);
                            break;
                    }
                }
                catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e)) { }
                finally { deferral.Complete(); }
            };

            // The kinds requested here are exactly the four cases the handler steers.
            var result = await custom.PairAsync(
                DevicePairingKinds.ConfirmOnly
                | DevicePairingKinds.DisplayPin
                | DevicePairingKinds.ConfirmPinMatch
                | DevicePairingKinds.ProvidePin);

            // AlreadyPaired is treated the same as Paired.
            var ok = result.Status == DevicePairingResultStatus.Paired ||
                     result.Status == DevicePairingResultStatus.AlreadyPaired;
            // On failure, PairingText turns the status into readable text, for example
            // AuthenticationTimeout becomes Result_Timeout.
            return ok
                ? new BluetoothActionResult(true, string.Format(Strings.Pair_Done, name))
                : new BluetoothActionResult(false, string.Format(Strings.Pair_Failed, name, PairingText(result.Status)));
        }
        catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e))
        {
            return new BluetoothActionResult(false, string.Format(Strings.Pair_Failed, name, e.Message));
        }
    }

    /// <summary>
    /// Pair by resolving the device from an address.
    /// </summary>
    public static async Task<BluetoothActionResult> PairAddressAsync(ulong address, BleAddressType type, string name, PairingPrompts prompts, SynchronizationContext ui)
    {
        // Both early returns leave the method, so id is always assigned before PairAsync uses it.
        string id;
        try
        {
            // Random maps to Random and any other BleAddressType value maps to Public.
            var ble = await BluetoothLEDevice.FromBluetoothAddressAsync(
                address, type == BleAddressType.Random ? BluetoothAddressType.Random : BluetoothAddressType.Public);
            // A null device means nothing was resolved for the address; this is reported with the
            // Result_NotReady text.
            if (ble is null)
                return new BluetoothActionResult(false, string.Format(Strings.Pair_Failed, name, Strings.Result_NotReady));
            // Only the id string is kept; the device object is disposed before pairing, and
            // PairAsync looks the device up again by that id.
            try { id = ble.DeviceInformation.Id; }
            finally { ble.Dispose(); }
        }
        catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e))
        {
            return new BluetoothActionResult(false, string.Format(Strings.Pair_Failed, name, e.Message));
        }
        // This call sits outside the try, because PairAsync handles its own WinRT failures.
        return await PairAsync(id, name, prompts, ui);
    }

    /// <summary>The observed battery level, whose result names what was read.</summary>
    public static async Task<(int? Percent, BluetoothActionResult Result)> ReadBatteryAsync(ulong address, BleAddressType type, string name)
    {
        // GATT can stall without ever throwing, which leaves the caller's "querying"
        // state up forever. Fifteen seconds is well past a real answer.
        var work = ReadBatteryCoreAsync(address, type, name);
        // If the delay wins, the work task keeps running and its result is dropped. The caller
        // gets the same unreachable text that a null device produces.
        if (await Task.WhenAny(work, Task.Delay(TimeSpan.FromSeconds(15))) != work)
            return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Unreachable, name)));
        // The work task has already finished here, so this returns its result or rethrows an
        // exception the core did not catch.
        return await work;
    }

    /// <summary>
    /// The read runs as a chain: device, Battery service, BatteryLevel characteristic, value. Each
    /// step checks its status and its count before the next step starts.
    /// </summary>
    private static async Task<(int? Percent, BluetoothActionResult Result)> ReadBatteryCoreAsync(
        ulong address, BleAddressType type, string name)
    {
        try
        {
            // The using statement disposes the device on every return path, including the early
            // ones.
            using var ble = await BluetoothLEDevice.FromBluetoothAddressAsync(
                address, type == BleAddressType.Random ? BluetoothAddressType.Random : BluetoothAddressType.Public);
            if (ble is null)
                return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Unreachable, name)));

            // Uncached: ask the device itself rather than the system's cache.
            var gatt = await ble.GetGattServicesForUuidAsync(GattServiceUuids.Battery, BluetoothCacheMode.Uncached);
            // The finally disposes every returned service, including any beyond the first that
            // were never used.
            try
            {
                if (gatt.Status != GattCommunicationStatus.Success)
                    return (null, Failed(gatt.Status, name));
                if (gatt.Services.Count == 0)
                    return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_NoService, name)));

                // Only the first Battery service is read, even if the device exposes several.
                var service = gatt.Services[0];
                var reads = await service.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Uncached);
                if (reads.Status != GattCommunicationStatus.Success)
                    return (null, Failed(reads.Status, name));
                if (reads.Characteristics.Count == 0)
                    return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_NoService, name)));

                var value = await reads.Characteristics[0].ReadValueAsync(BluetoothCacheMode.Uncached);
                if (value.Status != GattCommunicationStatus.Success)
                    return (null, Failed(value.Status, name));
                // An empty value counts as a failure, with the text "0 bytes" given as the reason.
                if (value.Value.Length < 1)
                    return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Failed, name, "0 bytes")));

                // Only the first byte is read, as an unsigned percentage, and any further bytes
                // are ignored; for example, 0x64 gives 100.
                var percent = DataReader.FromBuffer(value.Value).ReadByte();
                // A byte above 100, such as 255, is not returned as a percentage; the raw value
                // appears in the failure text instead.
                if (percent > 100)
                    return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Failed, name, percent)));
                return (percent, new BluetoothActionResult(true, string.Format(Strings.BatteryQuery_Done, name, percent)));
            }
            finally { foreach (var s in gatt.Services) s.Dispose(); }
        }
        catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e) || e is ObjectDisposedException)
        {
            // ObjectDisposedException is caught here as well as WinRT failures.
            return (null, new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Failed, name, e.Message)));
        }
    }

    /// <summary>
    /// Unreachable and AccessDenied get their own texts. Any other status is written into the
    /// generic failure text by its enum name.
    /// </summary>
    private static BluetoothActionResult Failed(GattCommunicationStatus status, string name) => status switch
    {
        GattCommunicationStatus.Unreachable => new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Unreachable, name)),
        GattCommunicationStatus.AccessDenied => new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Denied, name)),
        _ => new BluetoothActionResult(false, string.Format(Strings.BatteryQuery_Failed, name, status)),
    };

    /// <summary>Remove the pairing, and say how it went only after asking.</summary>
    public static async Task<BluetoothActionResult> UnpairAsync(string id, string name)
    {
        try
        {
            var info = await DeviceInformation.CreateFromIdAsync(id);
            // Unpairing runs on a freshly created DeviceInformation, and the result is read from
            // the status the system returns.
            var result = await info.Pairing.UnpairAsync();
            // AlreadyUnpaired counts as success, like Unpaired. Statuses not listed are reported
            // by their enum name.
            return result.Status switch
            {
                DeviceUnpairingResultStatus.Unpaired or DeviceUnpairingResultStatus.AlreadyUnpaired
                    => new BluetoothActionResult(true, string.Format(Strings.Unpair_Done, name)),
                DeviceUnpairingResultStatus.AccessDenied
                    => new BluetoothActionResult(false, string.Format(Strings.Unpair_Failed, name, Strings.Result_AccessDenied)),
                DeviceUnpairingResultStatus.OperationAlreadyInProgress
                    => new BluetoothActionResult(false, string.Format(Strings.Unpair_Failed, name, Strings.Result_InProgress)),
                _ => new BluetoothActionResult(false, string.Format(Strings.Unpair_Failed, name, result.Status)),
            };
        }
        catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e))
        {
            return new BluetoothActionResult(false, string.Format(Strings.Unpair_Failed, name, e.Message));
        }
    }

    /// <summary>
    /// The radio itself. Access has to be requested before changing it, and the OS
    /// is free to have said no.
    /// </summary>
    public static async Task<BluetoothActionResult> SetRadioAsync(bool on)
    {
        try
        {
            // Anything other than Allowed stops the method before the adapter is touched.
            if (await Radio.RequestAccessAsync() != RadioAccessStatus.Allowed)
                return new BluetoothActionResult(false, Strings.Radio_AccessDenied);
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            // A null default adapter means the machine has none, so there is no radio to switch.
            if (adapter is null)
                return new BluetoothActionResult(false, Strings.Finding_NoAdapter);
            var radio = await adapter.GetRadioAsync();
            // SetStateAsync returns its own access status, and only Allowed counts as success.
            // DeniedBySystem gets its own text, and every other denial uses Radio_AccessDenied.
            var status = await radio.SetStateAsync(on ? RadioState.On : RadioState.Off);
            return status == RadioAccessStatus.Allowed
                ? new BluetoothActionResult(true, on ? Strings.Radio_SwitchedOn : Strings.Radio_SwitchedOff)
                : new BluetoothActionResult(false, status == RadioAccessStatus.DeniedBySystem
                    ? Strings.Radio_DeniedBySystem : Strings.Radio_AccessDenied);
        }
        catch (Exception e) when (BluetoothInventory.IsWinRtFailure(e))
        {
            // Here the bare exception message is returned, without a template around it.
            return new BluetoothActionResult(false, e.Message);
        }
    }

    /// <summary>
    /// Runs an async UI action on the given context and returns a task that the pairing handler can
    /// await from its own thread. An exception from the action reaches that task, so the handler's
    /// await rethrows it and IsWinRtFailure decides whether it is swallowed.
    /// </summary>
    private static Task<T> OnUi<T>(SynchronizationContext ui, Func<Task<T>> action)
    {
        var done = new TaskCompletionSource<T>();
        // The posted lambda is async void, so it catches every exception itself and passes it to
        // the task instead of letting it escape on the UI context.
        ui.Post(async _ =>
        {
            try { done.SetResult(await action()); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    /// <summary>
    /// Several statuses share one text, such as ConnectionRejected and RejectedByHandler. Any
    /// status not listed falls back to the enum member's name.
    /// </summary>
    public static string PairingText(DevicePairingResultStatus status) => status switch
    {
        DevicePairingResultStatus.NotReadyToPair => Strings.Result_NotReady,
        DevicePairingResultStatus.ConnectionRejected or DevicePairingResultStatus.RejectedByHandler => Strings.Result_Rejected,
        DevicePairingResultStatus.AuthenticationTimeout => Strings.Result_Timeout,
        DevicePairingResultStatus.AuthenticationNotAllowed or DevicePairingResultStatus.AuthenticationFailure
            => Strings.Result_AuthenticationFailed,
        DevicePairingResultStatus.PairingCanceled => Strings.Result_Canceled,
        DevicePairingResultStatus.AccessDenied => Strings.Result_AccessDenied,
        DevicePairingResultStatus.OperationAlreadyInProgress => Strings.Result_InProgress,
        DevicePairingResultStatus.NoSupportedProfiles => Strings.Result_NoProfiles,
        DevicePairingResultStatus.TooManyConnections => Strings.Result_TooManyConnections,
        DevicePairingResultStatus.HardwareFailure => Strings.Result_HardwareFailure,
        _ => status.ToString(),
    };
}
