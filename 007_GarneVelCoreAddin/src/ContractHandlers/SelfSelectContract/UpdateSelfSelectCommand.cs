/*
 * Handles an update request by parsing the JSON payload into a settings object, handing it to the
 * shared agent and returning the agent's true or false as the result field.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class UpdateSelfSelectCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            var config = Serialization<SelfSelectConfig>.FromJson(payload);
            // The error code stays 0 even when the update fails; callers must read result to tell
            // the two apart.
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new OperationResponse() {Result = SelfSelectAgent.GetInstance().UpdateConfig(config)}.ToJson()
            };
        }
    }
}
