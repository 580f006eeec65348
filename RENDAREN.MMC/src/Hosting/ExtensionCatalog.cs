/*
 * Builds a name-sorted list of PowerShell extension scripts from one folder, and later re-reads a
 * chosen script, rejecting it if it has left that folder or its content hash no longer matches the
 * parsed one. Scripts and Problems are empty until Reload runs, and each Reload replaces both
 * together.
 */
using System.Security;
using System.Security.Principal;
namespace RENDAREN.MMC.Hosting;

internal sealed class ExtensionCatalog
{
    public static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDAREN", "Extensions");

    internal string Folder { get; }
    public ExtensionCatalog() : this(DirectoryPath) { }
    public IReadOnlyList<ExtensionScript> Scripts { get; private set; } = Array.Empty<ExtensionScript>();
    public IReadOnlyList<string> Problems { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Stored as a full path, so the exact directory comparison in ReadReviewed matches file paths
    /// enumerated from it in Reload.
    /// </summary>
    internal ExtensionCatalog(string folder) => Folder = Path.GetFullPath(folder);
    public static bool IsElevated
    {
        get
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    public void Reload()
    {
        List<ExtensionScript> scripts = [];
        List<string> problems = [];
        // A missing folder yields two empty lists, with no problem entry.
        if (!Directory.Exists(Folder)) { Scripts = scripts; Problems = problems; return; }

        try
        {
            using TrustedExtensionFiles trusted = new(Folder);
            // Case-insensitive name order keeps the list order stable across reloads.
            foreach (string path in Directory.EnumerateFiles(Folder, "*.ps1", SearchOption.TopDirectoryOnly).Order(StringComparer.OrdinalIgnoreCase))
            {
                // A file that fails to read or parse is skipped and reported by file name, and the
                // remaining files are still loaded.
                try { scripts.Add(ExtensionScript.Parse(path, trusted.Read(path))); }
                catch (Exception error) when (error is not OutOfMemoryException) { problems.Add(Path.GetFileName(path) + ": " + error.Message); }
            }
            // Every script sharing an Id, ignoring case, is dropped: if a.ps1 and b.ps1 both
            // declare "Tools", neither is kept and one problem is added.
            HashSet<string> duplicates = scripts.GroupBy(s => s.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
                .Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string id in duplicates) problems.Add(string.Format(Strings.Extensions_DuplicateId, id));
            scripts.RemoveAll(s => duplicates.Contains(s.Id));
        }
        catch (Exception error) when (error is not OutOfMemoryException) { problems.Add(error.Message); }
        Scripts = scripts; Problems = problems;
    }

    /// <summary>
    /// ExtensionRunner calls this just before execution, so an edit made since Reload fails here
    /// instead of running.
    /// </summary>
    public string ReadReviewed(ExtensionScript script)
    {
        if (!string.Equals(Path.GetDirectoryName(script.FilePath), Folder, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException(Strings.Extensions_Changed);
        using TrustedExtensionFiles trusted = new(Folder);
        string content = trusted.Read(script.FilePath);
        if (ExtensionScript.ContentHash(content) != script.Hash) throw new InvalidDataException(Strings.Extensions_Changed);
        return content;
    }
}
