namespace RENDAREN.Usb
{
	public enum UsbConnectionStatus
	{
		NoDevice,
		Connected,
		FailedEnumeration,
		GeneralFailure,
		Overcurrent,
		NotEnoughPower,
		NotEnoughBandwidth,
		HubNestedTooDeeply,
		InLegacyHub,
		Enumerating,
		Reset,
		Success = Connected,
		ErrorNotConnected = NoDevice,
	}

	public enum AltModeState
	{
		/// <summary>The host could not determine the state.</summary>
		Error,

		/// <summary>Driver discovered but host had not queried the device
		/// (typically because no device of usable class is connected).</summary>
		NotAttempted,

		/// <summary>Driver discovered and queried at least once; mode was not
		/// configured.</summary>
		Failed,

		/// <summary>Driver discovered and the device entered an alternate mode.</summary>
		Active,
	}

	/// <summary>
	/// The kind of entry a tree contains.
	/// </summary>
	public enum UsbNodeKind
	{
		Controller,
		RootHub,
		Hub,
		Device,
		Function,
		FreePort,
		InternalDevice,
		MultiTransDevice,
		PhysicalPort,
		HostController = Controller,
	}

	internal enum DeviceKind
	{
		Controller,
		Hub,
		Keyboard,
		Mouse,
		Input,
		Storage,
		Phone,
		Camera,
		Audio,
		Network,
		Bluetooth,
		Serial,
		Printer,
		SmartCard,
		Fingerprint,
		Touch,
		Generic,
	}

	public enum FindingConfidence
	{
		Reported,
		Derived,
		Inferred,
	}

	public enum FindingLevel
	{
		Info,
		Notice,
		Problem,
	}
}
