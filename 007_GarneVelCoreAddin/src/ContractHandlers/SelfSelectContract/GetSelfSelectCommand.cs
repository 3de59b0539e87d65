/*
 * Answers a get request by reading the stored self-select settings through the shared agent and
 * returning them as JSON with error code 0; the incoming payload is not used.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract
{
    public class GetSelfSelectCommand
    {
        public static Response Handle(string payload, Action<Response> reportProgress)
        {
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = SelfSelectAgent.GetInstance().GetConfig()?.ToJson()
            };
        }
    }
}
