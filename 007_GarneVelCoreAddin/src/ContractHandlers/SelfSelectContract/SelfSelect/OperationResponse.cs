/*
 * Wraps one operation outcome so that it serializes as a JSON object with a single "result" field.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    public class OperationResponse:Serialization<OperationResponse>
    {
        [JsonProperty("result")]
        public object Result { get; set; }
    }
}
