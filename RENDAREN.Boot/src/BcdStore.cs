namespace RENDAREN.Boot;

/// <summary>The kind of object a BCD object is.</summary>
public enum BcdObjectKind
{
    BootManager,
    FirmwareBootManager,
    OsLoader,
    EfiApplication,
    Resume,
    MemoryDiagnostics,
    LegacyLoader,
    BootSector,
    FirmwareApplication,
    OtherApplication,
    Inherited,
    DeviceOptions,
    Other
}

/// <summary>Which element group a setting is edited through.</summary>
public enum BcdElementScope
{
    None,
    BootManager,
    OsLoader,
    Resume,
    MemDiag
}

/// <summary>
/// A store of Boot Configuration Data: identifiers to object records to
/// typed elements.
/// </summary>
public interface IBcdStore
{
    /// <summary>The whole store as one snapshot.</summary>
    BcdSnapshot Read();

    /// <summary>Create an object under a chosen identifier.</summary>
    void CreateObject(string id, uint type);

    /// <summary>Duplicate an object under a fresh identifier and return it.</summary>
    string CopyObject(string sourceId);

    /// <summary>Remove an object.</summary>
    void DeleteObject(string id);

    /// <summary>Set one element.</summary>
    void SetElement(string id, uint type, BcdValue value);

    /// <summary>Remove one element.</summary>
    void DeleteElement(string id, uint type);

    /// <summary>Export the store to a file.</summary>
    void Export(string file);

    /// <summary>Import a file, replacing the store.</summary>
    void Import(string file);
}
