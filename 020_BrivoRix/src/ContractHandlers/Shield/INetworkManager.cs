/*
 * Contract answering three yes or no questions about the current network.
 */
namespace BrivoRix.ContractHandlers.Shield
{
    public interface INetworkManager
    {
        bool IsNetworkAvailable();

        bool IsConnectedToWifi();

        bool IsPublicNetwork();
    }
}
