namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// NetworkDetector class
    /// </summary>
    public class NetworkDetector : INetworkDetector
    {
        /// <summary>
        /// Check if network is available
        /// </summary>
        /// <returns>Returns true if network is available</returns>
        public bool IsNetworkingAvailable()
        {
            // Instance wrapper so the static check can sit behind INetworkDetector.
            return NetworkingUtils.IsNetworkingAvailable();
        }
    }
}
