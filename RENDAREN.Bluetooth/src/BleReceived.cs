/*
 * Holds one received advertisement as an immutable record: the sender address and its type, signal
 * strength, the split sections, event kind flags and an optional transmit power.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.Advertisement;

namespace RENDAREN.Bluetooth;

public sealed record BleReceived(
	DateTime Time,
	ulong Address,
	BleAddressType AddressType,
	Int16 Rssi,
	IReadOnlyList<BleSection> Sections,
	Boolean ScanResponse,
	Boolean Connectable,
	Boolean Scannable,
	Boolean Directed,
	Boolean Extended,
	Int16? TxPower);
