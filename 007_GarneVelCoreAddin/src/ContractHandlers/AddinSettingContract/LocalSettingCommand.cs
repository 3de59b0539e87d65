/*
 * Shared body of the local-setting contract handlers: each handler passes its command name and one
 * LocalSettingsDb call, and this class runs the call and turns its result into a Response.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract
{
    /// <summary>
    /// Runs one LocalSettingsDb call on the payload, a LocalSetting (Component, Key, Value, UserName).
    /// A call answering false, or throwing, gives ErrorCode 498; any other answer is the payload.
    /// </summary>
    internal static class LocalSettingCommand
    {
        internal static Response Handle(string command, string payload, Func<LocalSetting, object> call)
        {
            // Starts as success; only the failure paths below change it.
            var response = new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            try
            {
                var result = call(Serialization<LocalSetting>.FromJson(payload));
                // A bool result carries only success or failure, so true leaves Payload null.
                if (result is bool succeeded)
                {
                    if (!succeeded)
                    {
                        response.ErrorCode = 498;
                        response.ErrorDesc = command + " failed";
                    }
                }
                else
                {
                    // A string result is passed through unchanged; any other object is serialized
                    // to JSON, and a null result leaves Payload null.
                    response.Payload = result as string ?? result?.ToJson();
                }
            }
            catch (Exception e)
            {
                // Payload parse errors land here too, with the same 498 code that a false result
                // gives.
                LogUtil.Logger.Error(e.Message);
                response.ErrorCode = 498;
                response.ErrorDesc = command + " exception:" + e.Message;
            }

            return response;
        }
    }
}
