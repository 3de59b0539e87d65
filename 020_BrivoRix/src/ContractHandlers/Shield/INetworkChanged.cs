/*
 * Single-method contract for receiving notice that the network has changed.
 */
namespace BrivoRix.ContractHandlers.Shield
{
    public interface INetworkChanged
    {
        void NotifyNetworkChanged();
    }
}
