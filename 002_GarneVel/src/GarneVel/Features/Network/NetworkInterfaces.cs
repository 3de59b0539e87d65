/*
 * Interfaces for watching and querying the network, and a detector that answers from the Windows
 * internet connection profile.
 */
using System;
using Windows.Networking.Connectivity;

namespace GarneVel.Features.Network
{
    public interface INetworkMonitorService
    {
        event EventHandler<string> NetworkChanged;

        bool LastNetworkAvailable { get; }
    }

    public interface IConnectivityDetector
    {
        bool IsNetworkAvailable();
    }

    /// <summary>Internet access as Windows reports it for the connection in use.</summary>
    public sealed class ConnectivityDetector : IConnectivityDetector
    {
        public bool IsNetworkAvailable()
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            // No profile, or any connectivity level short of InternetAccess (such as local-only),
            // counts as no network.
            return profile != null && profile.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
    }
}
