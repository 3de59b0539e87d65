/*
 * Sends string requests through an RpcClient bound to a fixed identifier, passing null for its two
 * extra arguments.
 */
using Evritra.VantageService.Utilities;

namespace GarneVel.SystemUpdateAddin.Utilities.RpcClients
{
    public class SURpcClient: IRpcClient
    {
        private RpcClient _rpcClient;

        public SURpcClient()
        {
            _rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        }
        public string MakeRequest(string request)
        {
            return _rpcClient.MakeRequest(request, null, null);
        }
    }
}
