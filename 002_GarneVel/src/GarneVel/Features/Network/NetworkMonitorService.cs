/*
 * Tracks whether the internet may be used and is reachable, caching the answer in
 * LastNetworkAvailable. On each platform network status change it raises NetworkChanged with
 * "available" or "unavailable". Reachability is false whenever the user has not agreed to internet
 * use, regardless of what the connectivity detector reports.
 */
using Evritra.VantageService.Utilities;
using GarneVel.Utilities;
using System;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace GarneVel.Features.Network
{
    public sealed class NetworkMonitorService : INetworkMonitorService
    {
        /// <summary>
        /// Created eagerly; the constructor subscribes to platform status changes and takes the
        /// first reading.
        /// </summary>
        public static NetworkMonitorService Instance { get; set; } = new NetworkMonitorService();

        private readonly IConnectivityDetector _connectivityDetector = new ConnectivityDetector();

        private NetworkMonitorService()
        {
            NetworkInformation.NetworkStatusChanged += OnNetworkStateChange;
            LastNetworkAvailable = IsInternetAccess();
        }

        /// <summary>
        /// Occurs when network changed.
        /// </summary>
        public event EventHandler<string> NetworkChanged;

        /// <summary>
        /// Gets a value indicating whether internet is available.
        /// </summary>
        public bool LastNetworkAvailable { get; internal set; }

        private bool IsInternetAccess()
        {
            if (!CtaTagDetector.UserAgreeInternet)
            {
                LogUtil.Logger.Info($"IsInternetAccess: False. User not agree to use internet.");
                return false;
            }
            bool result = _connectivityDetector.IsNetworkAvailable();
            LogUtil.Logger.Info($"IsInternetAccess: {result}");
            return result;
        }

        /// <summary>
        /// On a negative first check, it waits 3 seconds and checks once more before storing and
        /// raising the result. A positive result is reported at once; a negative one about 3
        /// seconds later.
        /// </summary>
        private async void OnNetworkStateChange(object sender)
        {
            bool isAvailable = IsInternetAccess();
            if (!isAvailable)
            {
                // Wait some time, since network info may not be get in time
                await Task.Delay(TimeSpan.FromSeconds(3));
                isAvailable = IsInternetAccess();
            }

            LastNetworkAvailable = isAvailable;
            // Raised on every platform notification, even when the value has not changed.
            NetworkChanged?.Invoke(sender, isAvailable ? "available" : "unavailable");
        }
    }
}
