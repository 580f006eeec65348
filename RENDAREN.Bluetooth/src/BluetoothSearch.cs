/*
 * Wraps a DeviceWatcher over association endpoints matching two protocol IDs, keeping each
 * DeviceInformation by id so that later Updated events can be applied to it. Added and updated
 * entries are converted through BluetoothInventory.FromEndpoint and raised as Changed. Removals
 * pass on only the id, and Stopped is forwarded. The dictionary is touched only under its lock,
 * while events are raised outside it.
 */
namespace RENDAREN.Bluetooth;

using System;
using System.Collections.Generic;
using Windows.Devices.Enumeration;

/// <summary>Watches nearby Bluetooth devices.</summary>
public sealed class BluetoothSearch : IDisposable
{
	private readonly DeviceWatcher watcher;
	private readonly Dictionary<string, DeviceInformation> found = new();

	public event Action<BluetoothDeviceEntry>? Changed;
	public event Action<string>? Removed;
	public event Action? Stopped;

	public BluetoothSearch()
	{
		watcher = DeviceInformation.CreateWatcher(
			"System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" OR System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\"",
			BluetoothInventory.EndpointProperties,
			DeviceInformationKind.AssociationEndpoint);
		watcher.Added += (_, info) =>
		{
			lock (found) found[info.Id] = info;
			Raise(info);
		};
		watcher.Updated += (_, update) =>
		{
			DeviceInformation? info;
			// An update whose id was never added, or has since been removed, is ignored and raises
			// nothing.
			lock (found)
				if (found.TryGetValue(update.Id, out info)) info.Update(update);
			if (info != null) Raise(info);
		};
		watcher.Removed += (_, update) =>
		{
			lock (found) found.Remove(update.Id);
			Removed?.Invoke(update.Id);
		};
		watcher.Stopped += (_, _) => Stopped?.Invoke();
	}

	/// <summary>
	/// Marks the entry as coming from a live search rather than an inventory read.
	/// </summary>
	private void Raise(DeviceInformation info) => Changed?.Invoke(
		BluetoothInventory.FromEndpoint(info.Id, info.Name, info.Properties, search: true));

	public bool Running => watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted;

	public void Start()
	{
		// Start only from states where the watcher can be started. Calls while it is Started,
		// EnumerationCompleted or Stopping do nothing.
		if (watcher.Status is DeviceWatcherStatus.Created or DeviceWatcherStatus.Stopped or DeviceWatcherStatus.Aborted)
			watcher.Start();
	}

	public void Stop()
	{
		if (Running) watcher.Stop();
	}

	/// <summary>
	/// Dispose only stops the watcher. Subscribed handlers and the collected entries remain, and
	/// Start can run it again.
	/// </summary>
	public void Dispose() => Stop();
}
