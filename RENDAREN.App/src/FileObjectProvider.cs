/*
 * Exposes existing local files as objects that can be searched and inspected. Search treats the
 * query as a path, not a pattern, and returns at most one reference stamped with this machine's
 * name. Inspect turns a reference of this type back into a snapshot of path, size, modification
 * time, version metadata and attributes. Labels are German when the UI language is "de", otherwise
 * English.
 */
using System.Diagnostics;
using System.Globalization;
using RENDAREN.Contracts;

namespace RENDAREN.App;

internal sealed class FileObjectProvider : IRendarenObjectProvider
{
    public string TypeId => "file";
    public string TypeName => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? "Dateien" : "Files";

    /// <summary>
    /// A maxResults of zero or less, a relative path or a missing file gives an empty list, so
    /// "C:\a.txt" can match while "a.txt" never does.
    /// </summary>
    public IReadOnlyList<RendarenObjectReference> Search(string query, int maxResults = 50)
        => maxResults <= 0 || !Path.IsPathFullyQualified(query) || !File.Exists(query)
            ? []
            : [new RendarenObjectReference(TypeId, Path.GetFullPath(query), Path.GetFileName(query), Environment.MachineName)];

    public RendarenObjectSnapshot? Inspect(RendarenObjectReference reference)
    {
        // References of another type, or files deleted since Search, give null rather than an
        // exception.
        if (reference.Type != TypeId || !Path.IsPathFullyQualified(reference.Id) || !File.Exists(reference.Id)) return null;
        var file = new FileInfo(reference.Id);
        var version = FileVersionInfo.GetVersionInfo(file.FullName);
        var de = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
		// Id and Name are refreshed from FileInfo. Absent version fields show "–", and no related
		// objects are listed.
		return new(
			reference with { Id = file.FullName, Name = file.Name },
			[new(de ? "Dateipfad" : "File path", file.FullName),
			 new(de ? "Größe (Bytes)" : "Size (bytes)", file.Length.ToString("N0")),
			 new(de ? "Geändert" : "Modified", file.LastWriteTime.ToString("G")),
			 new(de ? "Dateiversion" : "File version", version.FileVersion ?? "–"),
			 new(de ? "Unternehmen" : "Company", version.CompanyName ?? "–"),
			 new(de ? "Beschreibung" : "Description", version.FileDescription ?? "–"),
			 new(de ? "Attribute" : "Attributes", file.Attributes.ToString())],
			[]);
    }
}
