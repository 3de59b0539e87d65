/*
 * Provides a COM-visible entry point that rewrites a JSON request string before handing it, with
 * the three callbacks, to a new VantageRpcClient. The rewrite adds a clientId from the current
 * app's Brand. For the NeedRefresh command under the UI update contract, it also replaces payload
 * with the folder the request interceptor currently uses.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using GarneVel.Utilities;
using Evritra.VantageService.Utilities;

/// <summary>
/// Contract and command keys and values that PreprocessRequest matches against the parsed request.
/// </summary>
internal static class RpcRequestConstants
{
    public const string ContractKey = "contract";
    public const string CommandKey = "command";
    public const string UIContract = "Vantage.UpdateUI";
    public const string RefreshCommand = "NeedRefresh";
}

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class VantageRpcClientWrapper
    {
        public VantageRpcClient MakeRequestAsync(String request, object successCallback, object errorCallback, object progressCallback)
        {
            request = PreprocessRequest(request);

            VantageRpcClient vantageRpcClient = new VantageRpcClient();
            vantageRpcClient.MakeRequestAsync(request, successCallback, errorCallback, progressCallback);
            // The started client is returned so the caller can hold on to the running request.
            return vantageRpcClient;
        }

        /// <summary>
        /// To handle special cases in the context of injection environment
        /// </summary>
        private string PreprocessRequest(string request)
        {
            try
            {
                var rpcRequestObject = JObject.Parse(request);

                // special cases
                if (rpcRequestObject[RpcRequestConstants.ContractKey]?.ToString() == RpcRequestConstants.UIContract)
                {
                    if (rpcRequestObject[RpcRequestConstants.CommandKey]?.ToString() == RpcRequestConstants.RefreshCommand)
                    {
                        // CurrentUsingFolder overwrites any payload the caller sent.
                        rpcRequestObject["payload"] = WebView2RequestInterceptor.GetInstance().CurrentUsingFolder;
                    }
                }

                // Added to every request that parses, whatever its contract.
                rpcRequestObject["clientId"] = AppIdentify.GetCurrentVantageApp()?.Brand;
                request = rpcRequestObject.ToString();
            }
            catch (Exception e)
            {
                // If parsing or rewriting fails, the error is logged and the request string is
                // passed on unchanged.
                LogUtil.Logger.Error("Exception while PreprocessRequest. ErrMsg: " + e.Message);
            }

            return request;
        }
    }
}
