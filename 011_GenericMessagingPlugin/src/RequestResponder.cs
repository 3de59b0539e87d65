/*
 * Implements the handlers that PluginEntry's command mapper calls for scheduled, login, session
 * and power events and for the messaging contract's preference, notification and queue commands.
 * Each handler turns a broker request or event into an EventResponse or BrokerResponseTask that
 * carries a KeepAliveMinutes value. One shared instance is reached through GetInstance. Handlers
 * raise the PluginLifetimeManager count with IncrementManualAsync before they work and lower it
 * with DecrementManual afterwards. The event and queue handlers leave the count raised while
 * PluginLifetimeManager's static flags report a queued desktop or SLRecs popup. A static one-slot
 * semaphore stops the scheduled collect-and-display run and QueueMessageAsync from running at the
 * same time.
 */
using GenericMessagingPlugin.Services;
using GenericMessagingPlugin.Services.NotificationHandler;
using GenericMessagingPlugin.Services.Preferences;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Shared.Telemetry;
using GenericMessagingPlugin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.Messaging;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.CoreTypes.Events.SystemEvent;
using Evritra.Modern.CoreTypes.Events.TimeBased;
using Evritra.Modern.CoreTypes.Events.WindowMessage;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImServer.Models;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Telemetry;
using Newtonsoft.Json;
using SLRecs;
using SLSLib.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Evritra.Modern.Utilities.Services.Logging.Logger;

namespace GenericMessagingPlugin
{
    public class RequestResponder
    {
        /// <summary>
        /// Created eagerly by the static initializer, so the private constructor runs once per
        /// process. That run configures the plugin and starts the event logger thread.
        /// </summary>
        private static readonly RequestResponder Instance = new RequestResponder();
        private PluginLifetimeManager _pluginLifetimeManager;
        /// <summary>
        /// The initial count is 1, so at most one holder at a time.
        /// CollectAndDisplayNoRequestedMessagesAsync and QueueMessageAsync share it.
        /// </summary>
        private static readonly SemaphoreSlim RespondToEventSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Gets the singleton instance
        /// </summary>
        public static RequestResponder GetInstance()
        {
            return Instance;
        }
        /// <summary>
        /// Instance field initializers run before the constructor body, so these two reads of
        /// MessagingEngine happen before PluginConfiguration.EnsureConfigured is called.
        /// </summary>
        private readonly int DefaultKeepAliveMinutes = MessagingEngine.GetInstance().DefaultKeepAliveMinutes;
        private readonly int MinKeepAliveMinutes = MessagingEngine.GetInstance().MinKeepAliveMinutes;
        /// <summary>
        /// Constructor
        /// </summary>
        private RequestResponder()
        {

            PluginConfiguration.EnsureConfigured();
            
            // Start the event logger thread
            EventLogger.GetInstance().StartThread();
            // Kept so every handler can raise and lower the same lifetime count. The popup flags
            // are read statically from PluginLifetimeManager.
            _pluginLifetimeManager = PluginLifetimeManager.GetInstance();
        }

