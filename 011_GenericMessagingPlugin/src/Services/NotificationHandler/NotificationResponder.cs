/*
 * Handles a toast notification the user has invoked and routes it onward. HandleNotificationAsync
 * deserializes the invoked-details parameter and parses the notification's query-string arguments
 * into a NotificationAction plus the clicked button. In order, it then logs a click metric, sends
 * the action to the named plugin through the broker with a timeout, and fires a plugin-specific
 * event on the event hub for add-ins. Each step handles a null action and catches its own
 * exceptions, so a failure in one does not stop the later ones. One lazily created instance is
 * shared through GetInstance.
 */
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Services.Repositories.Messages;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.CoreTypes.Utilities;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using System;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Shared.Telemetry;
using GenericMessagingPlugin.Utilities;
using SLRecs;
using MMessage = GenericMessagingPlugin.Model.Message;

namespace GenericMessagingPlugin.Services.NotificationHandler
{
    /// <summary>
    /// This class handles the incoming notification in GMA. When a notification is received from InvokedDetails api, it parses the arguments. 
    /// Further it dispatches the message to the plugin
    /// </summary>
    public class NotificationResponder
    {
        private const string VantageServiceCredential = "<vantage-service-credential>";

        /// <summary>
        /// Lazy&lt;T&gt; builds the single instance on first use, and the private constructor below
        /// blocks direct construction.
        /// </summary>
        private static readonly Lazy<NotificationResponder> Instance = new Lazy<NotificationResponder>(() => new NotificationResponder());

        private NotificationResponder() { }

