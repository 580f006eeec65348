namespace RENDAREN.Boot;

/// <summary>Which store a snapshot or path is rooted in.</summary>
public enum StoreOrigin
{
    System,
    Discovered,
    File
}