        /// <summary>
        /// Process Scheduled Event From ImController
        /// </summary>
        /// <param name="eventDetails">Event</param>
        public async Task<EventResponse> RespondToEventAsync(EventReaction eventDetails)
        {
            // Starts from failure with zero keep-alive. An event that matches neither branch
            // below, including a null one, is answered with "Fail" and 0.
            var defaultEventResponse = new EventResponse()
            {
                Data = "Fail",
                KeepAliveMinutes = 0
            };
            Logger.Log(LogSeverity.Debug, $"RequestResponder: KeepAliveMinutes is : {defaultEventResponse.KeepAliveMinutes}");
            // Matching is a substring test on Parameter, so any parameter text that contains
            // "RunDailyEvent" takes this branch.
            if (eventDetails != null && eventDetails.Trigger == "TimeBaseChange" && eventDetails.Parameter.Contains("RunDailyEvent"))
            {
                defaultEventResponse.Data = "Success";
                defaultEventResponse.KeepAliveMinutes = DefaultKeepAliveMinutes;
                Logger.Log(LogSeverity.Debug, $"In RespondToDailyScheduleEvent");
                // Started without awaiting, so the response does not wait for the
                // collect-and-display run. That run waits on the shared semaphore by itself.
                Task.Factory.StartNew(async () => await CollectAndDisplayNoRequestedMessagesAsync());
                // The count is raised around the awaited SLRecs daily work. It is lowered below
                // only when no popup is waiting, so a queued popup keeps the count raised after
                // this method returns.
                _pluginLifetimeManager.IncrementManualAsync();
                await SLRecsRequestResponder.GetInstance().RespondToDailyEventAsync(eventDetails);
                Logger.Log(LogSeverity.Debug, $"HasDesktopPopupInQueue : {PluginLifetimeManager.HasDesktopPopupInQueue} and HasSLRecsPopupInQueue : {PluginLifetimeManager.HasSLRecsPopupInQueue}");
                // Example: when neither flag is set after the SLRecs call, the count is lowered
                // and the keep-alive drops from DefaultKeepAliveMinutes to MinKeepAliveMinutes.
                // When either flag is set, the response keeps DefaultKeepAliveMinutes.
                if (!PluginLifetimeManager.HasDesktopPopupInQueue && !PluginLifetimeManager.HasSLRecsPopupInQueue)
                {
                    Logger.Log(LogSeverity.Debug, "No critical popup in queue. No need to wait user response so decrement PluginLifetimeManager's semaphore");
                    _pluginLifetimeManager.DecrementManual();
                    defaultEventResponse.KeepAliveMinutes = MinKeepAliveMinutes;
                }
            }
            else if (eventDetails != null && eventDetails.Trigger == "TimeBaseChange" &&
                eventDetails.Parameter.Contains("RunUnhandledScheduleToastHourlyEvent"))
            {
                // The hourly branch sets only the keep-alive, so its Data stays "Fail" even though
                // the promotional schedule work is started.
                defaultEventResponse.KeepAliveMinutes = MinKeepAliveMinutes;
                Task.Factory.StartNew(async () => await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable());
            }

            // Awaiting Task.FromResult only yields the object already built. No work is pending at
            // this point.
            return await Task.FromResult(defaultEventResponse);
        }


        #region NotificationInvoked
        /// <summary>
        /// NotificationInvoked From Im Controller
        /// </summary>
        /// <param name="request">contract request</param>
        public async Task<BrokerResponseTask> NotificationInvokedAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            Logger.Log(LogSeverity.Debug, "GenericMessagePlugin received the request in  RequestResponder - NotificaitonInvokedAsync, ");
            // Raised before validation so that the finally block always has an increment to
            // balance, even when the argument check throws.
            _pluginLifetimeManager.IncrementManualAsync();
            try
            {
                // A null request, a null command, or a blank parameter is rejected by throwing,
                // not by a failure response. The exception reaches the caller after the finally
                // block runs.
                if (request?.Command == null || string.IsNullOrWhiteSpace(request.Command.Parameter))
                {
                    Log(LogSeverity.Error, "RequestResponder: InvalidArgs for NotificaitonInvoked");
                    throw new ArgumentNullException(
                        "RequestResponder: InvalidArgs for NotificaitonInvoked");
                }
                // The success response is built only after the notification handler returns. An
                // exception from that handler skips the response, and the count is still lowered.
                await NotificationResponder
                    .GetInstance().HandleNotificationAsync(request);
                var responseTask = new BrokerResponseTask(
                    Serializer.Serialize<MessageRequestResult>(new MessageRequestResult()
                    {
                        Result = Result.Success,
                        Description = "GenericMessagingPlugin has successfully received and processed the request"
                    }), true, 100);
                responseTask.KeepAliveMinutes = DefaultKeepAliveMinutes;
                return responseTask;
            }
            finally
            {
                _pluginLifetimeManager.DecrementManual();
            }
        }
        #endregion

