using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;
using Evritra.VantageService.Utilities.LogUtil;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// Interface for network detection.
    /// </summary>
    public interface INetworkDetector
    {
        /// <summary>
        /// Determine whether the network is available.
        /// </summary>
        /// <returns></returns>
        bool IsNetworkingAvailable();
    }

    /// <summary>
    /// The implementation of INetworkDetector
    /// </summary>
    public class NetworkDetector : INetworkDetector
    {
        /// <summary>
        /// Determine whether the network is available.
        /// </summary>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public bool IsNetworkingAvailable()
        {
            // This only shows that some interface other than loopback or tunnel is up. It does not
            // show that any remote host is reachable.
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
