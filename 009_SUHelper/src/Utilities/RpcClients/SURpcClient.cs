namespace SUHelper.Utilities.RpcClients
{
    /// <summary>
    /// Adapts the underlying RPC client to IRpcClient; each instance creates one client in its
    /// constructor.
    /// </summary>
    public class SURpcClient : IRpcClient
    {
        GarneVel.RpcClient _rpcClient;
        public SURpcClient() 
        {
            _rpcClient = new GarneVel.RpcClient("00000000-0000-0000-0000-000000000000");
        }

        public string MakeRequest(string request) 
        {
            return _rpcClient.MakeRequest(request);
        }
    }
}
