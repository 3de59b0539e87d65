// Stand-in for the WinRT namespace Windows.Management.Deployment: the package manager. No MSIX/AppX
// package is installed on this machine, so a search finds none.
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        public IEnumerable<Package> FindPackages(string packageFamilyName) => Enumerable.Empty<Package>();
    }
}
