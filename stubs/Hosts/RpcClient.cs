// Stand-in for GarneVel.RpcClient, the client of the service's RPC endpoint: it hands the request
// JSON to the add-in host of this process (ServiceHost.AddinHost.Current) and returns the response
// JSON; progress responses go to the progress callback until it answers Cancel. A process with no host
// of its own (a console client) gets one over the add-in assemblies of the folder that VANTAGE_ADDINS
// names, as the service loads its installed add-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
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

        public delegate RpcCallbackResult ProgressCallBack(string progress);

        public delegate RpcCallbackResult HeartBeatCallBack();

        public string EndpointId { get; }

        public string MakeRequest(string request, ProgressCallBack progressCallback, HeartBeatCallBack heartbeatCallback = null)
        {
            var host = AddinHost.Current ?? StartHost() ?? throw new InvalidOperationException("The service endpoint " + EndpointId + " is not reachable");
            var cancelled = false;
            return host.HandleRequest(request, progress =>
            {
                if (!cancelled && progressCallback != null)
                {
                    cancelled = progressCallback(progress) == RpcCallbackResult.Cancel;
                }
            });
        }

        public string MakeRequest(string request) => RpcServer.TryRequest(EndpointId, request, out var response) ? response : MakeRequest(request, null, null);

        /// <summary>Loads every assembly of the add-in folder that this process has not loaded yet; those with no add-in add nothing.</summary>
        private static AddinHost StartHost()
        {
            var folder = Environment.GetEnvironmentVariable("VANTAGE_ADDINS");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return null;
            }
            var host = new AddinHost();
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(file).Name;
                    if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name))
                    {
                        host.Load(file);
                    }
                }
                catch (Exception e)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Warn($"{file} is not loaded: {e.Message}");
                }
            }
            return host;
        }
    }
}
