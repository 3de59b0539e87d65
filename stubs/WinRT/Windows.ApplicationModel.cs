// Stand-in for the WinRT namespace Windows.ApplicationModel: an installed package and its folder.
using Windows.Storage;

namespace Windows.ApplicationModel
{
    public class Package
    {
        public StorageFolder InstalledLocation { get; set; }
    }
}