        public static NotificationResponder GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Handles the Notifications invoked by Toast Handler
        /// </summary>
        /// <param name="request">ContractRequest.</param>
        public async Task HandleNotificationAsync(ContractRequest request)
        {
            try
            {
                // A null deserialization result skips all processing. Exceptions from
                // deserializing are caught below and only logged.
                NotificationInvokedDetailsRequest invokedRequest = Evritra.Modern.Utilities.Services.Serializer.Deserialize<NotificationInvokedDetailsRequest>(request.Command.Parameter);
                if (invokedRequest != null)
                {
                    var notificationAction = ParseNotification(invokedRequest);
                    // ParseNotification may return null, so the null-conditional accesses pass
                    // null along and each step below treats that as nothing to do. The metric is
                    // logged before dispatch, and the plugin dispatch is awaited before the add-in
                    // event is fired.
                    await LogClickedActionMetricAsync(notificationAction?.Item1?.NotificationID, notificationAction?.Item2);
                    await DispatchNotificationToPluginAsync(notificationAction?.Item1);
                    DispatchNotificationToAddin(notificationAction?.Item1);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
        }

        private async Task DispatchNotificationToPluginAsync(NotificationAction notificationAction)
        {
            try
            {
                // Nothing is sent unless the parsed query string carried a non-blank plugin value.
                if (notificationAction != null && !String.IsNullOrWhiteSpace(notificationAction.PluginName))
                {
                    Logger.Log(Logger.LogSeverity.Info, " Started dispatching the Notification to the plugin: " + notificationAction.PluginName);
                    var actionRequestString = Serializer.Serialize(notificationAction);
                    var contractRequest = new ContractRequest
                    {
                        PluginName = notificationAction.PluginName,
                        Name = ContractConstants.Get.ContractName,
                        Command = new ContractCommandRequest
                        {
                            Name = ContractConstants.Get.CommandNameReceiveMessageAction,
                            Parameter = actionRequestString,
                            RequestType = string.Empty
                        }
                    };

                    var requestAgent = new BrokerRequestAgent();
                    // The token cancels the broker call after seven seconds; if cancellation
                    // surfaces as an exception, it is caught below and logged like any other
                    // failure.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7)))
                    {
                        var result = await requestAgent.MakeRequestAsync(contractRequest, cancellationToken: cts.Token);
                        Logger.Log(Logger.LogSeverity.Info, "Notification dispatched to the plugin: " + notificationAction.PluginName);
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
        }

        private void DispatchNotificationToAddin(NotificationAction notificationAction)
        {
            // This check uses IsNullOrEmpty where the plugin dispatch uses IsNullOrWhiteSpace, so
            // a whitespace-only plugin name reaches the event hub here but not the broker.
            if ( notificationAction == null || string.IsNullOrEmpty(notificationAction.PluginName))
            {
                Logger.Log(Logger.LogSeverity.Info, "Skip DispatchNotificationToAddinAsync since parameter is null or null/empty pluginName");
                return;
            }

            try
            {
                // For example, plugin Foo with notification id abc raises event
                // Foo_MessagingNotification with arguments {"notificationId":"abc",
                // "notificationArguments":"<the raw query string>","plugin":"Foo"}, with each
                // value inserted as it stands.
                var targetEventName = notificationAction.PluginName + "_MessagingNotification";
                var argString = "{\"notificationId\":\"" + notificationAction.NotificationID
                                                  + "\", \"notificationArguments\":\"" + notificationAction.NotificationArguments
                                                  + "\",\"plugin\":\"" + notificationAction.PluginName + "\"}";

                var eventArg = new Event()
                {
                    Name = targetEventName,
                    EventArgs = argString
                };
                var request = new Request
                {
                    Contract = "GarneVel.EventHub",
                    Command = "FireEvent",
                    Payload = eventArg.ToJson()
                };

                var rpcClient = new GarneVel.RpcClient(VantageServiceCredential);
                // Only the response's error code is checked, and a nonzero code is logged rather
                // than retried or raised.
                var fireEventResult = Response.FromJson(rpcClient.MakeRequest(request.ToJson(), null, null)).ErrorCode;
                if (fireEventResult != 0)
                {
                    Logger.Log(Logger.LogSeverity.Info, string.Format("Failed to DispatchNotificationToAddinAsync. ErrCode: {0}", fireEventResult));
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while DispatchNotificationToAddin. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the request is null or its arguments yield no query parameters.
        /// Otherwise it returns the action holding the full raw argument string and the
        /// notificationid and plugin values, with the buttonclicked value as the second tuple item.
        /// Keys are compared case-insensitively, and absent keys leave empty strings; for example,
        /// notificationId=abc&amp;plugin=Foo&amp;buttonClicked=ok gives ID abc, plugin Foo and
        /// button ok.
        /// </summary>
        private Tuple<NotificationAction,string> ParseNotification(NotificationInvokedDetailsRequest notificationInvokedRequest)
        {
            Logger.Log(Logger.LogSeverity.Info, "Started Parsing the notification in ParseNotification()");
            Tuple<NotificationAction,string> actionWrapper = null;
            string notificationID = string.Empty;
            string pluginName = string.Empty;
            string buttonClicked = string.Empty;
            if (notificationInvokedRequest != null)
            {
                NameValueCollection queryParams = HttpUtility.ParseQueryString(notificationInvokedRequest.arguments);
                if (queryParams != null && queryParams.Count > 0)
                {
                    // Enumerating a NameValueCollection yields its keys. A segment without '=' has
                    // a null key, hence the null-conditional checks, and a key repeated in the
                    // string returns its values joined by commas.
                    foreach (string queryParam in queryParams)
                    {
                        if (queryParam?.ToLowerInvariant() == "notificationid")
                        {
                            notificationID = queryParams[queryParam];
                        }
                        else if (queryParam?.ToLowerInvariant() == "plugin")
                        {
                            pluginName = queryParams[queryParam];
                        }
                        else if (queryParam?.ToLowerInvariant()=="buttonclicked")
                        {
                            buttonClicked = queryParams[queryParam];
                        }
                    }

                    NotificationAction notificationAction = new NotificationAction();
                    notificationAction.NotificationArguments = notificationInvokedRequest.arguments;
                    notificationAction.NotificationID = notificationID;
                    notificationAction.PluginName = pluginName;

                    actionWrapper = new Tuple<NotificationAction, string>(notificationAction, buttonClicked);
                }
            }

            return actionWrapper;
        }

        /// <summary>
        /// Looks up the clicked message to record a click event; if the message cannot be found, no
        /// event is logged.
        /// </summary>
        private async Task LogClickedActionMetricAsync(string notificationId, string buttonClicked)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(notificationId))
                {
                    MMessage message = null;
                    // A notification ID that is not a GUID makes this constructor throw, and the
                    // catch below logs it, so no metric is recorded.
                    var msgId = new Guid(notificationId);
                    if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
                    {
                        message = MessageAcquisitionHelper.GetMessageFromResource(msgId);
                    }
                    else
                    {
                        // Non-SLRecs messages are looked up in the campaign digest first and fall
                        // back to the local repository only when that returns null.
                        message = await InstanceContainer.GetInstance().Resolve<ICampaignDigestManager>().GetMessageAsync(msgId) ??
                            await LocalMessageRespository.GetInstance().GetMessageAsync(msgId);
                    }

                    if (message != null)
                    {
                        MessagingEvent evt;

                        // Desktop and SLRecs messages are logged as critical popup clicks and all
                        // other types as ordinary message clicks. The comparison is
                        // case-sensitive.
                        if (message.MessageType.Equals("DesktopMessage") || message.MessageType.Equals("SLRecsMessage"))
                        {
                            evt = EventFactory.CreateCriticalPopupClickedEvent(
                                                                            message.Association,
                                                                            Convert.ToString(message.Id),
                                                                            message.Title,
                                                                            message.SessionId,
                                                                            buttonClicked);
                            EventLogger.GetInstance().Log(evt);
                        }
                        else
                        {
                            evt = EventFactory.CreateMessageClickedEvent(
                               message.Association,
                               message.Id.ToString(),
                               message.Title,
                               message.SessionId,
                               buttonClicked);
                            EventLogger.GetInstance().Log(evt);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "NotificationResponder: exception trying to log the clicked metric for notificationId: " + notificationId);
            }
        }
    }
}