        #region messagingPreference
        /// <summary>
        /// Initializes the preference manager and retrive its object
        /// </summary>
        /// <returns>Preference Manager Object</returns>
        private PreferencesManager GetPreferenceManager()
        {
            // A new preference manager graph is built on every call. Only the config agent comes
            // from the container; the policy, repository and user-preference agents are new
            // instances, and one repository object is shared by the user agent and the manager.
            IConfigAgent configAgent = InstanceContainer.GetInstance().Resolve<IConfigAgent>();
            PolicyAgent policyAgent = new PolicyAgent(configAgent);
            IMessagePreferenceAgent messagePreferenceAgent = new MessagePreferenceRepository();
            UserPreferenceAgent userPreferenceAgent = 
                new UserPreferenceAgent(messagePreferenceAgent);
            PreferencesManager preferenceManager =
                new PreferencesManager(policyAgent, userPreferenceAgent, 
                    MachineInformationAgent.GetInstance(), configAgent,messagePreferenceAgent);
            Logger.Log(LogSeverity.Debug,
                "RequestResponder : Preference manager object successfully created.");
            return preferenceManager;
        }

        /// <summary>
        /// Get the messaging preference from the client
        /// </summary>
        /// <param name="request">contract request</param>
        public async Task<BrokerResponseTask> GetMessagingPreferenceAsync(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            Logger.Log(LogSeverity.Debug, "GetMessagingPreferenceAsync");
            // The public three-argument overload wraps the private one-argument overload, so
            // overload resolution picks the private one and there is no recursion. Increment and
            // decrement always pair, whether the inner call returns or throws.
            _pluginLifetimeManager.IncrementManualAsync();
            BrokerResponseTask response;
            try
            {
                response = await GetMessagingPreferenceAsync(request);
            }
            finally
            {
                _pluginLifetimeManager.DecrementManual();
            }
            return response;

        }

        /// <summary>
        /// Get the messaging preference from the client
        /// </summary>
        /// <param name="request">contract request</param>
        /// <returns>get preference response</returns>
        private async Task<BrokerResponseTask> GetMessagingPreferenceAsync(ContractRequest request)
        {
         
            // This check runs before any preference objects are created, so invalid input costs
            // nothing but the exception.
            if (request?.Command == null || string.IsNullOrWhiteSpace(request.Command.Parameter))
            {
                throw new ArgumentNullException("RequestResponder: InvalidArgs for Get Messaging Preference");
            }

            //get the preference manager object
            var preferenceManager = GetPreferenceManager();
            if (preferenceManager == null)
            {
                throw new ArgumentNullException(
                    "RequestResponder: No Preference manager object found!");
            }
            // The command parameter is deserialized straight into the get-request type. The
            // manager's response is serialized back with MinKeepAliveMinutes.
            var response = await preferenceManager.GetMessagingPreferenceAsync(
                Serializer.Deserialize<MessagingPreferenceGetRequest>(request.Command.Parameter));
            return new BrokerResponseTask(
                Serializer.Serialize<MessagingPreferenceGetResponse>(response)
                , true, 100)
            {
                KeepAliveMinutes = MinKeepAliveMinutes
            };
        }

        /// <summary>
        /// Set the messaging preference from the client
        /// </summary>
        /// <param name="request">contract request</param>
        /// <returns> set preference response</returns>
        public async Task<BrokerResponseTask> SetMessagingPreferenceAsync(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            Logger.Log(LogSeverity.Debug, "In SetMessagingPreferenceAsync");
            _pluginLifetimeManager.IncrementManualAsync();
            BrokerResponseTask response;
            try
            {
                // Uses the same pairing as the get path: the count is raised, the private overload
                // is awaited, and the count is lowered in finally.
                response = await SetMessagingPreferenceAsync(request);
            }
            finally
            {
                _pluginLifetimeManager.DecrementManual();
            }
            return response;
        }

