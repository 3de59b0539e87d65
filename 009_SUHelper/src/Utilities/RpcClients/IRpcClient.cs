/*
 * Sends a request string and returns the reply string, so SUAgent can work over any transport.
 */
namespace SUHelper.Utilities.RpcClients
{
    public interface IRpcClient
    {
        string MakeRequest(string request);
    }
}
