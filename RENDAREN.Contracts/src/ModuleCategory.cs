namespace RENDAREN.Contracts;

public sealed record ModuleCategory(string Name, byte[]? IconPng, string Description)
{
    private readonly string? id;

    // Stable id a tool declares to be filed under this group; falls back to the
    // display Name when no explicit id has been set.
    public string Id
    {
        get => id ?? Name;
        init => id = value;
    }
}
