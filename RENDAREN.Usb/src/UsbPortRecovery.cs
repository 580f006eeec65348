using Vanara.PInvoke;

namespace RENDAREN.Usb
{
	/// <summary>Readings the recovery code needs, so it can be tested
	/// without a device. Top-level: test fakes live inside test classes,
	/// and <c>MakeGenericMethod</c> cannot reach a nested type's
	/// interfaces.</summary>
	interface IUsbPortRecoveryBackend
	{
		bool IsAdministrator { get; }
		IUsbPortRecoverySession OpenHub(string instanceId);
	}

	/// <summary>One hub, open between the reads that find what it is plugged in
	/// and the cycles that restore it.</summary>
	interface IUsbPortRecoverySession : System.IDisposable
	{
		int? PortCount { get; }
		UsbConnectionStatus? ReadStatus(int port);
		uint Cycle(int port);
	}
}
