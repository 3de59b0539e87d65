/*
 * Looks up a setting by key in the in-memory cloud settings held by AddinEnvironment, taking the
 * key from a JSON request. A missing key, or a present key mapped to null, gives KeyNotFoundError
 * with an empty Payload. Otherwise the value is returned as JSON with a success code.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.VirtualExpertAddin.ContractHandlers.UserSessionContract
{
    public static class ReadSettingCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("ReadSettingCommand handle()");
            var request = ReadSettingRequest.FromJson(payload);
            var response = new ReadSettingResponse();
            if (AddinEnvironment.CloudSettings.ContainsKey(request.Key))
            {
                response.Value = AddinEnvironment.CloudSettings[request.Key];
            }

            // The outcome depends on the value alone, so an existing key whose stored value is
            // null is reported the same way as an absent key.
            var errorCode = response.Value is null ? (int)ErrorCode.KeyNotFoundError : (int)ErrorCode.Success;
            if (ErrorUtils.IsSuccess(errorCode))
            {
                return new Response()
                {
                    ErrorCode = (int)ErrorCode.Success, 
                    ErrorDesc = ErrorCode.Success.ToMessage(),
                    Payload = response.ToJson(),
                    Type = ResponseType.Single
                };
            }
            else
            {
                return new Response()
                {
                    ErrorCode = errorCode,
                    ErrorDesc = ErrorUtils.ToErrorCode(errorCode).ToMessage(),
                    Payload = "",
                    Type = ResponseType.Single
                };
            }
        }
    }
}
