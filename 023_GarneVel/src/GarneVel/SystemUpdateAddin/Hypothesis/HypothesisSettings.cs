/*
 * Fetches device-filter settings over RPC when the lazily created singleton is first accessed, and
 * exposes them as one flag and two comma-separated lists. The constructor runs InitHypSettings. It
 * serializes a "calc" request for the "HypothesisGroups" variable, sends it through the static RPC
 * client, and unpacks the nested JSON payload into a CalcResult. ReloadHypSettings repeats that
 * fetch. When no settings are held, the getters fall back to defaults: the flag is true and both
 * lists are empty.
 */
using GarneVel.SystemUpdateAddin.PayloadTypes;
using GarneVel.SystemUpdateAddin.Utilities.RpcClients;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using System;
using System.Linq;
using Tvsu.Util.Log;

namespace GarneVel.SystemUpdateAddin.Hypothesis
{
    public class HypothesisSettings
    {
        /// <summary>
        /// Public and static, so replacing it before the first GetInstance call changes the client
        /// used by the initial fetch as well as by later reloads.
        /// </summary>
        public static IRpcClient _suRpcClient = new SURpcClient();
        private static readonly Lazy<HypothesisSettings> instance =
            new Lazy<HypothesisSettings>(() => new HypothesisSettings());
        private CalcResult _hypSettings;

        TvsuLogger tvsuLogger = TvsuLogger.Instance;

        private HypothesisSettings()
        {
            InitHypSettings();
        }

        public static HypothesisSettings GetInstance()
        {
            return instance.Value;
        }

        public bool SupportSystemUpdate
        {
            get
            {
                // Only the text "false", in any letter case, disables the flag. Null settings, a
                // missing value or any other text such as "no" all yield true.
                return _hypSettings == null || _hypSettings.SupportSystemUpdate == null || !_hypSettings.SupportSystemUpdate.ToLower().Equals("false");
            }
        }

        public string[] SupportSystemUpdatePfnList
        {
            get
            {
                // Splits on commas, trims each item and drops empty ones, so " a, ,b," becomes
                // ["a","b"]. Missing settings give an empty array, never null.
                return  _hypSettings != null && _hypSettings.SupportSystemUpdatePfnList != null ? 
                    _hypSettings.SupportSystemUpdatePfnList.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).ToArray() :
                    new string[0];
            }
        }

        public string[] SupportSystemUpdateProcList
        {
            get
            {
                // Parsed the same way as the PFN list: comma-split, trimmed, empties dropped.
                return _hypSettings != null && _hypSettings.SupportSystemUpdateProcList != null ? 
                    _hypSettings.SupportSystemUpdateProcList.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).ToArray() :
                    new string[0];
            }
        }

        public void ReloadHypSettings()
        {
            InitHypSettings();
        }

        private void InitHypSettings()
        {
            try
            {
                string request = ComposeCalcRequest();

                // Calls RPC with request, and wait for response
                string responsePayload = _suRpcClient.MakeRequest(request);
                var response = JsonConvert.DeserializeObject<Response>(responsePayload);

                // A nonzero error code clears the cached settings, so every getter reverts to its
                // default.
                if (response.ErrorCode == 0)
                {
                    var calcResponse = JsonConvert.DeserializeObject<CalcResponse>(response.Payload);
                    // The response payload is a second JSON string, so it is deserialized
                    // separately from the outer Response.
                    if (calcResponse != null && calcResponse.Result != null)
                    {
                        _hypSettings = calcResponse.Result;
                    }
                    else
                    {
                        _hypSettings = null;
                    }

                }
                else
                {
                    _hypSettings = null;
                }
            }
            catch 
            {
                // Any exception is only logged, whether from the RPC call, the JSON parsing or a
                // null response. _hypSettings keeps its previous value, which is null on the first
                // load and the earlier settings on a reload.
                tvsuLogger.Info("Fail to get hyp settings.");
            }
        }

        private string ComposeCalcRequest()
        {
            CalcOptions options = new CalcOptions("HypothesisGroups");

            // Payload carries the options as an already serialized JSON string, so the options end
            // up nested as a string inside the outer JSON.
            CalcRequest request = new CalcRequest()
            {
                Contract = "Utilities.DeviceFilter",
                Command = "calc",
                Payload = JsonConvert.SerializeObject(options)
            };

            return JsonConvert.SerializeObject(request);
        }
    }

}
