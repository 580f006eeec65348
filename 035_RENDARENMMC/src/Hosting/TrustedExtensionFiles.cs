namespace RENDAREN.MMC.Hosting;

/// <summary>
/// Reads extension scripts only from the extensions folder itself: no links out of it, no oversized files.
/// </summary>
internal sealed class TrustedExtensionFiles(string folder) : IDisposable
{
    private const long MaxBytes = 1024 * 1024;
    private readonly string _folder = Path.GetFullPath(folder);

    public string Read(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        if (!string.Equals(file.DirectoryName, _folder, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException(Strings.Extensions_Changed);
        if ((file.Attributes & FileAttributes.ReparsePoint) != 0 || (new DirectoryInfo(_folder).Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException(Strings.Extensions_Trust_Reparse);
        if (file.Length > MaxBytes) throw new InvalidDataException(Strings.Extensions_Trust_TooLarge);
        return File.ReadAllText(file.FullName);
    }

    public void Dispose() { }
}
