/*
 * Reads MMC console XML files to list unregistered FX snap-ins, build a description and a title,
 * and pick a language-specific copy of a file. Parsing prohibits DTDs, uses no resolver and
 * accepts only an MMC_ConsoleFile root. I/O, access, XML and argument errors make the readers fall
 * back: Description returns the path, Title returns null, and MissingFxSnapIns returns an empty
 * list.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace RENDAREN.App;

internal static class ConsoleFiles
{
	/// <summary>
	/// Per-culture cache of "classid&lt;tab&gt;description" entries, filled lazily by Description
	/// and never cleared here.
	/// </summary>
	private static readonly Dictionary<string, string[]> KnownSnapIns = new(StringComparer.OrdinalIgnoreCase);
	public static string SaveDirectory { get; } = System.IO.Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RENDAREN-Konsolen");

	/// <summary>
	/// isRegistered lets callers replace the registry lookup. The text after "FX:" must parse as a
	/// GUID, or Guid.Parse throws. Results use the braced "B" format.
	/// </summary>
	internal static string[] MissingFxSnapIns(string path, Func<Guid, bool>? isRegistered = null)
	{
		isRegistered ??= IsFxRegistered;
		XElement? root = ReadMetadata(path);
		XElement? nodes = root?.Element("ScopeTree")?.Element("Nodes");
		return nodes is null ? [] : nodes.Descendants("Node")
			.Select(node => (string?)node.Attribute("CLSID")).OfType<string>()
			.Where(id => id.StartsWith("FX:", StringComparison.OrdinalIgnoreCase))
			.Select(id => Guid.Parse(id["FX:".Length..])).Distinct().Where(id => !isRegistered(id))
			.Select(id => id.ToString("B")).ToArray();
	}

	private static bool IsFxRegistered(Guid id)
	{
		// Both the 64-bit and 32-bit views are checked, so a registration in either one counts.
		foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 }) {
			using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
			using RegistryKey? key = hklm.OpenSubKey(
				@"SOFTWARE\Microsoft\MMC\SnapIns\FX:" + id.ToString("B"));
			if (key is not null)
			{
				return true;
			}
		}

		return false;
	}

	public static string Description(string path)
	{
		XElement? root = ReadMetadata(path);
		if (root is null) return path;
		// Maps ID to trimmed text for String elements that have an ID but no Name; for a duplicate
		// ID the first one wins.
		Dictionary<string, string> strings = root.Descendants("String")
			.Where(e => e.Attribute("ID") is not null && e.Attribute("Name") is null).GroupBy(e => (string?)e.Attribute("ID")!)
			.ToDictionary(g => g.Key!, g => g.First().Value.Trim());
		// Named Description and ApplicationDescription strings are references whose ID is looked
		// up in that map; the first non-empty text wins.
		foreach (XElement candidate in root.Descendants("String").Where(e => new[] {
				"Description", "ApplicationDescription" }.Contains((string?)e.Attribute("Name")))) {
			if (candidate.Attribute("ID") is XAttribute id && strings.TryGetValue(id.Value, out var description) && description.Length > 0) return description;
		}
		var userDescription = root.Element("Description")?.Value.Trim();
		if (userDescription is { Length: > 0 }) return userDescription;
		string culture = CultureInfo.CurrentUICulture.Name;
		// Cache fill: each console snap-in tool's file is read from the system directory. Only
		// tools whose file yields exactly one node class id contribute, which ties each known tool
		// to a single id.
		if (!KnownSnapIns.TryGetValue(culture, out string[]? known))
			KnownSnapIns[culture] = known = RENDAREN.Core.ToolCatalog.All.Where(t => t.Kind == RENDAREN.Core.ToolKind.ConsoleSnapIn).SelectMany(t => {
				XElement? metadata = ReadMetadata(System.IO.Path.Combine(Environment.SystemDirectory, t.Target));
				return metadata is not null && NodeClassIds(metadata) is { Length: 1 } ? NodeClassIds(metadata).Select(id => id + "\t" + t.Description) : [];
			}).ToArray();
		HashSet<string> ids = new(NodeClassIds(root), StringComparer.OrdinalIgnoreCase);
		// Example: if this file contains the ids of two known tools, the result is "A · B", with
		// duplicates removed.
		string knownDescriptions = string.Join(" · ", known.Select(static s => s.Split('\t', 2)).Where(pair => ids.Contains(pair[0])).Select(pair => pair[1]).Distinct());
		return knownDescriptions.Length > 0 ? knownDescriptions : path;
	}

	/// <summary>
	/// These ids are what Description matches against the cached tool entries.
	/// </summary>
	internal static string[] NodeClassIds(XElement element)
	{
		XElement? nodes = element.Element("ScopeTree")?.Element("Nodes");
		return nodes is null ? [] : nodes.Descendants("Node").Select(e => (string?)e.Attribute("CLSID")).OfType<string>()
			.Where(id => !id.StartsWith("{C96401", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>
	/// Returns the first String child whose Name matches exactly; a null parent gives null.
	/// </summary>
	internal static XElement? NamedString(XElement? parent, string name) =>
		parent?.Elements("String").FirstOrDefault(s => s.Attribute("Name")?.Value == name);

	private static XElement? ReadMetadata(string path)
	{
		try
		{
			using var reader = XmlReader.Create(Localized(path), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
			var document = XDocument.Load(reader);
			return document.Root?.Name.LocalName == "MMC_ConsoleFile" ? document.Root : null;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException
			or ArgumentException) { return null; }
	}

	public static string Localized(string path)
	{
		// Windows prefers a language directory next to the MSC; neutral names such as `comexp.msc` remain
		// the fallback for cultures without a shipped localization.
		try {
			string? directory = Path.GetDirectoryName(path);
			// Walks from Localization.Windows up through parent cultures, for example de-DE then
			// de, until the invariant culture's empty name. The first existing copy wins. A bare
			// file name has no directory, so its path is returned unchanged.
			if (directory is { Length: > 0 })
				for (CultureInfo culture = Localization.Windows; culture.Name.Length > 0; culture = culture.Parent)
					if (File.Exists(Path.Combine(directory, culture.Name, Path.GetFileName(path))))
						return Path.Combine(directory, culture.Name, Path.GetFileName(path));
		} catch (ArgumentException) { return path; }
		return path;
	}

	public static string? Title(string path)
	{
		try {
		using var reader = XmlReader.Create(Localized(path), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
		XDocument document = XDocument.Load(reader);
		if (document.Root?.Name.LocalName != "MMC_ConsoleFile") return null;
		// Only strings under StringTables are used here, unlike Description's scan of every String
		// element; TryAdd keeps the first text for a duplicate ID.
		Dictionary<string, string> strings = new();
		foreach (XElement s in document.Root.Element("StringTables")?.Elements("StringTable")
			.SelectMany(t => t.Element("Strings")?.Elements("String") ?? Enumerable.Empty<XElement>()) ?? [])
			if (s.Attribute("ID")?.Value is { } id) strings.TryAdd(id, s.Value.Trim());
		// The application title wins; the first child node's Name is the fallback when the title is empty.
		return Reference(NamedString(document.Root.Element("VisualAttributes"), "ApplicationTitle"))
			?? Reference(NamedString(document.Root.Element("ScopeTree")?.Element("Nodes")?.Element("Node")?.Element("Nodes")?.Elements("Node").FirstOrDefault(), "Name"));
		// A missing ID, an unknown ID or empty text gives null, which lets the fallback apply.
		string? Reference(XElement? reference) =>
			reference?.Attribute("ID")?.Value is { } id && strings.TryGetValue(id, out string? value) && value.Length > 0 ? value : null;
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException
			or ArgumentException) { return null; }
	}
}
