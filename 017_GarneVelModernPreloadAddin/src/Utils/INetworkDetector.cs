// INetworkDetector as NetworkDetector.AnyNetwork.cs declares it (NetworkDetector.AnyNetwork.cs stays out of the build, see README).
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
}
