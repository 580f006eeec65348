/*
 * Runs the autorunsc tool and turns its XML output into a list of AutorunscEntry records.
 * ScanAsync looks the tool up in the catalog and runs it read-only. A non-zero exit code throws;
 * otherwise the captured standard output goes to ParseXml. ParseXml can also be called directly on
 * any stream of that XML.
 */
using System.Xml;
using System.IO;
using System.Xml.Linq;
using RENDAREN.ExternalTools;

namespace RENDAREN.Windows.Startup;

public sealed record AutorunscEntry(
 string Name,
 string Category,
 string Location,
 string Profile,
 string Enabled,
 string Publisher,
 string ImagePath,
 string Command,
 string Description);

public static class AutorunscProvider
{
 /// <summary>
 /// Caps the parsed document at 32 MiB of characters. A larger output makes XmlReader throw, which
 /// ParseXml reports as InvalidDataException.
 /// </summary>
 const int MaxOutputBytes = 32 * 1024 * 1024;

 public static async Task<IReadOnlyList<AutorunscEntry>> ScanAsync(ExternalToolInstallation installation, bool userAcceptedLicense, CancellationToken cancellationToken = default)
 {
 var tool = SysinternalsCatalog.Find("autorunsc") ?? throw new InvalidOperationException("Autorunsc is missing from the SDK catalog.");
 var result = await ExternalToolRunner.RunReadOnlyAsync(
 tool,
 installation,
 trustedPublisher: true,
 userAcceptedLicense: userAcceptedLicense,
 cancellationToken: cancellationToken).ConfigureAwait(false);
 if (result.ExitCode != 0)
 throw new InvalidOperationException($"Autorunsc exited with code {result.ExitCode}.");
 using var xml = new MemoryStream(result.StandardOutput, writable: false);
 return ParseXml(xml);
 }

 public static IReadOnlyList<AutorunscEntry> ParseXml(Stream xml)
 {
 XDocument document;
 try
 {
 // Any DTD in the input raises XmlException, and with no resolver no external resource is fetched.
 using var reader = XmlReader.Create(xml, new XmlReaderSettings
 {
 DtdProcessing = DtdProcessing.Prohibit,
 XmlResolver = null,
 MaxCharactersInDocument = MaxOutputBytes
 });
 document = XDocument.Load(reader);
 }
 catch (XmlException ex)
 {
 throw new InvalidDataException(Strings.Startup_Autorunsc_InvalidXml, ex);
 }
 var root = document.Root;
 if (root is null || !root.Name.LocalName.Equals("autoruns", StringComparison.OrdinalIgnoreCase))
 throw new InvalidDataException("Autorunsc returned an unexpected XML document.");

 var entries = new List<AutorunscEntry>();
 foreach (var item in root.Elements().Where(element => element.Name.LocalName.Equals("item", StringComparison.OrdinalIgnoreCase)))
 {
 // Gives the trimmed text of the item's first child whose local name matches case-insensitively,
 // or "" when there is no such child.
 string Field(string name)
 => (item.Elements().FirstOrDefault(element =>
 element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value ?? "").Trim();
 // The check runs before the skip test below. Once 50,000 entries are stored, any further item
 // element throws, even one that would have been skipped.
 if (entries.Count >= 50_000)
 throw new InvalidDataException("Autorunsc returned too many entries.");

 var itemName = Field("itemname");
 var location = Field("location");
 // Items with neither a name nor a location are dropped, but one of the two is enough to keep an
 // item.
 if (itemName.Length == 0 && location.Length == 0)
 continue;
 entries.Add(new AutorunscEntry(
 itemName,
 Field("category"),
 location,
 Field("profile"),
 Field("enabled"),
 Field("publisher") is { Length: > 0 } publisher ? publisher : Field("company"),
 Field("imagepath"),
 Field("launchstring") is { Length: > 0 } command ? command : Field("commandline"),
 Field("description")));
 }
 return entries;
 }
}
