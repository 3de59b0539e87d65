/*
 * Answers a QuickClean time-remaining query by asking the shared QuickClean agent for the
 * remaining time and returning its ToString text inside a JSON-serialized capability keyed by the
 * command name. The payload and progress callback are not used.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{
    class GetTimeRemaining
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            Capability capability = new Capability()
            {
                Key = QuickCleanConstants.Get.CommandName_GetTimeRemaining,
                Value = QuickCleanAgent.Instannce.GetTimeRemaining().ToString()
            };

            // Error code 0 and "Success" are fixed here; an exception from the agent propagates to
            // the caller instead of becoming an error response.
            return new Response(){
                Type = ResponseType.RESULT,
                Payload = JsonConvert.SerializeObject(capability),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }
    }
 }
