/*
 * Sends one auto-update command over an IRpcClient and turns the reply into an AutoUpdateResult.
 * ComposeRequest wraps the options in an envelope whose payload is itself JSON text. DoAutoUpdate
 * sends it and unwraps the reply in two stages, and ParseAutoUpdateStatus maps the resulting
 * status string.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using SUHelper.Contract;
using SUHelper.Enum;
using SUHelper.Utilities.RpcClients;
using System;

namespace SUHelper
{
    public interface ISUAgent
    {
        AutoUpdateResult DoAutoUpdate(Options options);
    }

    public class SUAgent : ISUAgent
    {
        IRpcClient _suRpcClient;

        public SUAgent(IRpcClient rpcClient) 
        {
            _suRpcClient = rpcClient;
        }

        /// <summary>
        /// Any failure yields UnexpectedError instead of propagating. That covers a nonzero
        /// ErrorCode, an exception from the RPC call or the JSON handling, and a status
        /// ParseAutoUpdateStatus does not know.
        /// </summary>
        public AutoUpdateResult DoAutoUpdate(Options options) 
        {
            var result = AutoUpdateResult.Success;
            try
            {
                var request = ComposeRequest(options);
                Response response = JsonConvert.DeserializeObject<Response>(_suRpcClient.MakeRequest(request));
                if (response.ErrorCode == 0)
                {
                    // The reply's Payload is a JSON string of its own, so it is deserialized
                    // separately to reach Status.
                    var suResponse = JsonConvert.DeserializeObject<AutoUpdateResponse>(response.Payload);
                    result = ParseAutoUpdateStatus(suResponse.Status);
                }
                else
                {
                    result = AutoUpdateResult.UnexpectedError;
                }
            }
            catch 
            {
                result = AutoUpdateResult.UnexpectedError;
            }
            
            return result;
        }

        /// <summary>
        /// Only "0" and "21" are recognized; anything else, including null, throws. DoAutoUpdate
        /// catches this, but other callers must handle the exception themselves.
        /// </summary>
        public AutoUpdateResult ParseAutoUpdateStatus(string status) 
        {
            var result = AutoUpdateResult.Success;
            switch (status)
            {
                case "0":
                    result = AutoUpdateResult.Success;
                    break;
                case "21":
                    result = AutoUpdateResult.SUAddinIsBusy;
                    break;
                default:
                    throw new Exception("Unknown Status");
            }

            return result;
        }

        /// <summary>
        /// Serializes twice: the options become the Payload string, then the whole envelope is
        /// serialized, so the payload appears as escaped JSON text inside the outer object.
        /// </summary>
        public string ComposeRequest(Options options) 
        {
            var optionRequest = new AutoUpdateOptions(options);
            var requst = new AutoUpdateRequest() 
            {
                Contract = Constants.SUContract,
                Command = Constants.AutoUpdateCommand,
                ClientId = Constants.ClientId,
                Payload = JsonConvert.SerializeObject(optionRequest)
            };

            return JsonConvert.SerializeObject(requst);
        }
    }
}
