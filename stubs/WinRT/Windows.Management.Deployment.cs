// Stand-in for the WinRT package manager (Windows.Management.Deployment.PackageManager), which net48
// add-ins call to find the installed versions of an app package family. It reads the current user's
// package repository in the registry, where Windows lists each installed package under its full
// name (Name_Version_Architecture_ResourceId_PublisherId).
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        internal const string RepositoryKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>The packages of the given family installed for the user (an empty SID: this process's user).</summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName)
        {
            var packages = new List<Package>();
            using (var repository = Registry.CurrentUser.OpenSubKey(RepositoryKey))
            {
                foreach (var fullName in repository?.GetSubKeyNames() ?? new string[0])
                {
                    var package = Package.FromFullName(fullName);
                    if (package != null && string.Equals(package.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var key = repository.OpenSubKey(fullName))
                        {
                            package.InstalledLocation = new Windows.Storage.StorageFolder { Path = key?.GetValue("PackageRootFolder") as string };
                        }
                        packages.Add(package);
                    }
                }
            }
            return packages;
        }

        /// <summary>The packages of the given family installed for this process's user.</summary>
        public IEnumerable<Package> FindPackages(string packageFamilyName) => FindPackagesForUser(string.Empty, packageFamilyName);
    }
}
