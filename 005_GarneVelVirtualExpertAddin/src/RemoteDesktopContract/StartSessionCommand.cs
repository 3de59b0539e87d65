/*
 * Starts a remote session from a JSON payload holding a pin and reports the outcome, sending
 * progress responses while Rescue works. The integer Rescue returns serves both as the status and,
 * on success, as the value sent back in Pid. This code also declares the JSON request and response
 * shapes for the start, stop and current-session commands.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.RemoteDesktop;
using GarneVel.VirtualExpertAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class StartSessionCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("StartSessionCommand handle()");

            // Sends a Progress response every 5000 ms while the start call blocks. A null callback
            // simply produces no messages.
            var keepLive = new KeepLive(times => { 
                progressCallback?.Invoke(new Response
                {
                    Type = ResponseType.Progress,
                    Payload = "onGoing"
                }); 
            }, 5000);
            keepLive.StartKeepLive();

            int sessionExit;
            // The try holds both parsing and the start call, so the keepalive stops even if either
            // throws. The exception itself is not caught and passes on to the caller.
            try
            {
                var request = StartSessionRequest.FromJson(payload);

                var rescue = new Rescue();

                sessionExit = rescue.StartSession(request.Pin);
            }
            finally
            {
                keepLive.StopKeepLive();
            }
            
            // On success, the returned number is kept as Pid text. On failure, the same number
            // becomes ErrorCode and LastError, its message comes from ErrorUtils, and Pid is
            // empty.
            if (ErrorUtils.IsSuccess(sessionExit))
            {
                return new Response
                {
                    ErrorCode = (int) ErrorCode.Success,
                    ErrorDesc = ErrorCode.Success.ToMessage(),
                    Payload = new StartSessionResponse()
                    {
                        LastError = (int) ErrorCode.Success,
                        LastErrorMessage = ErrorCode.Success.ToMessage(),
                        Pid = sessionExit.ToString()
                    }.ToJson(),
                    Type = ResponseType.Single

                };
            }
            else
            {
                return new Response
                {
                    ErrorCode = sessionExit,
                    ErrorDesc = ErrorUtils.ToErrorCode(sessionExit).ToMessage(),
                    Payload = new StartSessionResponse()
                    {
                        LastError = sessionExit,
                        LastErrorMessage = ErrorUtils.ToErrorCode(sessionExit).ToMessage(),
                        Pid = ""
                    }.ToJson(),
                    Type = ResponseType.Single

                };
            }
        }
    }

    public class StartSessionRequest : Serialization<StartSessionRequest>
    {
        [JsonProperty("pin")]
        public string Pin { get; set; }
    }

    /// <summary>
    /// Response shape used by GetCurrentSessionCommand, where Pid is empty when no session is
    /// reported.
    /// </summary>
    public class GetCurrentSessionResponse : Serialization<GetCurrentSessionResponse>
    {
        [JsonProperty("lastError")]
        public int LastError { get; set; }

        [JsonProperty("lastErrorMessage")]
        public string LastErrorMessage { get; set; }

        [JsonProperty("pid")]
        public string Pid { get; set; }
    }

    /// <summary>
    /// Response shape for StopSessionCommand; it has no Pid.
    /// </summary>
    public class StopSessionResponse : Serialization<StopSessionResponse>
    {
        [JsonProperty("lastError")]
        public int LastError { get; set; }

        [JsonProperty("lastErrorMessage")]
        public string LastErrorMessage { get; set; }
    }

    public class StartSessionResponse : Serialization<StartSessionResponse>
    {
        [JsonProperty("lastError")]
        public int LastError { get; set; }

        [JsonProperty("lastErrorMessage")]
        public string LastErrorMessage { get; set; }

        [JsonProperty("pid")]
        public string Pid { get; set; }
    }
}
