/*
 * Holds fixed strings: navigation routes to the dependency and root-certificate install pages,
 * where a failed or upgrade query flag is added to the same XAML path, and the name of an event in
 * the Global namespace tied to the protocol RPC server.
 */
namespace GarneVel.Protocol
{
    internal sealed class Constants
    {
        public Constants()
        {
        }

        /// <summary>
        /// Routes
        /// </summary>
        public static readonly string InstallDependencyPage = "/Views/Dependency/InstallDependencyPage.xaml";
        public static readonly string InstallDependencyFailedPage = "/Views/Dependency/InstallDependencyPage.xaml?failed=true";
        public static readonly string InstallRootCertPage = "/Views/Dependency/InstallRootCertPage.xaml";
        public static readonly string InstallRootCertFailedPage = "/Views/Dependency/InstallRootCertPage.xaml?failed=true";
        public static readonly string UpgradingDependencyPage = "/Views/Dependency/InstallDependencyPage.xaml?upgrade=true";

        // Global Event Name
        public static readonly string RpcServerCreatedGlobalEventName = @"Global\ProtocolService.7791AFDA-1267-4B85-9255-B5568D4A9FDB";
    }
}
