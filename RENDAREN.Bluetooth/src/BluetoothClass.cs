/*
 * Decodes Bluetooth identity numbers into localized display strings and broad BluetoothCategory
 * values, using two independent schemes. Classic devices carry a 24-bit Class of Device: Major,
 * Minor and ServiceBits pull its fields apart, and Compose packs them back. Describe and the int
 * overload of Category then interpret the major and minor pair. LE devices carry a 16-bit GATT
 * appearance instead, which DescribeAppearance and the ushort overload of Category split into
 * category and subcategory. Unlisted appearances fall back to BluetoothNumbers.AppearanceName,
 * unlisted classes give null or Unknown, and ProfileName maps a handful of 16-bit profile UUIDs,
 * returning null for the rest.
 */
namespace RENDAREN.Bluetooth;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Decoder for a Bluetooth Class of Device value (a family, a device, and its services).</summary>
public static class BluetoothClass
{
	/// <summary>
	/// The major class sits in bits 8 to 12. For example, 0x240404 shifted right by 8 is 0x2404,
	/// and masking with 0x1F leaves 4, which Describe reads as audio/video. The same value has
	/// service bits 18 and 21 set, which ServiceName names Rendering and Audio; bits 14, 15 and any
	/// bit outside 13 to 23 come back as "Bit n".
	/// </summary>
	public static int Major(uint cod) => (int)((cod >> 8) & 0x1F);

	/// <summary>
	/// The minor class is bits 2 to 7, and bits 0 and 1 are dropped. For 0x240404 this gives 1, so
	/// Describe returns Headset. For peripherals (major 5), the low four bits pick a specific
	/// device first, and only when they match none do bits 4 and 5 choose keyboard or mouse: minor
	/// 0x10 gives Keyboard, while 0x21 gives Joystick. Imaging (major 6) tests its flags from bit 5
	/// down, so minor 0x24 gives Printer.
	/// </summary>
	public static int Minor(uint cod) => (int)((cod >> 2) & 0x3F);

	/// <summary>
	/// Inverse of Major, Minor and ServiceBits. Bit 0 of services lands on bit 13, and services is
	/// not masked. Compose(4, 1, 0x120) yields 0x240000 | 0x400 | 0x4 = 0x240404, which round-trips
	/// the example above.
	/// </summary>
	public static uint Compose(int major, int minor, uint services = 0) =>
		(services << 13) | (uint)((major & 0x1F) << 8) | (uint)((minor & 0x3F) << 2);

	/// <summary>Set service bits (13 .. 23), independently of the major class.</summary>
	public static IEnumerable<int> ServiceBits(uint cod) => Enumerable.Range(13, 11)
		.Where(bit => (cod & (1u << bit)) != 0);

	/// <summary>Major device class, qualified by the minor one.</summary>
	public static string? Describe(int major, int minor) => major switch
	{
		1 => minor switch
		{
			1 => Strings.Class_Desktop,
			2 => Strings.Class_Server,
			3 => Strings.Class_Laptop,
			4 or 5 => Strings.Class_Handheld,
			6 => Strings.Class_Watch,
			7 => Strings.Class_Tablet,
			_ => Strings.Class_Computer
		},
		2 => minor switch
		{
			1 => Strings.Class_MobilePhone,
			2 => Strings.Class_CordlessPhone,
			3 => Strings.Class_Smartphone,
			4 or 5 => Strings.Class_Modem,
			_ => Strings.Class_Phone
		},
		3 => Strings.Class_Network,
		4 => minor switch
		{
			1 => Strings.Class_Headset,
			2 => Strings.Class_HandsFree,
			4 => Strings.Class_Microphone,
			5 => Strings.Class_Loudspeaker,
			6 => Strings.Class_Headphones,
			7 => Strings.Class_PortableAudio,
			8 => Strings.Class_CarAudio,
			9 => Strings.Class_SetTopBox,
			10 => Strings.Class_HiFi,
			12 or 13 => Strings.Class_Camera,
			14 => Strings.Class_Monitor,
			15 => Strings.Class_Television,
			16 => Strings.Class_VideoConferencing,
			18 => Strings.Class_GameConsole,
			_ => Strings.Class_AudioVideo
		},
		5 => (minor & 15) switch
		{
			1 => Strings.Class_Joystick,
			2 => Strings.Class_Gamepad,
			3 => Strings.Class_RemoteControl,
			4 => Strings.Class_Sensor,
			5 => Strings.Class_Digitizer,
			6 => Strings.Class_CardReader,
			7 => Strings.Class_Pen,
			8 => Strings.Class_Scanner,
			_ => ((minor >> 4) & 3) switch
			{
				1 => Strings.Class_Keyboard,
				2 => Strings.Class_Mouse,
				3 => Strings.Class_KeyboardMouse,
				_ => Strings.Class_Peripheral
			}
		},
		6 => (minor & 32) != 0 ? Strings.Class_Printer
			: (minor & 16) != 0 ? Strings.Class_Scanner
			: (minor & 8) != 0 ? Strings.Class_Camera
			: (minor & 4) != 0 ? Strings.Class_Display
			: Strings.Class_Imaging,
		7 => minor switch
		{
			1 => Strings.Class_Watch,
			5 => Strings.Class_Glasses,
			_ => Strings.Class_Wearable
		},
		8 => Strings.Class_Toy,
		9 => minor switch
		{
			1 => Strings.Class_BloodPressure,
			2 => Strings.Class_Thermometer,
			3 => Strings.Class_Scale,
			4 => Strings.Class_Glucose,
			5 => Strings.Class_PulseOximeter,
			6 => Strings.Class_HeartRate,
			_ => Strings.Class_Health
		},
		_ => null
	};

