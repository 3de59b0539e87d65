using System.Net.NetworkInformation;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// Class with utility methods to check internet availability.
    /// </summary>
    public static class NetworkingUtils
    {
        /// <summary>
        /// Checks whether a usable network adapter is up.
        /// </summary>
        /// <returns>Returns true if network is available</returns>
        public static bool IsNetworkingAvailable()
        {
            // The system-wide check runs first, and adapters are inspected only after it passes.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return false;
            }

            var adapters = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface n in adapters)
            {
                // Only adapter state is checked, not reachability. An adapter counts if it is up,
                // is not loopback or tunnel, and has no "virtual" in its name or description in
                // any case.
                if (n.OperationalStatus == OperationalStatus.Up &&
                    (n.NetworkInterfaceType != NetworkInterfaceType.Loopback) &&
                    (n.NetworkInterfaceType != NetworkInterfaceType.Tunnel) &&
                    (n.Description.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0) &&
                    (n.Name.IndexOf("virtual", System.StringComparison.OrdinalIgnoreCase) < 0) &&
                    (!n.Description.Equals("Microsoft Loopback Adapter", System.StringComparison.OrdinalIgnoreCase)))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
