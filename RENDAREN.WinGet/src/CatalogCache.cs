namespace RENDAREN.WinGet;

/// <summary>Catalogue lists already read in this session, by key; cleared when the sources are re-read.</summary>
internal static class CatalogCache
{
    private static readonly Dictionary<string, IReadOnlyList<PackageInfo>> Lists = new(StringComparer.Ordinal);

    internal static IReadOnlyList<PackageInfo>? Get(string key) { lock (Lists) return Lists.GetValueOrDefault(key); }
    internal static void Put(string key, IReadOnlyList<PackageInfo> packages) { lock (Lists) Lists[key] = packages; }
    internal static void Clear() { lock (Lists) Lists.Clear(); }
}