	/// <summary>Appearance of a LE device (its name may be generic, the GATT isn't).</summary>
	public static string? DescribeAppearance(ushort appearance)
	{
		// The top 10 bits form the category and the low 6 bits the subcategory. For example,
		// 0x03C1 gives category 15 and subcategory 1, which is Keyboard.
		int category = appearance >> 6, subcategory = appearance & 0x3F;
		// Special-cased categories are answered locally. Anything else, including subcategories of
		// 34 and 40 other than those listed, is handed to BluetoothNumbers.AppearanceName, whose
		// result is returned as is.
		return category switch
		{
			2 => subcategory switch
			{
				1 => Strings.Class_Desktop,
				3 => Strings.Class_Laptop,
				7 => Strings.Class_Tablet,
				_ => Strings.Class_Computer
			},
			15 => subcategory switch
			{
				1 => Strings.Class_Keyboard,
				2 => Strings.Class_Mouse,
				3 => Strings.Class_Joystick,
				4 => Strings.Class_Gamepad,
				5 => Strings.Class_Digitizer,
				6 => Strings.Class_CardReader,
				7 => Strings.Class_Pen,
				8 => Strings.Class_Scanner,
				9 => Strings.Class_Touchpad,
				10 => Strings.Class_RemoteControl,
				_ => Strings.Class_Peripheral
			},
			34 => subcategory == 1 ? Strings.Class_Microphone : BluetoothNumbers.AppearanceName(appearance),
			37 => subcategory switch
			{
				1 => Strings.Class_Earbuds,
				2 => Strings.Class_Headset,
				_ => Strings.Class_Headphones
			},
			40 => subcategory switch
			{
				1 => Strings.Class_Television,
				2 => Strings.Class_Monitor,
				_ => BluetoothNumbers.AppearanceName(appearance)
			},
			1 => Strings.Class_Phone,
			3 => Strings.Class_Watch,
			6 => Strings.Class_RemoteControl,
			7 => Strings.Class_Glasses,
			8 or 9 => Strings.Class_Tag,
			12 => Strings.Class_Thermometer,
			13 => Strings.Class_HeartRate,
			14 => Strings.Class_BloodPressure,
			16 or 52 => Strings.Class_Glucose,
			49 => Strings.Class_PulseOximeter,
			50 => Strings.Class_Scale,
			33 => Strings.Class_Loudspeaker,
			41 => Strings.Class_HearingAid,
			42 => Strings.Class_GameConsole,
			_ => BluetoothNumbers.AppearanceName(appearance)
		};
	}

	/// <summary>Service class bit of a Class of Device.</summary>
	public static string ServiceName(int bit) => bit switch
	{
		13 => Strings.Service_LimitedDiscoverable,
		16 => Strings.Service_Positioning,
		17 => Strings.Service_Networking,
		18 => Strings.Service_Rendering,
		19 => Strings.Service_Capturing,
		20 => Strings.Service_ObjectTransfer,
		21 => Strings.Service_Audio,
		22 => Strings.Service_Telephony,
		23 => Strings.Service_Information,
		_ => $"Bit {bit}"
	};

