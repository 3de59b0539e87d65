/*
 * Contract handler for WriteSetting: LocalSettingCommand parses the payload as a LocalSetting,
 * hands it to LocalSettingsDb.WriteSetting and turns its outcome or exception into the Response.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    public static class WriteSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            return LocalSettingCommand.Handle("WriteSetting", payload, localSetting => LocalSettingsDb.WriteSetting(localSetting));
        }
    }
}
