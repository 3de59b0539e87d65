/*
 * Starts a user session from a JSON payload that carries a base URI and a wust value. The URI is
 * validated and stored first. Only if that succeeds does a TokenManager built on the same URI
 * exchange the wust for a token set and keep its refresh token in the credential store. Each step
 * yields an integer code, and the first failing code decides the response, whose Payload is the
 * plain text Success or Failure.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract;
using GarneVel.VirtualExpertAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.VirtualExpertAddin.ContractHandlers.UserSessionContract
{
    public static class InitiateSessionCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("InitiateSessionCommand handle()");
            var request = UserSessionInformation.FromJson(payload);

            var errorCode = StoreVEBaseUri(request.VeBffBaseUri);
            if (ErrorUtils.IsSuccess(errorCode))
            {
                //Exchange and store the token.
                var tokenManager = new TokenManager(request.VeBffBaseUri);
                // Blocks on the async exchange. GetResult rethrows any exception unwrapped, and
                // nothing here catches it, so it reaches the caller. If this step fails, the base
                // URI has already been stored.
                errorCode = tokenManager.ExchangeAndStoreUdsTokenAsync(request.Wust).GetAwaiter().GetResult();
            }
            
            //Return success, if all steps are completed.
            if (ErrorUtils.IsSuccess(errorCode))
            {
                return new Response()
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = ErrorCode.Success.ToMessage(),
                    Payload = "Success",
                    Type = ResponseType.Single
                };
            }
            else
            {
                return new Response()
                {
                    ErrorCode = errorCode,
                    ErrorDesc = ErrorUtils.ToErrorCode(errorCode).ToMessage(),
                    Payload = "Failure",
                    Type = ResponseType.Single
                };
            }

        }

        /// <summary>
        /// Accepts only well-formed absolute URIs. Null or a relative string such as api/v1 gives
        /// InvalidBaseUri without writing anything, and a write that returns false gives
        /// StoreBaseUriFailed.
        /// </summary>
        private static int StoreVEBaseUri(string baseUri)
        {
            if (Uri.IsWellFormedUriString(baseUri, UriKind.Absolute))
            {
                var storeResult = AddinSettingHelper.Write(AddinSettingKeys.VeBffBaseUriKey, baseUri);
                if (!storeResult)
                {
                    //failed to store BaseUri
                    LogUtil.Logger.Debug($"Failed to store ve bff base uri");
                    return (int)ErrorCode.StoreBaseUriFailed;
                }
            }
            else
            {
                return (int)ErrorCode.InvalidBaseUri;
            }
            return (int)ErrorCode.Success;
        }
    }

}
