/*
 * Applies a QuickClean lock time sent as a JSON capability request. The value is converted to an
 * integer and passed to the shared QuickClean agent, and the request itself is echoed back as the
 * response payload.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities;
using ThinkKBDAddin.Entry.Agents;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.ContractHandlers.QuickCleanHandler
{
    class SetLockTime
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            // Starts as a success with an empty payload, which is exactly what the caller gets
            // when the payload fails to deserialize or carries a different key.
            Response response = new Response() {
                Type = ResponseType.RESULT,
                Payload = "",
                ErrorCode = 0,
                ErrorDesc = "Success"
            };

            CapabilityRequest capabilityReq = payload.FromJson<CapabilityRequest>();
            if (capabilityReq != null && capabilityReq.Key.Equals(QuickCleanConstants.Get.CommandName_SetLockTime))
            {
                // Non-numeric text makes Convert.ToInt32 throw, so the agent is not called and the
                // exception leaves this handler.
                var lockTime = Convert.ToInt32(capabilityReq.Value);
                response.Payload = capabilityReq.ToJson();
                QuickCleanAgent.Instannce.SetLockTime(lockTime);
            }

            return response;
        }
    }
 }