	/// <summary>Broad category of a device, from its Class of Device.</summary>
	public static BluetoothCategory Category(int major, int minor) => major switch
	{
		1 => minor == 6 ? BluetoothCategory.Watch : BluetoothCategory.Computer,
		2 => BluetoothCategory.Phone,
		3 => BluetoothCategory.Network,
		4 => minor switch
		{
			1 or 2 => BluetoothCategory.Headset,
			6 => BluetoothCategory.Headphones,
			5 or 7 or 10 => BluetoothCategory.Speaker,
			8 => BluetoothCategory.Car,
			14 or 15 => BluetoothCategory.Display,
			18 => BluetoothCategory.Gamepad,
			_ => BluetoothCategory.Audio
		},
		5 => (minor & 15) switch
		{
			1 or 2 => BluetoothCategory.Gamepad,
			4 => BluetoothCategory.Sensor,
			5 or 7 => BluetoothCategory.Pen,
			_ => ((minor >> 4) & 3) switch
			{
				1 or 3 => BluetoothCategory.Keyboard,
				2 => BluetoothCategory.Mouse,
				_ => BluetoothCategory.Input
			}
		},
		6 => BluetoothCategory.Imaging,
		7 => BluetoothCategory.Watch,
		8 => BluetoothCategory.Gamepad,
		9 => BluetoothCategory.Health,
		_ => BluetoothCategory.Unknown
	};

	/// <summary>Broad category of a LE device, from its appearance.</summary>
	public static BluetoothCategory Category(ushort appearance)
	{
		// The split is the same as in DescribeAppearance, but the buckets differ. Appearance
		// 0x0941 (category 37, subcategory 1) is described as Earbuds yet categorized as
		// Headphones, because only subcategory 2 maps to Headset.
		int category = appearance >> 6, subcategory = appearance & 0x3F;
		// There is no fallback lookup here, so any category not listed becomes Unknown. Passing a
		// ushort selects this overload rather than the major/minor one.
		return category switch
		{
			2 => subcategory == 6 ? BluetoothCategory.Watch : BluetoothCategory.Computer,
			15 => subcategory switch
			{
				1 => BluetoothCategory.Keyboard,
				2 or 9 => BluetoothCategory.Mouse,
				3 or 4 => BluetoothCategory.Gamepad,
				5 or 7 => BluetoothCategory.Pen,
				_ => BluetoothCategory.Input
			},
			37 => subcategory == 2 ? BluetoothCategory.Headset : BluetoothCategory.Headphones,
			1 => BluetoothCategory.Phone,
			3 => BluetoothCategory.Watch,
			5 or 40 => BluetoothCategory.Display,
			8 or 9 => BluetoothCategory.Tag,
			6 => BluetoothCategory.Input,
			10 or 33 => BluetoothCategory.Speaker,
			12 or 13 or 14 or 16 or 41 or 49 or 50 or 52 => BluetoothCategory.Health,
			42 => BluetoothCategory.Gamepad,
			17 or 18 or 21 => BluetoothCategory.Sensor,
			20 => BluetoothCategory.Network,
			34 => BluetoothCategory.Audio,
			35 => BluetoothCategory.Car,
			_ => BluetoothCategory.Unknown
		};
	}

	/// <summary>Display name of a short 16-bit profile UUID, if known.</summary>
	public static string? ProfileName(ushort uuid) => uuid switch
	{
		0x1101 => Strings.Profile_Serial,
		0x1103 => Strings.Profile_DialUp,
		0x1105 => Strings.Profile_ObjectPush,
		0x1106 => Strings.Profile_FileTransfer,
		0x1108 or 0x1112 => Strings.Profile_Headset,
		0x110A => Strings.Profile_AudioSource,
		0x110B => Strings.Profile_AudioSink,
		0x110C or 0x110E or 0x110F => Strings.Profile_RemoteControl,
		0x1115 or 0x1116 or 0x1117 => Strings.Profile_Network,
		0x111E or 0x111F => Strings.Profile_HandsFree,
		0x1124 => Strings.Profile_Input,
		0x112F => Strings.Profile_PhoneBook,
		0x1132 or 0x1133 or 0x1134 => Strings.Profile_Messages,
		0x1200 => Strings.Profile_DeviceId,
		_ => null
	};
}
