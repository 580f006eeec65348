using System.IO;

namespace RENDAREN.Boot;

/// <summary>
/// The places a new boot entry can point: Windows volumes and the boot configuration stores found on mounted volumes.
/// </summary>
internal static class BootTargets
{
	/// <summary>Mounted Windows volumes, each with the title of an existing loader entry that already boots it.</summary>
	public static IReadOnlyList<WindowsVolume> WindowsVolumes(BcdSnapshot snapshot)
	{
		var found = new List<WindowsVolume>();
		foreach (var (device, root) in WmiBcdStore.DosVolumes())
		{
			try
			{
				var winload = root + @"\Windows\System32\winload." + (snapshot.Uefi ? "efi" : "exe");
				if (!File.Exists(winload)) continue;

				string? version = FileVersion(root + @"\Windows\System32\ntoskrnl.exe");
				BcdEntry? existing = snapshot.Entries.FirstOrDefault(e =>
					e.Kind == BcdObjectKind.OsLoader
					&& snapshot.Effective(e, BcdElements.WinPe) is not BcdBoolean { Value: true }
					&& BcdFormat.PartitionOf(e[BcdElements.OsDevice] as BcdDevice) is { } partition
					&& string.Equals(partition, device, StringComparison.OrdinalIgnoreCase)
					&& e[BcdElements.OsDevice] is BcdDevice { DeviceType: BcdDeviceType.Partition, Vhd: false });

				found.Add(new WindowsVolume(device, root, version, existing is null ? null : BcdTypes.Title(existing)));
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
		return found;
	}

	/// <summary>
	/// Database stores on every walkable volume, both the EFI and the legacy location.
	/// </summary>
	public static IReadOnlyList<StoreLocation> FindStores(string? systemPartition)
	{
		var volumes = WmiBcdStore.DosVolumes().ToDictionary(v => v.DevicePath, v => (string?)v.DriveLetter, StringComparer.OrdinalIgnoreCase);
		var stores = new List<StoreLocation>();

		foreach (var (device, root) in WmiBcdStore.VolumeRoots())
		{
			foreach (var (file, isEfi) in new (string File, bool Efi)[] { (@"EFI\Microsoft\Boot\BCD", true), (@"Boot\BCD", false) })
			{
				try
				{
					if (File.Exists(root + file))
						stores.Add(new StoreLocation(device, root + file, @"\" + file, volumes.GetValueOrDefault(device), isEfi,
							string.Equals(device, systemPartition, StringComparison.OrdinalIgnoreCase)));
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			}
		}

		return stores.OrderBy(s => s.IsSystem).ThenBy(s => s.Letter ?? "~").ThenBy(s => s.Device, StringComparer.OrdinalIgnoreCase).ToList();
	}

	/// <summary>File version from the resources, as major.minor.build.</summary>
	public static string? FileVersion(string path)
	{
		if (!File.Exists(path)) return null;
		byte[] file = File.ReadAllBytes(path);

		// VS_FIXEDFILEINFO: 0xFEEF04BD, then its structure version, then the file version's high and low halves
		int at = file.AsSpan().IndexOf(new byte[] { 0xBD, 0x04, 0xEF, 0xFE });
		if (at < 0 || at + 16 > file.Length) return null;

		uint versionHigh = BitConverter.ToUInt32(file, at + 8);
		uint versionLow = BitConverter.ToUInt32(file, at + 12);
		return $"{versionHigh >> 16}.{versionHigh & 0xFFFF}.{versionLow >> 16}";
	}

	/// <summary>Other loaders already on the EFI partition, for when they are the thing being chainloaded.</summary>
	public static IReadOnlyList<string> EfiFiles(BcdSnapshot snapshot)
	{
		string? partition = snapshot.SystemPartition;
		if (partition is null) return Array.Empty<string>();

		string root = @"\\?\GLOBALROOT" + partition;
		try
		{
			return Directory.EnumerateFiles(root + @"\EFI", "*.efi", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 3, IgnoreInaccessible = true })
				.Select(f => f[root.Length..])
				.Where(f => !f.StartsWith(@"\EFI\Microsoft\", StringComparison.OrdinalIgnoreCase))
				.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
				.Take(50)
				.ToList();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return Array.Empty<string>();
		}
	}
}
