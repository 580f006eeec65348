/*
 * Decodes a Bluetooth LE advertising payload into a flat model of names, service UUIDs, raw
 * manufacturer and service data, and values read from known beacon and sensor formats. Split cuts
 * the raw bytes into length-prefixed sections, and Parse feeds each section's bytes through Add,
 * which dispatches on the AD type. Add hands service and manufacturer data to decoders for
 * Eddystone, BTHome, iBeacon and Apple and Microsoft vendor payloads. All decoders write into the
 * same instance, so a later section can overwrite scalar values set by an earlier one, while list
 * members accumulate. ShortUuid and ServiceText are standalone helpers for UUID display.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RENDAREN.Bluetooth;

public sealed class BleAdvertisement
{
	/// <summary>
	/// A UUID whose last twelve bytes match this base is reported by its first four bytes alone.
	/// </summary>
	private static readonly Guid BaseUuid = new("00000000-0000-1000-8000-00805f9b34fb");

	public String? Name { get; private set; }

	public Byte? Flags { get; private set; }

	public SByte? TxPower { get; private set; }

	public UInt16? Appearance { get; private set; }

	public UInt32? ClassOfDevice { get; private set; }

	public List<String> ServiceUuids { get; } = new();

	public List<BleManufacturerData> ManufacturerData { get; } = new();

	public List<BleServiceData> ServiceData { get; } = new();

	public Int32? Battery { get; private set; }

	public String? BatterySource { get; private set; }

	public Double? Temperature { get; private set; }

	public Double? Humidity { get; private set; }

	public Double? Pressure { get; private set; }

	public Double? Illuminance { get; private set; }

	public Int32? Co2 { get; private set; }

	public Double? Voltage { get; private set; }

	public SByte? MeasuredPowerAt1m { get; private set; }

	public SByte? TxPowerAt0m { get; private set; }

	public List<String> BeaconFormats { get; } = new();

	public String? BeaconId { get; private set; }

	public String? Url { get; private set; }

	public UInt32? BeaconAdvertisements { get; private set; }

	public TimeSpan? BeaconUptime { get; private set; }

	public BluetoothCategory? CategoryHint { get; private set; }

	public List<String> Protocols { get; } = new();

	// Bit 0x01 means limited discoverable and 0x02 means general discoverable.
	public Boolean LeLimitedDiscoverable => ((this.Flags ?? 0) & 0x01) != 0;

	public Boolean LeGeneralDiscoverable => ((this.Flags ?? 0) & 0x02) != 0;

	/// <summary>
	/// A set bit 0x04 means BR/EDR is not supported. With Flags null the lifted comparison null ==
	/// 0 is false, so an advertisement without a Flags section reads as not supported.
	/// </summary>
	public Boolean ClassicSupported => (this.Flags & 0x04) == 0;

	private const UInt16 Apple = 0x004C;

	private const UInt16 Microsoft = 0x0006;

	public static BleAdvertisement Parse(IEnumerable<BleSection> sections)
	{
		var advertisement = new BleAdvertisement();

		foreach (var section in sections)
		{
			Byte[] data;
			try
			{
				// A section whose Bytes call throws FormatException is skipped. The rest are
				// applied in order, so later sections win wherever Add overwrites a value.
				data = section.Bytes();
			}
			catch (FormatException)
			{
				continue;
			}

			advertisement.Add(section.Type, data);
		}

		return advertisement;
	}

	public static IReadOnlyList<BleSection> Split(ReadOnlySpan<Byte> payload)
	{
		var sections = new List<BleSection>();
		var offset = 0;

		while (offset < payload.Length)
		{
			// Each AD structure is a length byte that counts the type byte plus the data. A zero
			// length ends the scan, as does a length that runs past the payload, so trailing
			// padding and a truncated structure are dropped. Example: 02 01 06 gives type 0x01
			// with data 06 and moves offset to 3.
			var length = (Int32)payload[offset];
			if (length is 0 || offset + 1 + length > payload.Length)
				break;

			sections.Add(BleSection.Of(payload[offset + 1], payload.Slice(offset + 2, length - 1)));
			offset += 1 + length;
		}

		return sections;
	}

	private void Add(Byte type, Byte[] data)
	{
		// Types not listed are ignored. Sections too short for their type return without effect.
		// UUID lists read as many whole entries as fit, so a trailing partial UUID is dropped.
		switch ((BluetoothAd)type)
		{
			case BluetoothAd.Flags:
				if (data.Length < 1) return;
				this.Flags = data[0];
				break;
			case BluetoothAd.Uuid16Incomplete or BluetoothAd.Uuid16Complete:
				for (var i = 0; i + 1 < data.Length; i += 2)
					this.AddService(Uuid16(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i))));
				break;
			case BluetoothAd.Uuid32Incomplete or BluetoothAd.Uuid32Complete:
				for (var i = 0; i + 3 < data.Length; i += 4)
					this.AddService(BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i)).ToString("X8"));
				break;
			case BluetoothAd.Uuid128Incomplete or BluetoothAd.Uuid128Complete:
				for (var i = 0; i + 15 < data.Length; i += 16)
					this.AddService(Uuid128(data.AsSpan(i, 16)));
				break;
			case BluetoothAd.ShortenedLocalName:
				// A shortened name only fills an empty Name, while a complete name always replaces
				// it, so the complete name wins in either order.
				if (this.Name is not null) return;
				this.Name = Text(data);
				break;
			case BluetoothAd.CompleteLocalName:
				this.Name = Text(data);
				break;
			case BluetoothAd.TxPowerLevel:
				if (data.Length < 1) return;
				this.TxPower = (SByte)data[0];
				break;
			case BluetoothAd.ClassOfDevice:
				if (data.Length < 3) return;
				this.ClassOfDevice = (UInt32)data[0] | (UInt32)data[1] << 8 | (UInt32)data[2] << 16;
				break;
			case BluetoothAd.ServiceData16:
				if (data.Length < 2) return;
				this.AddServiceData(
					Uuid16(BinaryPrimitives.ReadUInt16LittleEndian(data)),
					data.AsSpan(2));
				break;
			case BluetoothAd.ServiceData32:
				if (data.Length < 4) return;
				this.AddServiceData(BinaryPrimitives.ReadUInt32LittleEndian(data).ToString("X8"), data.AsSpan(4));
				break;
			case BluetoothAd.ServiceData128:
				if (data.Length < 16) return;
				this.AddServiceData(Uuid128(data.AsSpan(0, 16)), data.AsSpan(16));
				break;
			case BluetoothAd.ManufacturerData:
				if (data.Length >= 2)
					this.AddManufacturer(BinaryPrimitives.ReadUInt16LittleEndian(data), data.AsSpan(2));
				break;
			case BluetoothAd.Appearance:
				if (data.Length < 2) return;
				this.Appearance = BinaryPrimitives.ReadUInt16LittleEndian(data);
				break;
			case BluetoothAd.Uri:
				// The first byte is skipped and the rest is read as text. Only the first URI
				// section is kept, though an Eddystone-URL frame decoded later still overwrites
				// Url.
				if (data.Length < 1 || this.Url is not null) return;
				this.Url = Text(data.AsSpan(1));
				break;
		}
	}

	private void AddService(String uuid)
	{
		if (!this.ServiceUuids.Contains(uuid))
			this.ServiceUuids.Add(uuid);
	}

	private void AddServiceData(String uuid, ReadOnlySpan<Byte> data)
	{
		// Raw data is recorded for every UUID before any UUID-specific decoding. A 128-bit UUID
		// built on the base UUID arrives here already shortened by Uuid128, so it matches the
		// four-digit cases too.
		this.ServiceData.Add(new BleServiceData(uuid, Convert.ToHexString(data)));

		switch (uuid)
		{
			case "180F":
				// The Battery Service value is used only when it is a percentage from 0 to 100.
				if (data.Length < 1 || data[0] > 100) return;
				this.SetBattery(data[0], "Battery Service");
				break;

			case "FEAA":
				this.Eddystone(data);
				break;

			case "FCD2":
				this.BtHome(data);
				break;

			case "FE2C":
				this.AddProtocol("Google Fast Pair");
				break;

			case "FD6F":
				this.AddProtocol(Strings.Protocol_ExposureNotification);
				break;
		}
	}

	private void AddManufacturer(UInt16 company, ReadOnlySpan<Byte> data)
	{
		this.ManufacturerData.Add(new BleManufacturerData(company, Convert.ToHexString(data)));

		// The bytes 0x02 0x15 mark the iBeacon subtype and its 21-byte body, so at least 23 bytes
		// are needed. Major and minor are big-endian, unlike the rest of the advertisement.
		if (company == Apple && data.Length >= 23 && data[0] == 0x02 && data[1] == 0x15)
		{
			// iBeacon: 16 uuid, 2 major, 2 minor, 1 calibrated at 1 m.
			this.BeaconFormats.Add("iBeacon");
			this.BeaconId = $"{BigEndianGuid(data.Slice(2, 16))} / "
				+ $"{BinaryPrimitives.ReadUInt16BigEndian(data.Slice(18))} / "
				+ $"{BinaryPrimitives.ReadUInt16BigEndian(data.Slice(20))}";
			this.MeasuredPowerAt1m = (SByte)data[22];
			this.CategoryHint ??= BluetoothCategory.Tag;
			return;
		}

		if (company == Apple && data.Length >= 1)
		{
			// Any Apple payload that is not an iBeacon is named by its first byte, and unknown
			// types are grouped as Continuity. CategoryHint uses ??= throughout, so the first hint
			// set in an advertisement is kept.
			this.AddProtocol(data[0] switch
			{
				0x05 => "Apple AirDrop",
				0x07 => "Apple " + Strings.Protocol_AppleAudio,
				0x09 => "Apple AirPlay",
				0x0C => "Apple Handoff",
				0x0F or 0x10 => "Apple " + Strings.Protocol_AppleNearby,
				0x12 => "Apple " + Strings.Protocol_AppleFindMy,
				_ => "Apple Continuity",
			});

			// 0x12 is Find My.
			if (data[0] == 0x12)
				this.CategoryHint ??= BluetoothCategory.Tag;
			if (data[0] == 0x07)
				this.CategoryHint ??= BluetoothCategory.Headphones;
			return;
		}

		if (company == Microsoft && data.Length >= 1)
		{
			if (data[0] == 0x03)
				this.AddProtocol(Strings.Protocol_SwiftPair);
			else if (data[0] == 0x01)
			{
				this.AddProtocol(Strings.Protocol_Cdp);
				this.CategoryHint ??= BluetoothCategory.Computer;
			}
		}
	}

	private void Eddystone(ReadOnlySpan<Byte> data)
	{
		// The data starts at the frame type byte, because AddServiceData has already stripped the
		// UUID.
		if (data.Length < 2) return;
		this.CategoryHint ??= BluetoothCategory.Tag;

		switch (data[0])
		{
			case 0x00 when data.Length >= 18:
				this.BeaconFormats.Add("Eddystone-UID");
				// Byte 1 is the transmit power at 0 m, followed by a 10-byte namespace and a
				// 6-byte instance, both shown as hex.
				this.TxPowerAt0m = (SByte)data[1];
				this.BeaconId = $"{Convert.ToHexString(data.Slice(2, 10))} / {Convert.ToHexString(data.Slice(12, 6))}";
				break;

			case 0x10 when data.Length >= 3:
				this.BeaconFormats.Add("Eddystone-URL");
				this.TxPowerAt0m = (SByte)data[1];
				this.Url = EddystoneUrl(data.Slice(2));
				break;

			case 0x20 when data.Length >= 14 && data[1] == 0:
				this.BeaconFormats.Add("Eddystone-TLM");
				// TLM values are big-endian. A voltage of 0 means no voltage is reported.
				var mv = BinaryPrimitives.ReadUInt16BigEndian(data.Slice(2));
				if (mv > 0) this.Voltage = mv / 1000.0;

				var temp = BinaryPrimitives.ReadInt16BigEndian(data.Slice(4));
				// Temperature is signed 8.8 fixed point, with 0x8000 marking no reading. Example:
				// 0x1680 gives 5760 / 256 = 22.5.
				if (temp != unchecked((Int16)0x8000)) this.Temperature = temp / 256.0;

				this.BeaconAdvertisements = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(6));
				// Uptime counts tenths of a second, so 36000 becomes one hour.
				this.BeaconUptime = TimeSpan.FromSeconds(BinaryPrimitives.ReadUInt32BigEndian(data.Slice(10)) / 10.0);
				break;

			case 0x30:
				this.BeaconFormats.Add("Eddystone-EID");
				break;
		}
	}

	private static String? EddystoneUrl(ReadOnlySpan<Byte> data)
	{
		// Eddystone-URL compresses the scheme and common suffixes into one byte each.
		String[] schemes = { "http://www.", "https://www.", "http://", "https://" };
		String[] suffixes =
		{
			".com/", ".org/", ".edu/", ".net/", ".info/", ".biz/", ".gov/",
			".com", ".org", ".edu", ".net", ".info", ".biz", ".gov",
		};

		// A scheme byte outside 0 to 3 gives null.
		if (data.Length < 1 || data[0] >= schemes.Length)
			return null;

		var url = new StringBuilder(schemes[data[0]]);
		for (var i = 1; i < data.Length; i++)
		{
			var b = data[i];
			if (b < suffixes.Length)
				url.Append(suffixes[b]);
			else if (b > 0x20 && b < 0x7F)
				url.Append((Char)b);
		}

		return url.ToString();
	}

	private void BtHome(ReadOnlySpan<Byte> data)
	{
		// The device info byte must carry version 2 in its top three bits.
		if (data.Length < 1 || (data[0] >> 5) != 2)
			return;

		this.BeaconFormats.Add("BTHome");
		this.CategoryHint ??= BluetoothCategory.Sensor;

		// A set bit 0 means an encrypted payload: the format is still recorded, but its objects
		// are not read.
		if ((data[0] & 1) != 0) return;

		var offset = 1;
		while (offset < data.Length)
		{
			var type = data[offset++];
			// Each object is an ID byte followed by a fixed-size value. An unknown ID stops
			// parsing, because its size, and so the offset of the next object, is unknown. IDs
			// with a known size but no case below are stepped over.
			var size = type switch
			{
				0x00 or 0x01 or 0x09 or 0x0F or 0x10 or 0x11 or 0x2E or 0x2F => 1,
				0x02 or 0x03 or 0x06 or 0x07 or 0x08 or 0x0C or 0x0D or 0x0E or 0x12 or 0x13 or 0x14 or 0x45 => 2,
				0x04 or 0x05 or 0x0A or 0x0B => 3,
				_ => -1,
			};
			if (size < 0 || offset + size > data.Length)
				return;

			var value = data.Slice(offset, size);
			offset += size;

			switch (type)
			{
				case 0x01:
					this.SetBattery(value[0], "BTHome");
					break;
				case 0x02:
					// Values are little-endian scaled integers. Example: 0xCA 0x09 is 2506, which
					// gives 25.06.
					this.Temperature = BinaryPrimitives.ReadInt16LittleEndian(value) / 100.0;
					break;
				case 0x45:
					this.Temperature = BinaryPrimitives.ReadInt16LittleEndian(value) / 10.0;
					break;
				case 0x03:
					this.Humidity = BinaryPrimitives.ReadUInt16LittleEndian(value) / 100.0;
					break;
				case 0x2E:
					this.Humidity = value[0];
					break;
				case 0x04:
					// UInt24 reads three little-endian bytes, so 01 02 03 gives 0x030201 before
					// the scaling.
					this.Pressure = UInt24(value) / 100.0;
					break;
				case 0x05:
					this.Illuminance = UInt24(value) / 100.0;
					break;
				case 0x0C:
					this.Voltage = BinaryPrimitives.ReadUInt16LittleEndian(value) / 1000.0;
					break;
				case 0x12:
					this.Co2 = BinaryPrimitives.ReadUInt16LittleEndian(value);
					break;
			}
		}
	}

	private void SetBattery(Int32 percent, String source)
	{
		// Values above 100 are rejected. A later valid reading replaces an earlier one together
		// with its source.
		if (percent > 100) return;
		this.Battery = percent;
		this.BatterySource = source;
	}

	private void AddProtocol(String name)
	{
		if (!this.Protocols.Contains(name))
			this.Protocols.Add(name);
	}

	/// <summary>
	/// The short form of a UUID that is built on the Bluetooth base UUID. Null when the UUID is
	/// not built on it.
	/// </summary>
	public static String? ShortUuid(Guid uuid)
	{
		// Both UUIDs are written big-endian, so bytes 4 to 15 can be compared directly with the
		// base.
		Span<Byte> full = stackalloc Byte[16], baseBytes = stackalloc Byte[16];
		uuid.TryWriteBytes(full, bigEndian: true, out _);
		BaseUuid.TryWriteBytes(baseBytes, bigEndian: true, out _);

		if (!full[4..].SequenceEqual(baseBytes[4..]))
			return null;

		// The first four bytes hold the short value. Example: 0000180F-0000-1000-8000-00805f9b34fb
		// gives "180F", while a value above 0xFFFF keeps eight digits.
		var shortValue = BinaryPrimitives.ReadUInt32BigEndian(full);
		return shortValue <= UInt16.MaxValue ? shortValue.ToString("X4") : shortValue.ToString("X8");
	}

	/// <summary>
	/// A service UUID with its name where one is known, for the advertisement display. An
	/// unrecognised UUID comes back unchanged rather than as an empty string.
	/// </summary>
	public static String ServiceText(String uuid)
	{
		// Only four-digit hex strings are looked up, and the first name found in the two tables is
		// used, so "180F" becomes "180F (name)". Eight-digit and full UUIDs are returned as they
		// are.
		if (uuid.Length is 4 && UInt16.TryParse(uuid, NumberStyles.HexNumber, null, out var value)
			&& (BluetoothNumbers.ServiceName(value) ?? BluetoothClass.ProfileName(value)) is { } name)
			return uuid + " (" + name + ")";

		return uuid;
	}

	// net48 has no Guid(span, bigEndian:): the first three fields are swapped to the little-endian layout.
	private static Guid BigEndianGuid(ReadOnlySpan<Byte> bytes)
	{
		var b = bytes.Slice(0, 16).ToArray();
		Array.Reverse(b, 0, 4);
		Array.Reverse(b, 4, 2);
		Array.Reverse(b, 6, 2);
		return new Guid(b);
	}

	private static Int32 UInt24(ReadOnlySpan<Byte> value) => (Int32)(value[0] | (Int32)value[1] << 8 | (Int32)value[2] << 16);

	private static String Uuid16(UInt16 uuid) => uuid.ToString("X4");

	private static String Uuid128(ReadOnlySpan<Byte> littleEndian)
	{
		Span<Byte> bigEndian = stackalloc Byte[16];
		// Advertisements carry 128-bit UUIDs with all 16 bytes reversed, so reversing them gives
		// the big-endian order that BigEndianGuid expects.
		littleEndian.CopyTo(bigEndian);
		bigEndian.Reverse();
		var guid = BigEndianGuid(bigEndian);

		// A 128-bit UUID which spells out BaseUuid in its last twelve bytes is the same service as
		// its short form.
		return ShortUuid(guid) is { } shortUuid ? shortUuid : guid.ToString();
	}

	private static String Text(ReadOnlySpan<Byte> data)
	{
		// Names are UTF-8 in practice and advertisements are padded with NULs.
		return Encoding.UTF8.GetString(data).TrimEnd('\0').Trim();
	}
}
