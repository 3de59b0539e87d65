/*
 * IRpcClient that forwards each request unchanged to a GarneVel.RpcClient created with a fixed
 * identifier string.
 */
namespace SUHelper.Utilities.RpcClients
{
    public class SURpcClient : IRpcClient
    {
        GarneVel.RpcClient _rpcClient;
        public SURpcClient() 
        {
            _rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        }

        public string MakeRequest(string request) 
        {
            return _rpcClient.MakeRequest(request);
        }
    }
}
