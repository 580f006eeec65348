namespace RENDAREN.MMC.Hosting;

/// <summary>
/// One snap-in's saved state, keyed by stream or storage name.
/// </summary>
/// <remarks>
/// Opaque by design: the bytes belong to the snap-in and are never parsed here.
/// </remarks>
internal sealed class SnapInSavedState
{
    /// <summary>The saved component-data streams, by key.</summary>
    public Dictionary<string, byte[]> ComponentDatas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The saved component streams, by key.</summary>
    public Dictionary<string, byte[]> Components { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Storages by path.</summary>
    public HashSet<string> Storages { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The string table saved with the component data.</summary>
    public ConsoleStringTable? Strings { get; set; }

    /// <summary>The snap-in's saved extension selection.</summary>
    public ExtensionSelection? ExtensionSelection { get; set; }

    /// <summary>
    /// The key a snap-in's state is stored under; an FX snap-in's key carries an "FX:" prefix.
    /// </summary>
    public static string KeyFor(Guid clsid, bool isFx = false)
        => isFx ? "FX:" + clsid.ToString("B") : clsid.ToString("B").ToUpperInvariant();

    /// <summary>
    /// A copy with its own dictionaries and storage set; the string table and extension
    /// selection are shared with the original.
    /// </summary>
    public SnapInSavedState Clone()
    {
        var clone = new SnapInSavedState();
        foreach (var (key, data) in ComponentDatas) clone.ComponentDatas[key] = data;
        foreach (var (key, data) in Components) clone.Components[key] = data;
        foreach (var path in Storages) clone.Storages.Add(path);
        clone.Strings = Strings;
        clone.ExtensionSelection = ExtensionSelection;
        return clone;
    }
}
