/*
 * Reads a machine-level setting whose key is the raw payload and returns its value as JSON in the
 * Payload. ErrorCode is never set, so it keeps its default, and a read that throws yields an
 * empty-string value.
 */
using GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract;
using GarneVel.VirtualExpertAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GarneVel.VirtualExpertAddin.ContractHandlers.UserSessionContract
{
    public static class ReadSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null) 
        {
            LogUtil.Logger.Trace("ReadSettingCommand.Handle");
            var value = AddinSettingHelper.Read(payload);
            return new Response
            {
                Payload = new ReadSettingResponse
                {
                    Value = value
                }.ToJson()

            };
        }
    }
}
