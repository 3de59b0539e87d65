// Stand-in for the WinRT package description (Windows.ApplicationModel.Package, PackageId,
// PackageVersion, PackageStatus) that net48 add-ins read: the identity parsed from a package full
// name (Name_Version_Architecture_ResourceId_PublisherId), and its install folder.
namespace Windows.ApplicationModel
{
    /// <summary>
    /// Builds a package identity by splitting a full name on underscores. VerifyIsOK always returns
    /// true here, whereas WinRT checks the installed package's actual state and can return false.
    /// </summary>
    public class Package
    {
        public PackageId Id { get; private set; }
        public PackageStatus Status { get; } = new PackageStatus();
        public Windows.Storage.StorageFolder InstalledLocation { get; internal set; }

        internal static Package FromFullName(string fullName)
        {
            var parts = fullName.Split('_');
            if (parts.Length != 5 || !global::System.Version.TryParse(parts[1], out var version))
            {
                return null;
            }
            return new Package
            {
                Id = new PackageId
                {
                    Name = parts[0],
                    FullName = fullName,
                    PublisherId = parts[4],
                    FamilyName = parts[0] + "_" + parts[4],
                    Version = new PackageVersion
                    {
                        Major = (ushort)version.Major,
                        Minor = (ushort)version.Minor,
                        Build = (ushort)global::System.Math.Max(version.Build, 0),
                        Revision = (ushort)global::System.Math.Max(version.Revision, 0)
                    }
                }
            };
        }
    }

    public class PackageId
    {
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public string FamilyName { get; internal set; }
        public string PublisherId { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    /// <summary>A package listed in the repository is registered, so its status verifies.</summary>
    public class PackageStatus
    {
        public bool VerifyIsOK() => true;
    }
}
