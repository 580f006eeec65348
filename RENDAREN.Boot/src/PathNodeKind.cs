namespace RENDAREN.Boot;

/// <summary>What a node in a boot path is.</summary>
public enum PathNodeKind
{
    Firmware,
    FirmwareEntry,
    BootFile,
    BootManager,
    Entry,
    LoaderFile,
    Windows,
    Recovery,
    RamdiskOptions,
    Resume,
    Missing
}
