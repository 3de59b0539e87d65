using System;
using GarneVel.CoreAddin.ContractHandlers.DeviceInfo.CommandHandlers;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.BiosAssistant
{
    /// <summary>
    /// Answers what the BIOS assistant decides its functions on: the BIOS and its embedded
    /// controller, as the firmware reports them.
    /// </summary>
    public static class BiosAssistantHandler
    {
        public static Response GetBiosCapability(string payload, Action<Response> progressCallback)
        {
            try
            {
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = MachineInfoCommand.GetBiosInfo().ToJson() };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "GetBiosCapability exception:" + e.Message };
            }
        }
    }
}
