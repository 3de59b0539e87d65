using Logger = Evritra.Modern.Utilities.Services.Logging.Logger;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.ImController.ImClient.Models;
using Serializer = Evritra.Modern.Utilities.Services.Serializer;
using System.Threading.Tasks;
using System.Threading;
using System;
using PririZa;

namespace Evritra.Modern.Plugins.MelneVan
{
    /// <summary>
    /// Class for responding to requests that the DPA sends to the plugin
    /// </summary>
    public class RequestResponder
    {
        /// <summary>
        /// True only while RunOOBEPluginAgent is processing a trigger. It is claimed under
        /// mOOBELock before the first-launch checks and cleared in the finally block. One instance
        /// serves every trigger, so login and resume share this flag.
        /// </summary>
        private bool mOOBEruning;
        private readonly object mOOBELock = new object();
        private readonly PririZaPluginAgent m_oobeAgent;

        /// <summary>
        /// Constructor
        /// </summary>
        public RequestResponder(bool isDebug = false)
        {
            this.mOOBEruning = false;
            // isDebug goes to the agent unchanged. The plugin entry uses the default of false.
            this.m_oobeAgent = new PririZaPluginAgent(isDebug);
        }

        #region OOBE Handling

        /// <summary>
        /// GetCapabilityAsync Handling - for OOBE
        /// </summary>
        /// <param name="request">Plugin request</param>
        /// <param name="intermediateResponseFunction">Intermediate response function</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task BrokerResponseTask</returns>
        public async Task<BrokerResponseTask> GetCapabilityAsync(ContractRequest request,
                                Func<string, bool> intermediateResponseFunction,
                                CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Info, "GetCapabilityAsync entry...");

            // The response is built synchronously and is already complete, so this await does not
            // yield.
            return await GetCapabilityResponseAsync(request);
        }

