using System;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    /// <summary>
    /// The payload is a LocalSetting (Component, Key, Value, UserName).
    /// </summary>
    public static class DeleteTableCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                var localSetting = Serialization<LocalSetting>.FromJson(payload);
                if (!LocalSettingsDb.DeleteTable(localSetting))
                {
                    response.ErrorCode = 498;
                    response.ErrorDesc = "DeleteTable failed";
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = "DeleteTable exception:" + e.Message;
            }

            return response;
        }
    }
}
