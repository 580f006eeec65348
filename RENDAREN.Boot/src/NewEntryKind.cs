namespace RENDAREN.Boot;

/// <summary>What a newly created boot entry starts from.</summary>
public enum NewEntryKind
{
    WindowsPartition,
    WindowsVhd,
    EfiApplication
}
