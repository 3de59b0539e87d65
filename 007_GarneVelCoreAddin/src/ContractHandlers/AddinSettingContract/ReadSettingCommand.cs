/*
 * Handles a read-setting request by handing its payload to the shared LocalSettingCommand handler,
 * with a read from LocalSettingsDb.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    public static class ReadSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            // The "ReadSetting" name and the LocalSettingsDb.ReadSetting delegate are what tell
            // the shared handler to read.
            return LocalSettingCommand.Handle("ReadSetting", payload, localSetting => LocalSettingsDb.ReadSetting(localSetting));
        }
    }
}
