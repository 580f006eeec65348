using RENDAREN.MMC.Interop;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The Folder snap-in: a container and nothing else.
/// </summary>
internal sealed class BuiltInFolder : BuiltInSnapIn
{
    public BuiltInFolder(string name)
        : base(BuiltInSnapIns.FolderClsid, new Guid("C96401CE-0E17-11D3-885B-00C04F72C717"), name)
    {
    }

    // A Folder has no view; only its children do.
    public override string? ResultViewType => null;
}
