/*
 * Answers a QuickClean lock-state query by reading the current state from the shared QuickClean
 * agent and returning it inside a JSON-serialized key/value capability. The incoming payload and
 * progress callback are ignored.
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
    class GetLockState
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            // The key is the command name, so the caller can match the reply to its query, and the
            // value is the state's ToString text.
            Capability capability = new Capability()
            {
                Key = QuickCleanConstants.Get.CommandName_GetLockState,
                Value = QuickCleanAgent.Instannce.GetLockState().ToString()
            };

            return new Response(){
                Type = ResponseType.RESULT,
                Payload = JsonConvert.SerializeObject(capability),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }
    }
 }
