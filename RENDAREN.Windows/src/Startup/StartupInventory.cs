using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace RENDAREN.Windows.Startup;

/// <summary>Reads the active logon locations.</summary>
public static class StartupInventory
{
	/// <summary>Reads every exposed location. Disabled items are elements of the same list.</summary>
	/// <remarks>
	/// Run key values are NOT expanded: <c>%username%</c> and <c>%ProgramFiles%</c> stay verbatim.
	/// </remarks>
	public static IReadOnlyList<StartupEntry> Read(StartupLocations? locations = null, bool withSignatures = true, ICollection<string>? warnings = null)
	{
		locations ??= StartupLocations.System;
		var result = new List<StartupEntry>();

		foreach (var source in StartupSource.All)
		{
			// No 32-bit view (a 32-bit system, or Mono's registry): Run32 would read the Run key again.
			if (source.Kind == StartupSourceKind.Run32 && (!Environment.Is64BitOperatingSystem
				|| locations.RunKey(source) == locations.RunKey(new StartupSource(source.Scope, StartupSourceKind.Run))))
			{
				continue;
			}

			var approvals = ReadApprovals(locations, source);

			var items = source.Kind == StartupSourceKind.StartupFolder
				? ReadFolder(locations, source) : ReadRunKey(locations, source);
			foreach (var (name, displayName, command, file) in items)
			{
				approvals.TryGetValue(name, out var approval);
				approvals.Remove(name);
				var exists = file != null && File.Exists(file);
				var signature = withSignatures && exists ? FileSignature.Inspect(file!) : default;
				result.Add(new StartupEntry(source, name, displayName, command, file, exists,
					StartupApproval.IsDisabled(approval) ? StartupState.Disabled : StartupState.Enabled,
					StartupApproval.DisabledAt(approval), signature.Publisher, signature.State)
				{
					Location = locations.LocationOf(source, name),
					SignatureError = signature.Error,
					HasCertificate = signature.HasCertificate
				});
			}

			foreach (var (name, approval) in approvals)
			{
				result.Add(new StartupEntry(source, name, DisplayNameOf(source, name), "", null, false,
					StartupState.ApprovalWithoutItem, StartupApproval.DisabledAt(approval),
					null, SignatureState.Unknown)
				{
					Location = locations.LocationOf(source, name)
				});
			}
		}

		try
		{
			result.AddRange(PackagedStartup.Read(locations, withSignatures, warnings));
		}
		catch (Exception ex) when (ex is COMException or UnauthorizedAccessException or IOException)
		{
			// The classic inventory remains usable when the package manager or its database is unavailable.
			warnings?.Add(ex.Message);
		}

		return result;
	}

	/// <summary>The item to which the key from the history still belongs now; everything else was removed or has moved.</summary>
	public static StartupEntry? Find(string key, StartupLocations? locations = null)
	{
		if (!StartupEntry.TryParseKey(key, out _, out _))
		{
			return null;
		}
		return Read(locations, withSignatures: false).FirstOrDefault(e => e.Key == key);
	}

	private static Dictionary<string, byte[]> ReadApprovals(StartupLocations locations, StartupSource source)
	{
		var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
		var (root, path) = locations.ApprovalKey(source);
		using var key = root.OpenSubKey(path);
		if (key == null)
		{
			return result;
		}

		foreach (var name in key.GetValueNames())
		{
			if (name.Length > 0 && key.GetValue(name) is byte[] data)
			{
				result[name] = data;
			}
		}
		return result;
	}

	private static IEnumerable<(string Name, string DisplayName, string Command, string? File)> ReadRunKey(StartupLocations locations, StartupSource source)
	{
		// The display name equals the value name.
		var location = locations.RunKey(source);
		if (location == null)
		{
			yield break;
		}

		using var key = location.Value.Hive.OpenSubKey(location.Value.Path);
		if (key == null)
		{
			yield break;
		}

		foreach (var name in key.GetValueNames())
		{
			if (name.Length == 0)
			{
				continue;
			}
			// DoNotExpandEnvironmentNames: the value stays verbatim.
			var command = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString() ?? "";
			yield return (name, name, command, StartupCommand.TargetOf(command));
		}
	}

	private static IEnumerable<(string Name, string DisplayName, string Command, string? File)> ReadFolder(StartupLocations locations, StartupSource source)
	{
		var folder = locations.Folder(source.Scope);
		if (!Directory.Exists(folder))
		{
			yield break;
		}

		foreach (var path in Directory.EnumerateFiles(folder))
		{
			var attributes = File.GetAttributes(path);
			if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
			{
				continue;
			}

			var name = Path.GetFileName(path);
			if (string.Equals(Path.GetExtension(path), ".lnk", StringComparison.OrdinalIgnoreCase))
			{
				var link = StartupCommand.ReadShortcut(path);
				var command = link != null
					? Quote(link.Value.Target) + (link.Value.Arguments.Length > 0 ? " " + link.Value.Arguments : "")
					: path;
				yield return (name, DisplayNameOf(source, name), command, link?.Target is { Length: >0 } target ? target : null);
			}
			else
			{
				yield return (name, DisplayNameOf(source, name), Quote(path), path);
			}
		}
	}

	private static string DisplayNameOf(StartupSource source, string name)
	{
		// A shortcut in a startup folder is shown without its .lnk extension.
		return source.Kind == StartupSourceKind.StartupFolder && string.Equals(Path.GetExtension(name), ".lnk", StringComparison.OrdinalIgnoreCase)
			? Path.GetFileNameWithoutExtension(name)
			: name;
	}

	private static string Quote(string path) => path.Contains(' ') ? "\"" + path + "\"" : path;
}
