// Stand-in for the WinRT namespace Windows.Storage: a folder and its path.
namespace Windows.Storage
{
    public class StorageFolder
    {
        public string Path { get; set; }
    }
}
