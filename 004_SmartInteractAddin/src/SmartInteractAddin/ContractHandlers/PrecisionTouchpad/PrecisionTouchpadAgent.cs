/*
 * Answers the precision touchpad requests with a JSON payload that pairs a cached support flag
 * with the touchpad status read from the registry at that moment. The agent is a lazily created
 * singleton, and building it asks another service over RPC whether the feature is supported. Get
 * only reads the status. Set sends a toggle key chord when the requested status differs from the
 * current one. The system-change call watches the registry key for a set number of milliseconds,
 * sends a Pending response at the start and after each change, and ends with a Complete response.
 */
namespace SmartInteractAddin.ContractHandlers.PrecisionTouchpad
{
    using Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad;
    using GarneVel;
    using Evritra.VantageService.Utilities;
    using LogUtil = Evritra.VantageService.Utilities.LogUtil;
    using Evritra.VantageService.Utilities.Contract;
    using System;
    using System.Diagnostics;
    using System.Threading;

    class PrecisionTouchpadAgent
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once even under concurrent first
        /// calls, so the RPC support query runs at most once per process.
        /// </summary>
        private static Lazy<PrecisionTouchpadAgent> _instance = new Lazy<PrecisionTouchpadAgent>(() => new PrecisionTouchpadAgent());
        /// <summary>
        /// Assigned only in Initialize, which runs from the constructor. Every response in this
        /// process therefore reports the support value found at first use.
        /// </summary>
        private bool _support;
        public static PrecisionTouchpadAgent GetInstance()
        {
            return _instance.Value;
        }

        private PrecisionTouchpadAgent()
        {
            LogUtil.Logger.Info("PrecisionTouchpadAgent");
            Initialize();
        }

        private void Initialize()
        {
            _support = DoesSupportPrecisionTouchPad();
            LogUtil.Logger.Info("Support: " + _support.ToString());
        }

        /// <summary>
        /// The request and callback are not used here. The status is read fresh from the registry
        /// on each call.
        /// </summary>
        public Response GetPrecisionTouchPad(Request request, Action<Response> reportProgress)
        {
            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                Type = ResponseType.Complete
            };

            return response;
        }

        public Response SetPrecisionTouchPad(Request request, Action<Response> reportProgress)
        {
            if (request.Payload != null)
            {
                 SetRequestPayload SetRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<SetRequestPayload>(request.Payload);
                // The key chord toggles the touchpad and has no way to set a target state, so it
                // is sent only when the state differs. For example, a request for 1 when the
                // registry reads 0 sends the chord, while a request for 0 when it reads 0 sends
                // nothing.
                if (SetRequest.Status != PrecisionTouchpadHelper.TouchPadStatus())
                {
                    PrecisionTouchpadHelper.SendCtrlWinF24();
                }
            }

            Response response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                Type = ResponseType.Complete
            };

            return response;
        }

        public Response GetPrecisionTouchPadOnSystemChange(Request request, Action<Response> reportProgress)
        {
            // With no payload there is nothing to wait for, so the current status goes back at
            // once as Complete.
            if (request.Payload == null)
            {
                Response response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                    Type = ResponseType.Complete
                };

                return response;
            }

            GetSystemChangePayload GetSystemChange = Newtonsoft.Json.JsonConvert.DeserializeObject<GetSystemChangePayload>(request.Payload);
            // A Duration of zero is treated the same way as a missing payload.
            if (GetSystemChange.Duration == 0)
            {
                Response response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                    Type = ResponseType.Complete
                };

                return response;
            }

            // This is null when the Status subkey does not exist, which is why the Close at the
            // end is guarded.
            var regKeyTouchPad = PrecisionTouchpadHelper.RegOpenTouchPadKey();

            // This constructor cancels the source after Duration milliseconds. Its token's
            // WaitHandle then becomes signalled and ends the wait loop.
            using (CancellationTokenSource cts = new CancellationTokenSource(GetSystemChange.Duration))
            {
                // The event is auto-reset and has a unique name, so each registry notification
                // releases exactly one WaitAny and then clears itself.
                using (var ewh = new EventWaitHandle(false, EventResetMode.AutoReset, Guid.NewGuid().ToString()))
                {
                    WaitHandle[] handles = { ewh , cts.Token.WaitHandle };
                    // The notification is one-shot: it signals the event once and must be armed
                    // again after each change, which the loop does when index is 0.
                    PrecisionTouchpadHelper.RegNotifyTouchPadChangeKeyValue(regKeyTouchPad, ewh);
                    while (true)
                    {
                        // The first Pending response carries the starting status before any wait.
                        // Later ones follow each registry change.
                        if (reportProgress != null)
                        {
                            // Exceptions thrown by the caller's callback are logged and swallowed,
                            // so a failing listener does not stop the watch before the timeout.
                            try
                            {
                                Response rsp = new Response
                                {
                                    ErrorCode = 0,
                                    ErrorDesc = "Succeed",
                                    Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                                    Type = ResponseType.Pending
                                };
                                reportProgress(rsp);                           
                            }
                            catch (OperationCanceledException)
                            {
                                LogUtil.Logger.Debug("OperationCanceledException request has been canceled");
                            }
                            catch (Exception)
                            {
                                LogUtil.Logger.Debug("Exception request has been canceled");
                            }
                        }

                        // Index 0 means the touchpad key changed. Index 1 means the Duration timer
                        // fired.
                        int index = WaitHandle.WaitAny(handles);
                        if (index == 0)
                        {
                            PrecisionTouchpadHelper.RegNotifyTouchPadChangeKeyValue(regKeyTouchPad, ewh);
                        }
                        else if (index == 1)
                        {                          
                            break;
                        }                 
                    }
                }
            }
            
            if (regKeyTouchPad != null)
            {
                regKeyTouchPad.Close();
            }

            // This final Complete response is sent only after the timeout, never on a change
            // alone.
            Response responseComplete = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = new ResponsePayload(_support, PrecisionTouchpadHelper.TouchPadStatus()).ToJson(),
                Type = ResponseType.Complete
            };

            return responseComplete;
        }

        /// <summary>
        /// Sends the Get-PrecisionTouchPadSupport command on the SystemManagement.WMI contract
        /// through RpcClient and parses the support value from the reply payload. A null payload or
        /// any exception yields false.
        /// </summary>
        public bool DoesSupportPrecisionTouchPad()
        {
            try
            {
                var rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
                var requestStr = new Request
                {
                    Contract = "SystemManagement.WMI",
                    Command = "Get-PrecisionTouchPadSupport",
                    Payload = string.Empty
                }.ToJson();
                var rspFromIM = rpcClient.MakeRequest(requestStr, null, null);
                LogUtil.Logger.Info(rspFromIM);
                var rspFromIMObject = Response.FromJson(rspFromIM);
                var payload = rspFromIMObject.Payload;
                if (payload != null)
                {
                    var response = ResponseSupportPayload.FromJson(payload);
                    return response.Support();
                }

                return false;
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Info(exception.ToString());
            }

            return false;
        }
    }
}
