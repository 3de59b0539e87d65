/*
 * An enum with two stages: DownloadPackages is 0 and InstallPackages is implicitly 1.
 */
namespace Evritra.SystemUpdate
{
    public enum Stage
    {
        DownloadPackages = 0, 
        InstallPackages
    }
}
