/*
 * Runs data collection and upload as a chain of gated checks while a background timer sends
 * progress events. The base URI comes from machine settings, and a TokenManager and a VPPService
 * are built from it. The session must be active, the device must pass the service's device check,
 * and an access token must be obtained before collection runs. Each step runs only while the code
 * still counts as success, so the first failure's code is the one reported. Both outcomes return a
 * Result response whose JSON payload repeats the code and its message.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.PayloadTypes.VPPContract;
using GarneVel.VirtualExpertAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;
using VPPWrapper;

namespace GarneVel.VirtualExpertAddin.ContractHandlers.VPPContract
{
    public static class CollectDataCommand
    {
        /// <summary>
        /// Milliseconds between onGoing events. KeepLive fires on multiples of its one-second tick,
        /// so 5000 gives one event at the start and then one about every five seconds.
        /// </summary>
        private const int ProgressInterval = 5000;
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("CollectDataCommand handle()");
            // Zero is the starting status, and every later step tests it with ErrorUtils.IsSuccess
            // before doing any work.
            var errorCode = 0;
            // The callback may be null, as when the scheduler starts collection, so the event is
            // raised through a null-conditional call.
            var keeplive = new KeepLive((times)=> {
                progressCallback?.Invoke(new Response
                {
                    Type = ResponseType.Event,
                    Payload = "onGoing"
                });
            },ProgressInterval);
            keeplive.StartKeepLive();
            try
            {
                // get ve-bff base uri
                var veBffBaseUri = AddinSettingHelper.Read("veBffBaseUri");
                // AddinSettingHelper returns an empty string when the read throws, so both a
                // missing setting and a failed read are reported as session not active.
                if (string.IsNullOrEmpty(veBffBaseUri))
                {
                    LogUtil.Logger.Error("Failed to collect data. User session not active");
                    errorCode = (int)ErrorCode.ErrorCollectDataUserSessionNotActive;
                }
                else 
                {
                    // Both objects share the base URI. TokenManager creates its HTTP client only
                    // for a non-empty URI, which the check above guarantees.
                    var tokenManager = new TokenManager(veBffBaseUri);
                    var vppService = new VPPService(veBffBaseUri);

                    // check user session is active or not
                    if (!tokenManager.IsUserSessionActive())
                    {
                        LogUtil.Logger.Error("Failed to collect data. User session not active");
                        errorCode = (int)ErrorCode.ErrorCollectDataUserSessionNotActive;
                    }

                    // check for device authorization
                    if (ErrorUtils.IsSuccess(errorCode))
                    {
                        var isEvritraDevice = vppService.IsEvritraDevice().GetAwaiter().GetResult();
                        if (!isEvritraDevice)
                        {
                            LogUtil.Logger.Error("Failed to collect data. This is not a Evritra Device");
                            errorCode = (int)ErrorCode.ErrorCollectableDeviceCheck;
                        }
                    }

                    // get access token
                    if (ErrorUtils.IsSuccess(errorCode))
                    {
                        // Fetching the access token also replaces the stored refresh token. A null
                        // or empty result covers several cases: no stored token, a failed refresh
                        // call, or a response without an access token.
                        var accessTokenTask = tokenManager.FetchAccessTokenAsync();
                        var accessToken = accessTokenTask.GetAwaiter().GetResult();
                        if (String.IsNullOrEmpty(accessToken))
                        {
                            LogUtil.Logger.Error("Failed to collect data. Could not fetch access token");
                            errorCode = (int)ErrorCode.ErrorCollectDataAccessTokenNull;
                        }
                        else
                        {
                            // collect and upload data
                            var collectDataTask = vppService.CollectDataAsync(accessToken);
                            // The async calls are awaited synchronously and their exceptions are
                            // not caught here. The finally block below still stops the timer
                            // before an exception leaves the method.
                            var collectDataStatus = collectDataTask.GetAwaiter().GetResult();
                            if (!collectDataStatus)
                            {
                                LogUtil.Logger.Error("Failed to collect data");
                                errorCode = (int)ErrorCode.Failed;
                            }
                        }
                    }
                }
            }
            finally
            {
                keeplive.StopKeepLive();
            }
            if (ErrorUtils.IsSuccess(errorCode))
            {
                return new Response
                {
                    ErrorCode = (int)ErrorCode.Success,
                    ErrorDesc = ErrorUtils.ToMessage(ErrorCode.Success),
                    Payload = new CollectDataResponse
                    {
                        LastError = (int)ErrorCode.Success,
                        LastErrorMessage = ErrorUtils.ToMessage(ErrorCode.Success)
                    }.ToJson(),
                    Type = ResponseType.Result
                };
            }
            else
            {
                return new Response
                {
                    ErrorCode = errorCode,
                    ErrorDesc = ErrorUtils.ToMessage(ErrorUtils.ToErrorCode(errorCode)),
                    Payload = new CollectDataResponse
                    {
                        LastError = errorCode,
                        LastErrorMessage = ErrorUtils.ToMessage(ErrorUtils.ToErrorCode(errorCode))
                    }.ToJson(),
                    Type = ResponseType.Result
                };
            }

        }
    }
}
