// Plain stand-ins for the Windows package APIs (Windows App SDK / WinRT) that the distribution code calls.
// This host runs outside any MSIX package: no package is registered and the process has no identity.
namespace Windows.ApplicationModel
{
    public sealed class PackageVersion
    {
        public ushort Major { get; init; }
        public ushort Minor { get; init; }
        public ushort Build { get; init; }
        public ushort Revision { get; init; }
    }

    public sealed class PackageId
    {
        public string Name { get; init; } = "";
        public string Publisher { get; init; } = "";
        public string FamilyName { get; init; } = "";
        public string FullName { get; init; } = "";
        public PackageVersion Version { get; init; } = new();
    }

    public sealed class Package
    {
        public PackageId Id { get; init; } = new();

        public static Package Current => throw new InvalidOperationException("The process has no package identity.");
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        public IEnumerable<Windows.ApplicationModel.Package> FindPackagesForUser(string userSecurityId) => [];
    }
}

namespace Windows.Management.Core
{
    public sealed class StorageFolder
    {
        public string Path { get; init; } = "";
    }

    public sealed class ApplicationDataManager
    {
        public StorageFolder LocalFolder { get; init; } = new();

        public static ApplicationDataManager CreateForPackageFamily(string packageFamilyName) =>
            throw new InvalidOperationException("No package family is registered on this machine: " + packageFamilyName);
    }
}