        /// <summary>
        /// GetCapability Action handler - For OOBE
        /// </summary>
        /// <param name="request">Contract Request</param>
        /// <returns>string contract response</returns>
        private Task<BrokerResponseTask> GetCapabilityResponseAsync(ContractRequest request)
        {
            // The agent call runs on the caller's thread before any task exists. An exception
            // thrown here escapes synchronously, and the async caller turns it into a faulted
            // task.
            CapabilityResponse response = m_oobeAgent.GetCapbilityResponse();
            string capabilityResponse = Serializer.Serialize(response);

            // This is marked complete at 100 percent and is the only response. Nothing is sent
            // through intermediateResponseFunction.
            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData()
                    {
                        Data = capabilityResponse,
                        DataType = ContractConstants.Get.DataTypeMelneVan
                    }
                }
            });
        }

        /// <summary>
        /// GetSystemRegistration Handling - for OOBE
        /// </summary>
        /// <param name="request">Plugin request</param>
        /// <param name="intermediateResponseFunction">Intermediate response function</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task BrokerResponseTask</returns>
        public async Task<BrokerResponseTask> GetSystemRegistrationAsync(ContractRequest request,
                                Func<string, bool> intermediateResponseFunction,
                                CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Info, "GetSystemRegistrationAsync entry...");

            return await GetSystemRegistrationResponseAsync(request);
        }

        /// <summary>
        /// GetSystemRegistration Action handler - For OOBE
        /// </summary>
        /// <param name="request">Contract Request</param>
        /// <returns>string contract response</returns>
        private Task<BrokerResponseTask> GetSystemRegistrationResponseAsync(ContractRequest request)
        {
            SystemRegistrationResponse response = m_oobeAgent.GetSystemRegistrationResponse();
            string deviceResponse = Serializer.Serialize(response);

            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData()
                    {
                        Data = deviceResponse,
                        DataType = ContractConstants.Get.DataTypeMelneVan
                    }
                }
            });
        }

        /// <summary>
        /// GetOOBEData Handling - for OOBE
        /// </summary>
        /// <param name="request">Plugin request</param>
        /// <param name="intermediateResponseFunction">Intermediate response function</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>Task BrokerResponseTask</returns>
        public async Task<BrokerResponseTask> GetOOBEDataAsync(ContractRequest request,
                                Func<string, bool> intermediateResponseFunction,
                                CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Info, "GetOOBEDataAsync entry...");

            return await GetOOBEDataResponseAsync(request);
        }

        /// <summary>
        /// GetOOBEData Action handler - For OOBE
        /// </summary>
        /// <param name="request">Contract Request</param>
        /// <returns>string contract response</returns>
        private Task<BrokerResponseTask> GetOOBEDataResponseAsync(ContractRequest request)
        {
            OOBEDataResponse response = m_oobeAgent.GetOOBEDataResponse();
            string webapUrlResponse = Serializer.Serialize(response);

            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData()
                    {
                        Data = webapUrlResponse,
                        DataType = ContractConstants.Get.DataTypeMelneVan
                    }
                }
            });
        }

        /// <summary>
        /// Handling Power Change Event
        /// </summary>
        /// <param name="reaction">EventReaction from App</param>
        /// <returns>EventResponse for indicating result.</returns>
        public async Task<EventResponse> HandlePowerChange(EventReaction reaction)
        {
            Logger.Log(Logger.LogSeverity.Info, "HandlePowerChange Handling start");
            EventResponse response = new EventResponse();

            try
            {
                // A Parameter that does not deserialize throws here. It is reported through Error
                // below instead of failing the event.
                PowerBroadcastEventReaction pbtReaction = Serializer.Deserialize<PowerBroadcastEventReaction>(reaction.Parameter);
                // PBT_APMRESUMEAUTOMATIC
                if (pbtReaction.PbtValue == 18)
                {
                    // Any other power broadcast value leaves the response empty apart from the
                    // keep-alive. The log below is written only after the OOBE run returns.
                    response = await HandlePowerChangeEx(reaction);
                    Logger.Log(Logger.LogSeverity.Info, "Vaule:18 OnResume start");
                }
            }
            catch (Exception ex)
            {
                // Error is attached to the fresh response created above. ResultDescription carries
                // the full exception text, including the stack trace.
                response.Error = new FailureData();
                response.Error.ResultDescription = "Failed during HandleSessionChange event - " + ex.ToString();
            }

            // This is set on every path, including errors and ignored power values.
            response.KeepAliveMinutes = 10;
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Handling Power Change Event Internal
        /// </summary>
        /// <param name="eventDetails">EventReaction from App</param>
        /// <returns>EventResponse for indicating result.</returns>
        public Task<EventResponse> HandlePowerChangeEx(EventReaction eventDetails)
        {
            // This blocks until the OOBE run finishes or is skipped. The returned task is already
            // complete.
            RunOOBEPluginAgent(eventDetails);

            return Task.FromResult(new EventResponse()
            {
                DataType = string.Empty,
                Parameter = string.Empty
            });
        }
        #endregion

        #region System registration
        /// <summary>
        /// Handles DoAction Handling - DoSystemRegistrationRequestAsync
        /// </summary>
        /// <param name="request">request xml</param>
        /// <param name="intermediateResponseFunction">Function to call to provide intermediate response</param>
        /// <param name="cancellationToken">Request Cancellation Token</param>
        /// <returns>Task BrokerResponseTask</returns>
        public async Task<BrokerResponseTask> DoSystemRegistrationRequest(ContractRequest request, System.Func<string, bool> intermediateResponseFunction, System.Threading.CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Info, "DoSystemRegistrationRequest entry...");

            return await DoSystemRegistrationRequestAsync(request);
        }

        /// <summary>
        /// DoSystemRegistrationRequest Action handler
        /// </summary>
        /// <param name="request">Contract Request</param>
        /// <returns>string contract response</returns>
        private Task<BrokerResponseTask> DoSystemRegistrationRequestAsync(ContractRequest request)
        {
            // Returns this fixed text. No registration work is done in this handler.
            string resultResponse = "Do System Registration Action";

            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = new ContractResponse
                {
                    ContractVersion = ContractConstants.Get.ContractVersion,
                    Response = new ResponseData()
                    {
                        Data = resultResponse,
                        DataType = ContractConstants.Get.DataTypeMelneVan
                    }
                }
            });
        }
        #endregion

        #region System events
        /// <summary>
        /// Handles Login Event Handling - RespondToEventAsync for OOBE
        /// </summary>
        /// <param name="eventDetails">Event Reaction</param>
        /// <returns>Task Event Response</returns>
        public async Task<EventResponse> RespondToEventAsync(EventReaction eventDetails)
        {
            Logger.Log(Logger.LogSeverity.Info, "Enter -> MelneVan- RespondToEventAsync()");
            EventResponse response = new EventResponse();

            // RunOOBEPluginAgent catches exceptions from the OOBE run itself. The keep-alive below
            // is set only if this call returns.
            response = await RespondToEventAsyncEx(eventDetails);
            response.KeepAliveMinutes = 10;
            Logger.Log(Logger.LogSeverity.Info, "RespondToEventAsync Handling END");
            return response;
        }

        /// <summary>
        /// Handling User Login Event
        /// </summary>
        /// <param name="eventDetails">EventReaction from App</param>
        /// <returns>EventResponse for indicating result.</returns>
        public Task<EventResponse> RespondToEventAsyncEx(EventReaction eventDetails)
        {
            RunOOBEPluginAgent(eventDetails);

            return Task.FromResult(new EventResponse()
            {
                DataType = string.Empty,
                Parameter = string.Empty
            });
        }
        #endregion

        /// <summary>
        /// Starts the OOBE process unless this instance is already running it. On first launch the
        /// launch tag is written and the run goes ahead only if the user choices XML exists. Any
        /// exception is logged and swallowed.
        /// </summary>
        private void RunOOBEPluginAgent(EventReaction eventDetails)
        {
            // A trigger that arrives during a run is logged and dropped, not queued.
            bool alreadyRunning;
            lock (this.mOOBELock)
            {
                alreadyRunning = this.mOOBEruning;
                this.mOOBEruning = true;
            }
            if (!alreadyRunning)
            {
                try {
                    if (RegistryAccessEx.IsFirstLaunch())
                    {
                        // The tag is written before the XML check, so even a skipped first launch
                        // counts. Later triggers then run the process without checking for the
                        // XML.
                        RegistryAccessEx.SetLaunchTag();
                        
                        if (!OOBEInfo.UserChoicesXMLExists())
                            return;
                    }

                    Logger.Log(Logger.LogSeverity.Info, "Start to OOBE processing..., trigger=" + eventDetails.Trigger);
                
                    // The flag was already claimed above, and the finally block clears it even
                    // after the early return.
                    this.mOOBEruning = true;
                    this.m_oobeAgent.DoOOBEProcess();
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Unable to respond to event:" + ex.Message.ToString());
                }
                finally
                {
                    // The flag is cleared on success, on failure and on the early return, so the
                    // next trigger can start a new run.
                    lock (this.mOOBELock)
                    {
                        this.mOOBEruning = false;
                    }
                }
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, "OOBE processing is running..., trigger=" + eventDetails.Trigger);
            }
        }
    }
}
