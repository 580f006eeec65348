// Stand-in for the WinRT package manager of Windows: it knows no installed packages.
namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>
        /// The user id is ignored; Windows instead returns the packages installed for that user.
        /// </summary>
        public IEnumerable<Windows.ApplicationModel.Package> FindPackagesForUser(string userSecurityId) => [];
    }
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        public bool IsFramework { get; }
        public bool IsResourcePackage { get; }
        public Windows.Storage.StorageFolder InstalledLocation { get; } = new();
        public PackageId Id { get; } = new();
        public string DisplayName { get; } = "";
        public string PublisherDisplayName { get; } = "";
        public string EffectivePath { get; } = "";
    }

    public sealed class PackageId
    {
        public string Name { get; } = "";
        public string Publisher { get; } = "";
        public string FamilyName { get; } = "";
    }
}

namespace Windows.Storage
{
    public sealed class StorageFolder
    {
        public string Path { get; } = "";
    }
}