        /// <summary>
        /// Set the messaging preference from the client
        /// </summary>
        /// <param name="request">contract request</param>
        /// <returns> set preference response</returns>
        private async Task<BrokerResponseTask> SetMessagingPreferenceAsync(ContractRequest request)
        {
            if (request?.Command == null || string.IsNullOrWhiteSpace(request.Command.Parameter))
            {
                throw new ArgumentNullException("request");
            }

            //get the preference manager object
            var preferenceManager = GetPreferenceManager();

            if (preferenceManager == null)
            {
                throw new ArgumentNullException("preferenceManager");
            }
            // The set path returns a serialized MessageRequestResult, not a preference object,
            // with the short keep-alive.
            var response = await preferenceManager.SetPreferenceAsync(
                Serializer.Deserialize<MessagingPreferenceSetRequest>(request.Command.Parameter));
            return new BrokerResponseTask(
                Serializer.Serialize<MessageRequestResult>(response)
                , true, 100)
            {
                KeepAliveMinutes = MinKeepAliveMinutes
            };

        }
        #endregion

        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            // Returns before touching the semaphore when the migration controller says this plugin
            // need not run the schedule task. In that case the finally block is never reached and
            // nothing is released.
            if (!MigratingFromGMPtoGMAController.GetInstance().NeedGMPHandleScheduleTask)
            {
                Logger.Log(LogSeverity.Debug, "not need GMP to handle schedule task.");
                return;
            }
            try
            {
                // The wait sits inside try, so the finally release balances it. Exceptions from
                // the engine are logged and not rethrown, because callers start this method
                // without awaiting it.
                await RespondToEventSemaphore.WaitAsync();
                await MessagingEngine.GetInstance().CollectAndDisplayNoRequestedMessagesAsync();
            }
            catch (Exception exp)
            {
                Log(LogSeverity.Error, "RequestResponder:CollectAndDisplayNoRequestedMessagesAsync: Exception at high level. " +
                    exp.Message);
            }
            finally
            {
                RespondToEventSemaphore.Release();
            }
        }


        /// <summary>
        /// gpb_client 'CollectAndDisplay' message request
        /// </summary>
        /// <param name="request">message request</param>
        /// <param name="intermediateResponseFunction"></param>
        /// <param name="cancellationToken"></param>
        /// <returns> Response </returns>
        public async Task<BrokerResponseTask> QueueMessageAsync(ContractRequest request,
            Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            if (request?.Command == null || string.IsNullOrWhiteSpace(request.Command.Parameter))
            {
                throw new ArgumentNullException("RequestResponder: InvalidArgs for Queue Message");
            }
            // Even a request that fails the field checks below gets a response. Only a missing
            // command or a blank parameter throws.
            var messageRequest = Serializer.Deserialize<MessageQueueRequest>(request.Command.Parameter);
            var result = new MessageRequestResult()
            {
                Result = Result.Failure,
                Description = "Empty request result"
            };

            // The fallback keep-alive is MinKeepAliveMinutes with no result. It is used when the
            // request is invalid or when an exception fires before the engine returns.
            var reslultEx = new Tuple<int, MessageRequestResult>
                (MessagingEngine.GetInstance().MinKeepAliveMinutes, null);
            // Both AssociatedApp and Id must be non-empty. Otherwise the reply is ExceptionOccured
            // with "Invalid request parameters", and the lifetime count is not touched.
            if (messageRequest != null && !string.IsNullOrEmpty(messageRequest.AssociatedApp)
                            && !string.IsNullOrEmpty(messageRequest.Id))
            {
                bool semaphoreAcquired = false;
                try
                {
                    Log(LogSeverity.Debug, "In QueueMessageAsync");
                    _pluginLifetimeManager.IncrementManualAsync();
                    // Cancellation while waiting throws before semaphoreAcquired is set. The catch
                    // then reports ExceptionOccured, and the finally block lowers the count but
                    // releases nothing.
                    await RespondToEventSemaphore.WaitAsync(cancellationToken);
                    semaphoreAcquired = true;
                    // Both flags are cleared before the engine runs, so the check in finally sees
                    // only popups queued by this call.
                    PluginLifetimeManager.HasDesktopPopupInQueue = false;
                    PluginLifetimeManager.HasSLRecsPopupInQueue = false;
                    Log(LogSeverity.Debug, "QueueMessageAsync: HasDesktopPopupInQueue,HasSLRecsPopupInQueue set default as false");
                    // The engine returns a pair: Item1 becomes the response keep-alive and Item2
                    // the reported result.
                    reslultEx = await MessagingEngine.GetInstance().CollectAndDisplayMessageAsync(messageRequest, cancellationToken);
                    result = reslultEx.Item2;
                }
                catch (Exception exp)
                {
                    // Reuses the default result object, so the reply carries the exception type
                    // and message while the keep-alive stays at the fallback.
                    result.Result = Result.ExceptionOccured;
                    result.Description = "RequestResponder: Exception " + exp.GetType().FullName + " ("
                                         + exp.Message + ") while responding to request";
                    Logger.Log(exp, "QueueMessageAsync:CollectAndDisplay: Exception at high level");
                }
                finally
                {
                    Logger.Log(LogSeverity.Debug, $"QueueMessageAsync: HasDesktopPopupInQueue : {PluginLifetimeManager.HasDesktopPopupInQueue} and HasSLRecsPopupInQueue : {PluginLifetimeManager.HasSLRecsPopupInQueue}");
                    // The count is lowered when the semaphore was never acquired, or when no popup
                    // was queued. Example: if the engine queued a desktop popup, the count stays
                    // raised after the reply.
                    if (!semaphoreAcquired || (!PluginLifetimeManager.HasDesktopPopupInQueue && !PluginLifetimeManager.HasSLRecsPopupInQueue))
                    {
                        Logger.Log(LogSeverity.Debug, "QueueMessageAsync: No critical popup in queue. No need to wait user response so decrement PluginLifetimeManager's semaphore");
                        _pluginLifetimeManager.DecrementManual();
                    }
                    // Release happens only after a successful wait, so a cancelled wait cannot
                    // push the semaphore count above one.
                    if (semaphoreAcquired)
                    {
                        RespondToEventSemaphore.Release();
                    }
                }
            }
            else
            {
                result = new MessageRequestResult()
                {
                    Result = Result.ExceptionOccured,
                    Description = "Invalid request parameters"
                };
            }

            // Every path that reaches here returns a serialized result. The keep-alive is whatever
            // Item1 holds at this point.
            return new BrokerResponseTask(
                Serializer.Serialize<MessageRequestResult>(result)
                , true, 100)
            {
                KeepAliveMinutes = reslultEx.Item1
            };
           
        }

        /// <summary>
        /// Process login event from GenericMessagingPlugin
        /// </summary>
        /// <param name="eventDetails">Event</param>
        public async Task<EventResponse> RespondToUserLoginEventAsync(EventReaction eventDetails)
        {
            Log(LogSeverity.Debug, "Responding to user login event...");
            var defaultEventResponse = new EventResponse()
            {
                Data = "Fail",
                KeepAliveMinutes = 0
            };
            // A null event gets "Fail" with zero keep-alive, and no SLRecs or promotional work
            // starts.
            if (eventDetails != null)
            {
                defaultEventResponse.Data = "Success";
                defaultEventResponse.KeepAliveMinutes = DefaultKeepAliveMinutes;
                Logger.Log(LogSeverity.Debug, $"RespondToUserLoginEventAsync");
                // When an SLRecs popup is already queued, the SLRecs login work and its increment
                // are skipped, and the response keeps DefaultKeepAliveMinutes.
                if (PluginLifetimeManager.HasSLRecsPopupInQueue == false)
                {
                    _pluginLifetimeManager.IncrementManualAsync();
                    await SLRecsRequestResponder.GetInstance().RespondToUserLoginEventAsync(eventDetails);
                    if (!PluginLifetimeManager.HasDesktopPopupInQueue && !PluginLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        Logger.Log(LogSeverity.Debug, "No critical popup in queue. No need to wait user response so decrement PluginLifetimeManager's semaphore");
                        _pluginLifetimeManager.DecrementManual();
                        defaultEventResponse.KeepAliveMinutes = MinKeepAliveMinutes;
                    }
                }
                // Runs for every non-null event, whether or not the SLRecs step ran. It is not
                // awaited.
                Task.Factory.StartNew(async () => await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable());
            }

            return defaultEventResponse;
        }

        /// <summary>
        /// Process windows session change event from GenericMessagingPlugin
        /// </summary>
        /// <param name="eventDetails">Event</param>
        public async Task<EventResponse> RespondToUserSessionChangeEventAsync(EventReaction eventDetails)
        {
            Log(LogSeverity.Debug, "Responding to user session changed event...");
            var defaultEventResponse = new EventResponse()
            {
                Data = "Fail",
                KeepAliveMinutes = 0
            };
            if (eventDetails != null)
            {
                defaultEventResponse.Data = "Success";
                defaultEventResponse.KeepAliveMinutes = DefaultKeepAliveMinutes;
                // This follows the same rule as the login handler. Skipping on a queued SLRecs
                // popup also means there is no increment to undo.
                if (PluginLifetimeManager.HasSLRecsPopupInQueue == false)
                {
                    _pluginLifetimeManager.IncrementManualAsync();
                    await SLRecsRequestResponder.GetInstance().RespondToSessionChangeEventAsync(eventDetails);
                    if (!PluginLifetimeManager.HasDesktopPopupInQueue && !PluginLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        Logger.Log(LogSeverity.Debug, "No critical popup in queue. No need to wait user response so decrement PluginLifetimeManager's semaphore");
                        _pluginLifetimeManager.DecrementManual();
                        defaultEventResponse.KeepAliveMinutes = MinKeepAliveMinutes;
                    }
                }
                // The promotional schedule table is processed in the background on each session
                // change, not awaited.
                Task.Factory.StartNew(async () => await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable());
            }

            return defaultEventResponse;
        }

        /// <summary>
        /// Process windows power change event from GenericMessagingPlugin
        /// </summary>
        /// <param name="eventDetails">Event</param>
        public async Task<EventResponse> RespondToPowerChangeEventAsync(EventReaction eventDetails)
        {
            Log(LogSeverity.Debug, "Responding to power changed event...");
            var defaultEventResponse = new EventResponse()
            {
                Data = "Fail",
                KeepAliveMinutes = 0
            };
            if (eventDetails != null)
            {
                defaultEventResponse.Data = "Success";
                defaultEventResponse.KeepAliveMinutes = DefaultKeepAliveMinutes;
                Logger.Log(LogSeverity.Debug, $"RespondToPowerChangeEventAsync");
                // The power handler repeats the login and session pattern, differing only in which
                // SLRecs method it awaits.
                if (PluginLifetimeManager.HasSLRecsPopupInQueue == false)
                {
                    _pluginLifetimeManager.IncrementManualAsync();
                    await SLRecsRequestResponder.GetInstance().RespondToPowerChangeEventAsync(eventDetails);
                    if (!PluginLifetimeManager.HasDesktopPopupInQueue && !PluginLifetimeManager.HasSLRecsPopupInQueue)
                    {
                        Logger.Log(LogSeverity.Debug, "No critical popup in queue. No need to wait user response so decrement PluginLifetimeManager's semaphore");
                        _pluginLifetimeManager.DecrementManual();
                        defaultEventResponse.KeepAliveMinutes = MinKeepAliveMinutes;
                    }
                }
                // Started on every non-null power event. The returned response does not depend on
                // it.
                Task.Factory.StartNew(async () => await MessagingEngine.GetInstance().HandleMessageInPromotionalScheduleTable());
            }

            return defaultEventResponse;
        }
    }
}
