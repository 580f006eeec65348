namespace RENDAREN.WinGet;

/// <summary>Icons of installed packages from their local files; owns every image it hands out.</summary>
internal sealed class PackageIcons : IDisposable
{
    private readonly Dictionary<string, Image> loaded = new(StringComparer.OrdinalIgnoreCase);
    private PackagedAppIcons? packaged;

    /// <summary>The blank placeholder shown while no icon is known.</summary>
    public Image Fallback { get; } = new Bitmap(16, 16);

    /// <summary>Re-reads the index of installed packaged apps.</summary>
    public void RefreshIndex()
    {
        var index = new PackagedAppIcons();
        lock (loaded) packaged = index;
    }

    public Image Get(PackageInfo package)
    {
        var key = package.InstalledId + "\n" + package.Id;
        lock (loaded)
        {
            if (loaded.TryGetValue(key, out var known)) return known;
            packaged ??= new PackagedAppIcons();
            var image = packaged.Get(package);
            if (image is null) return Fallback;
            return loaded[key] = image;
        }
    }

    /// <summary>True for a fully qualified path on this machine (no network share).</summary>
    public static bool IsLocalPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path!) && !path!.StartsWith(@"\\", StringComparison.Ordinal);

    /// <summary>An image read from a file into memory, so the file stays unlocked; null when it isn't one.</summary>
    public static Image? ReadImage(string path)
    {
        try { return ReadImage(File.ReadAllBytes(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    internal static Image? ReadImage(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (ArgumentException) { return null; }
    }

    public void Dispose()
    {
        lock (loaded)
        {
            foreach (var image in loaded.Values) image.Dispose();
            loaded.Clear();
        }
        Fallback.Dispose();
    }
}
