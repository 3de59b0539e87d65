// Stand-in for GarneVel.RpcClient, the client of the service's RPC endpoint: it hands the request
// JSON to the add-in host of this process (ServiceHost.AddinHost.Current) and returns the response
// JSON; progress responses go to the progress callback until it answers Cancel.
using System;
using ServiceHost;
using GarneVel.RpcCommon;

namespace GarneVel.RpcCommon
{
    public enum RpcCallbackResult
    {
        Success,
        Cancel
    }
}

namespace GarneVel
{
    public class RpcClient
    {
        public RpcClient(string endpointId)
        {
            EndpointId = endpointId;
        }

        public string EndpointId { get; }

        public string MakeRequest(string request, Func<string, RpcCallbackResult> progressCallback, Func<RpcCallbackResult> heartbeatCallback)
        {
            var host = AddinHost.Current ?? throw new InvalidOperationException("The service endpoint " + EndpointId + " is not reachable");
            var cancelled = false;
            return host.HandleRequest(request, progress =>
            {
                if (!cancelled && progressCallback != null)
                {
                    cancelled = progressCallback(progress) == RpcCallbackResult.Cancel;
                }
            });
        }
    }
}
