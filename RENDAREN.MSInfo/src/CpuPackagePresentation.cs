/*
 * Fills a RendarenCpuPackage drawing from information rows plus the CPUID brand and vendor. Apply
 * resolves a socket id, takes shape, contacts and label from that socket's catalog definition,
 * picks a vendor name, and splits the processor name into a product line and model text. It also
 * gathers part and serial markings. NormalizeSocket and SocketFromUpgrade produce socket ids,
 * Stamp splits the name, and Useful drops placeholder values. CpuSocketDefinition derives the
 * contact prefix and the detail label.
 */
using RENDAREN.UI.WinForms;
using System.Text.RegularExpressions;

namespace RENDAREN.MSInfo;

internal static class CpuPackagePresentation
{
	internal static void Apply(RendarenCpuPackage drawing,
		IEnumerable<InformationRow> rows, string brand, string vendor)
	{
		// Takes the first row with a matching Property; if there is none, the value is "".
		string Value(string property) => rows.FirstOrDefault(
			row => row.Property == property)?.Value ?? "";

		var upgradeSocket = SocketFromUpgrade(Value(Strings.ProcessorSocketCode));
		var socket = NormalizeSocket(Value(Strings.Socket));
		// The upgrade-derived socket wins unless it is empty or the Socket row is a more specific
		// variant of it. For example, upgrade "LGA2011" with row "LGA2011-3" gives "LGA2011-3".
		if (upgradeSocket.Length == 0 || socket.StartsWith(
			upgradeSocket + "-", StringComparison.OrdinalIgnoreCase))
			upgradeSocket = socket;

		var definition = CpuSocketCatalog.Describe(upgradeSocket);
		drawing.Socket = upgradeSocket;
		drawing.PackageDetail = definition.Detail;
		drawing.ContactStyle = definition.Contacts;
		drawing.Shape = definition.Shape;
		drawing.NominalContacts = definition.NominalContacts;

		// The CPUID vendor and the Manufacturer row are combined, so either one can set Intel or
		// AMD. Intel is tested first, and otherwise the filtered Manufacturer value is used.
		var identity = vendor + " " + Value(Strings.Manufacturer);
		drawing.Vendor = identity.Contains("Intel", StringComparison.OrdinalIgnoreCase)
			? "Intel" : identity.Contains("AMD", StringComparison.OrdinalIgnoreCase)
			? "AMD" : Useful(Value(Strings.Manufacturer));

		var processor = brand.Length > 0 ? brand : Value(Strings.Name);
		drawing.ModelReference = false;
		// The tiled shapes override the catalog only when no socket was resolved. ModelReference
		// marks that the drawing came from the model name and not from a socket.
		if (upgradeSocket.Length == 0 && drawing.Vendor == "AMD")
		{
			if (Regex.IsMatch(processor,
				@"\bEPYC[-\s]+(?:Rome|Milan|Naples)\b",
				RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
			{
				drawing.Shape = CpuPackageShape.EpycTiled;
				drawing.ContactStyle = CpuContactStyle.LandGrid;
				drawing.ModelReference = true;
			}
			else if (processor.Contains("Threadripper", StringComparison.OrdinalIgnoreCase))
			{
				drawing.Shape = CpuPackageShape.ThreadripperTiled;
				drawing.ContactStyle = CpuContactStyle.LandGrid;
				drawing.ModelReference = true;
			}
		}
		var stamp = Stamp(processor, drawing.Vendor);
		drawing.ProductLine = stamp.ProductLine;
		drawing.Text = stamp.Model;
		// Placeholder values are removed and case-insensitive duplicates are dropped, so an
		// identical part number and serial appear once.
		drawing.Markings = string.Join(Environment.NewLine,
			new[] { Useful(Value(Strings.PartNumber)), Useful(Value(Strings.SerialNumber)) }
				.Where(s => s.Length > 0)
				.Distinct(StringComparer.OrdinalIgnoreCase));
		drawing.AccessibleName = string.Join(" · ", new[] { processor, definition.Detail }
			.Where(s => s.Length > 0));
	}

	/// <summary>
	/// Example: "AMD Ryzen(TM) 7 5800X 8-Core Processor" with vendor "AMD" flattens to "Ryzen 7
	/// 5800X 8-Core Processor". It then splits into ("RYZEN", "7 5800X 8-Core Processor"). Longer
	/// alternatives come first, so "Core Ultra" is tried before "Core".
	/// </summary>
	internal static (string ProductLine, string Model) Stamp(string processor, string vendor)
	{
		var flattened = Regex.Replace(processor
			.Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
			.Replace("(TM)", "", StringComparison.OrdinalIgnoreCase), @"\s+", " ").Trim();
		if (vendor.Length > 0 &&
			flattened.StartsWith(vendor + " ", StringComparison.OrdinalIgnoreCase))
			flattened = flattened[(vendor.Length + 1)..];

		var match = Regex.Match(flattened,
			@"^(Ryzen\s+Threadripper(?:\s+PRO)?|Ryzen(?:\s+PRO)?|EPYC|Xeon(?:\s+(?:Platinum|Gold|Silver|Bronze))?|Itanium(?:\s+2)?|Core\s+Ultra|Core(?:\s+i[3579])?|Pentium(?:\s+(?:II|III|4|Pro|MMX))?|Athlon(?:\s+XP)?|Phenom(?:\s+II)?|Celeron)\b",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		return match.Success
			? (match.Value.ToUpperInvariant(), flattened[match.Length..].Trim(' ', '-'))
			: ("", flattened);
	}

	/// <summary>
	/// Spaces and dots are removed before comparing, so "Not Specified" and "N.A" style values are
	/// rejected. Strings made only of '0' or 'F' also return "", and so does "." because its
	/// compact form is empty.
	/// </summary>
	private static string Useful(string value)
	{
		var trimmed = value.Trim();
		if (trimmed.Length == 0 || trimmed == Strings.NotAvailable || trimmed == Strings.Unknown ||
			trimmed == "–" || trimmed == "-")
			return "";
		var compact = trimmed.Replace(" ", "").Replace(".", "").ToUpperInvariant();
		if (compact is "UNKNOWN" or "NONE" or "N/A" or "NOTSPECIFIED" or "NOTAVAILABLE" or
			"SERIALNUMBER" or "NOTAPPLICABLE" or "DEFAULTSTRING" or
			"UNSPECIFIED" or "SYSTEMSERIALNUMBER" or "TOBEFILLEDBYOEM" ||
			compact.All(c => c is '0' or 'F'))
			return "";
		return trimmed;
	}
	/// <summary>
	/// "Socket X (LGA 1151)" is first reduced to X, then kept only if the catalog's contact prefix
	/// matches and its contact count matches or is unknown; otherwise the result is "".
	/// </summary>
	internal static string NormalizeSocket(string raw)
	{
		var value = Regex.Replace(raw.Trim(),
			@"^(?:CPU\s+)?SOCKET\s+", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		value = Regex.Replace(value, @"^FC(?=(?:LGA|BGA|PGA))", "",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		var contact = Regex.Match(value, @"^(.+?)\s*\(\s*(LGA|PGA|BGA)\s*-?\s*(\d+)\s*\)$",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		if (contact.Success)
		{
			var left = NormalizeSocket(contact.Groups[1].Value);
			if (left.Length == 0)
				return "";
			var definition = CpuSocketCatalog.Describe(left);
			return definition.ContactName.Equals(contact.Groups[2].Value, StringComparison.OrdinalIgnoreCase) &&
				(definition.NominalContacts <= 0 || definition.NominalContacts.ToString() == contact.Groups[3].Value)
					? left
					: "";
		}
		// Joins the prefix and number, so "LGA 1151" and "LGA-1151" both become "LGA1151", and "AM
		// 4" becomes "AM4".
		value = Regex.Replace(value, @"^(LGA|BGA|[MR]?PGA|PAC)\s*-?\s*", "$1",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		value = Regex.Replace(value, @"^(AM|FM|SP|STR|SWRX|FP)\s*", "$1",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		var exact = CpuSocketCatalog.Find(value);
		if (exact is not null)
			return exact.Id;
		// When the catalog has no match, only bare LGA, PGA or BGA contact-count names are kept,
		// upper-cased; anything else returns "".
		var strict = Regex.Match(value,
			@"^(LGA\d+(?:-\d+)?|[MR]?PGA\d+[AB]?|BGA\d+)$",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		return strict.Success ? strict.Value.ToUpperInvariant() : "";
	}

	internal static string SocketFromUpgrade(string raw)
	{
		return CpuSocketCatalog.FromUpgrade(raw);
	}
}

internal sealed record CpuSocketDefinition(
	string Id,
	string Family,
	CpuContactStyle Contacts,
	CpuPackageShape Shape,
	int NominalContacts,
	string ExampleProcessor,
	string Vendor)
{
	/// <summary>
	/// Example: Id "AM4" with PinGrid and 1331 contacts gives "AM4 / PGA1331". Id "LGA1151" with
	/// 1151 contacts stays "LGA1151", and a contact count of zero keeps just the Id.
	/// </summary>
	internal string Detail => NominalContacts > 0 && !Id.StartsWith(
		ContactName + NominalContacts, StringComparison.OrdinalIgnoreCase)
		? $"{Id} / {ContactName}{NominalContacts}" : Id;

	/// <summary>
	/// Several styles share a prefix. SlotOne maps to "Slot" and unlisted styles map to "", which
	/// Detail would then print with only the count.
	/// </summary>
	internal string ContactName => Contacts switch
	{
		CpuContactStyle.LandGrid => "LGA",
		CpuContactStyle.PinGrid => "PGA",
		CpuContactStyle.Ball => "BGA",
		CpuContactStyle.SurfaceContacts => "LGA",
		CpuContactStyle.PinRows => "PGA",
		CpuContactStyle.Soldered => "BGA",
		CpuContactStyle.SlotOne => "Slot",
		_ => "",
	};
}
