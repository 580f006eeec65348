using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Machine;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.Firmware.Windows;

namespace RENDAREN.Firmware;

/// <summary>Bridges an offline export's HII descriptions into the bundled OEM
/// provider mapping, so captured WMI/OEM-only reads can be restored.</summary>
internal static class OemSetupMapping {
	/// <summary>The OEM broker backend for <paramref name="exportPath"/>, or
	/// <c>null</c> when the capture cannot be mapped (a different system's image,
	/// or no recognized OEM provider). <paramref name="provider"/> is resolved by the
	/// caller (a live WMI service, or a test fake).</summary>
	public static IHiiBufferBackend? Create(string exportPath, IHiiNameValueBackend provider, IReadOnlyList<OemWmiInterface>? providers = null) {
		try {
			var origin = OfflineImageOrigin.TryRead(Path.GetDirectoryName(Path.GetFullPath(exportPath)));
			if (origin != null && !OfflineImageOrigin.MatchesInstalled(origin.FirmwareVersion, InstalledBiosVersion()))
				return null;
			var forms = MachineSnapshotLoader.ReadDefinitions(exportPath);
			providers ??= OemWmiDiscovery.Discover(null, default);
			var mappings = OemSetupMatcher.Match(
					[.. forms.Select(x => (x.FormSet, (IFirmwareSetupQuestionValueSource)x.Values))], providers)
				.Matches.Where(x => x.StoreKind == FirmwareSetupVarStoreKind.Classic).Select(x => new HiiBufferProviderMapping {
					FormSetGuid = x.FormSetGuid, StoreGuid = x.StoreGuid, VarStoreId = x.VarStoreId,
					Offset = x.Offset, Width = x.Width, BitOffset = x.BitOffset, BitWidth = x.BitWidth,
					QuestionId = x.QuestionId, ProviderKey = x.ProviderKey,
					Options = [.. x.Options.Select(o => new HiiBufferProviderOption(o.Value, o.ProviderValue))],
				}).ToArray();
			return mappings.Length == 0 ? null : new MappedHiiBufferBackend(provider, mappings);
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException) {
			return null;
		}
	}

	/// <summary>The installed firmware version string, or <c>null</c> when it
	/// cannot be read.</summary>
	private static string? InstalledBiosVersion() {
		if (!OperatingSystem.IsWindows())
			return null;
		using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
		return key?.GetValue("BIOSVersion") as string;
	}
}
