/*
 * Serves as the entry point for external messaging requests. Each public method takes a JSON or
 * string payload, checks the fields it needs, passes the work to a messaging, preference,
 * notification-center or badge service, and wraps the outcome in a Response. One shared instance
 * is created lazily, and its constructor resolves the machine-information and transaction agents
 * that the popup path uses for rule evaluation. The popup path checks the calling process's
 * executable, evaluates the message against rules, then shows a toast and maps how it closed onto
 * a display result. Queue requests run one at a time through a static semaphore, and most handlers
 * log exceptions and return null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services;
using GenericMessagingAddin.Services.Badge;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.NotificationCenter;
using GenericMessagingAddin.Services.NotificationHandler;
using GenericMessagingAddin.Services.Notify;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Notifications.Toast;
using Evritra.Modern.Notifications.Toast.Templates;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using MessagingEngine = GenericMessagingAddin.Services.MessagingEngine;
using MessageQueueRequest = GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand.MessageQueueRequest;
using GetMessagingPreferenceCommand = GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand;
using SetMessagingPreferenceCommand = GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand;
using ToastResult = Evritra.Modern.Notifications.Toast.ModernToast.ToastResult;
using ToastConfiguration = Evritra.Modern.Notifications.Toast.ModernToast.ToastConfiguration;
using ToastCompleteReason = Evritra.Modern.Notifications.Toast.ModernToast.ToastResult.ToastCompleteReason;

namespace GenericMessagingAddin
{
    /// <summary>
    /// RequestResponder
    /// </summary>
    public class RequestResponder
    {
        /// <summary>
        /// Resolved once in the private constructor and read only by EvaluateMessageOnlyByRule, so
        /// both agents are fixed for the lifetime of the singleton.
        /// </summary>
        private readonly IMachineInformationAgent _machineInformationAgent;
        private readonly IMessageTransactionAgent _transactionAgent;

        /// <summary>
        /// RequestResponder
        /// </summary>
        private RequestResponder()
        {
            // Resolution happens on the first GetInstance call, so both interfaces must already be
            // registered in the container by then or the Lazy value fails to build.
            var container = InstanceContainer.GetInstance();
            _transactionAgent = container.Resolve<IMessageTransactionAgent>();
            _machineInformationAgent = container.Resolve<IMachineInformationAgent>();
        }

        /// <summary>
        /// Initial count 1 lets only one QueueMessageAsync run past WaitAsync at a time; being
        /// static, the limit is shared by every caller in the process.
        /// </summary>
        private static readonly SemaphoreSlim RespondToEventSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// One shared object is returned for every rejected payload; it uses ErrorCode 1 and
        /// ResponseType.Result, unlike the Void responses with -1 or 0 that the handlers build.
        /// </summary>
        private static readonly Response InvalidParamResponse = new Response
        {
            ErrorCode = 1, ErrorDesc = "Parameter is invalid.", Type = ResponseType.Result
        };

        /// <summary>
        /// Lazy&lt;T&gt; built with only a factory uses the thread-safe ExecutionAndPublication
        /// mode, so concurrent first callers still run the constructor just once.
        /// </summary>
        private static readonly Lazy<RequestResponder> Instance = new Lazy<RequestResponder>(() => { return new RequestResponder(); });

        /// <summary>
        /// Get singleton instance of RequestResponder
        /// </summary>
        /// <returns></returns>
        public static RequestResponder GetInstance()
        {
            // Reading Value triggers construction on the first call and returns the same cached
            // instance afterwards.
            return Instance.Value;
        }
        
        /// <summary>
        /// Respond to external request of PopUp Message
        /// </summary>
        /// <param name="callPid"></param>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public async Task<Response> PopupMessageAsync(uint callPid, string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info($@"Receive message: {payload}");
            // The caller's process id is checked before the payload is even parsed; a rejected
            // caller gets ErrorCode -1 with no evaluation or toast.
            if (!CheckCaller((int) callPid))
            {
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = "caller exe must be signed by Evritra",
                    Type = ResponseType.Void
                };
            }

            // Declared outside the try so the catch block can still log the message Id when a
            // later step throws; it is null if deserialization itself failed.
            Message message = null;
            try
            {
                message = Serialization<Message>.FromJson(payload);

                #region Evaluation

                // Only the rule evaluation is applied here; any overall result other than Pass
                // stops the popup and reports the evaluation result in the payload.
                var evalRes = EvaluateMessageOnlyByRule(message);
                if (evalRes.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"Message {message.Id} has failed message evaluation, will not display it.");
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = $"Evaluate result: {evalRes}",
                        Type = ResponseType.Void
                    };
                }

                #endregion

                // Awaiting the toast means this request stays open until the toast closes, so the
                // response describes how the user dealt with it.
                var toastRes = await ShowToastAsync(message);
                // A null toast result is treated the same as an error reason; for example a
                // Clicked completion becomes DisplayedAndClicked, and ErrorCode below becomes 0.
                var result = toastRes == null ? DisplayResult.Error : ToastCompleteReasonToDisplayResult(toastRes.CompletionReason);
                // The anonymous object carries the display result as a string plus the toast's
                // result arguments, which stay null when no toast result came back.
                var eventData = new {result = result.ToString(), toastRes?.ResultArguments};
                LogUtil.Logger.Info($"Message {message.Id} has been displayed. Display result: {SerializeUtil.SerializeUtil.ToJson(eventData)}");

                // Only DisplayResult.Error maps to ErrorCode -1 and "Failed"; Displayed,
                // DisplayedAndClicked and DisplayedAndDismissed all count as success. The
                // null-coalesce keeps Payload non-null if serialization returns null.
                return new Response
                {
                    ErrorCode = result == DisplayResult.Error ? -1 : 0,
                    ErrorDesc = result == DisplayResult.Error ? "Failed" : "Succeed",
                    Payload = SerializeUtil.SerializeUtil.ToJson(eventData) ?? "",
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                // Any failure in parsing, evaluation, XML loading or toast display ends here, and
                // the method returns null instead of a Response.
                LogUtil.Logger.Error($"Exception while PopupMessageAsync({message?.Id}). ErrMsg: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Maps how a toast closed onto the display result reported to callers: Clicked and
        /// CloseButton both mean the toast was seen, and Timeout means it was shown without any
        /// action.
        /// </summary>
        private static DisplayResult ToastCompleteReasonToDisplayResult(ToastCompleteReason completionReason)
        {
            switch (completionReason)
            {
                case ToastCompleteReason.Clicked:
                    return DisplayResult.DisplayedAndClicked;
                case ToastCompleteReason.CloseButton:
                    return DisplayResult.DisplayedAndDismissed;
                case ToastCompleteReason.Timeout:
                    return DisplayResult.Displayed;
                case ToastCompleteReason.Error:
                    return DisplayResult.Error;
                // Reasons not listed above fall back to Error, so new enum values are reported as
                // failures until a case is added.
                default:
                    return DisplayResult.Error;
            }
        }

        /// <summary>
        /// Returns true only when the caller's executable path can be found and
        /// CvHelper.IsAssemblyTrusted accepts it; a process whose path cannot be read is rejected
        /// before any signature check.
        /// </summary>
        private bool CheckCaller(int callerPid)
        {
            var exePath = ProcessHelper.GetProcessFullPath(callerPid);
            if (string.IsNullOrEmpty(exePath))
            {
                return false;
            }

            // The bypass flag is set from ShouldBypassCv right before each check, so the following
            // IsAssemblyTrusted call runs under the current bypass setting.
            CvHelper.SetBypassCv((CvHelper.ShouldBypassCv()));
            if (CvHelper.IsAssemblyTrusted(exePath,out _))
            {
                return true;
            }

            // Logged at Info level with the path so rejected callers can be identified from the
            // log.
            LogUtil.Logger.Info(@"Contract caller exe must be signed by Evritra. exe path: " + exePath);
            return false;
        }

        /// <summary>
        /// Builds the toast from the message's XML template and AppUserModelId and waits for it to
        /// complete, with no cancellation.
        /// </summary>
        private async Task<ToastResult> ShowToastAsync(Message message)
        {
            var xmlDocument = new XmlDocument();
            // LoadXml throws an XmlException on malformed TemplateData; PopupMessageAsync catches
            // that and returns null.
            xmlDocument.LoadXml(message.TemplateData);
            var xmlTemplate = new CustomToastXmlTemplate(xmlDocument);
            // A one-day span, so a toast shown now expires 24 hours later, computed from
            // DateTimeOffset.Now at display time.
            var duration = new TimeSpan(days: 1, hours: 0, minutes: 0, seconds: 0);
            var toast = new ToastConfiguration(message.AppUserModelId, DateTimeOffset.Now.Add(duration));
            return await new ModernToast(xmlTemplate, toast).ShowAsync(CancellationToken.None);
        }

        /// <summary>
        /// Wraps the rules-only evaluation in a MergedEvalResult, so a rules result other than Pass
        /// is reduced to Fail with ReasonType.Rules and the detailed reason is kept only in the
        /// log.
        /// </summary>
        private MergedEvalResult EvaluateMessageOnlyByRule(Message message)
        {
            MachineInformation info = _machineInformationAgent.GetSystemInformation();
            // Machine information is read fresh on every call, so rules are evaluated against the
            // current system state together with the transaction history.
            var rulesRes = RulesEvaluationAgent.Evaluate(message, info, _transactionAgent);
            if (rulesRes.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: Rules: Message {message.Title} is NOT applicable. Result: {rulesRes.OverallResult}. " +
                                    $"Reason: {rulesRes.Reason}, Description: {rulesRes.ExtraInfo}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Rules);
            }

            return new MergedEvalResult(EvaluationResult.Pass, ReasonType.Pass);
        }

        /// <summary>
        /// Respond to external request of Queue Message
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> QueueMessageAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // The request is logged before validation, and the null-conditional keeps logging from
            // throwing when deserialization gives null.
            var request = Serialization<MessageQueueRequest>.FromJson(payload);
            LogUtil.Logger.Info(@"Responding to Queue-Message : " + request?.ToIntentedJson());

            // Id and AssociatedApp are both required; a missing or empty value returns
            // InvalidParamResponse without touching the semaphore.
            if (request == null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.AssociatedApp))
            {
                return InvalidParamResponse;
            }

            // The flag records whether WaitAsync succeeded, because a cancelled wait throws before
            // acquiring and must not release.
            var semaphoreAcquired = false;
            try
            {
                // If the token is cancelled while waiting, WaitAsync throws
                // OperationCanceledException, which the catch logs before the method returns null.
                await RespondToEventSemaphore.WaitAsync(cancellationToken);
                semaphoreAcquired = true;

                // The engine call runs while the semaphore is held, so a second queue request
                // waits here until this collection and display finish.
                var result = await MessagingEngine.GetInstance().CollectAndDisplayMessageAsync(request, cancellationToken);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while QueueMessageAsync(" + request.Id + "). ErrMsg: " + e.Message);
            }
            finally
            {
                // Releasing without having acquired would raise the count from 1 to 2, since the
                // semaphore was created with no maximum, and two queue requests could then run at
                // once.
                if (semaphoreAcquired)
                {
                    RespondToEventSemaphore.Release();
                }
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Notification Invoked
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> NotificationInvokedAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Only a null request is rejected; no fields are checked before the notification is
            // handed on.
            var request = Serialization<NotificationInvokedDetailsRequest>.FromJson(payload);
            LogUtil.Logger.Info(@"Responding to Forward-MessageInvocation : " + request?.ToIntentedJson());
            if (request == null)
            {
                return InvalidParamResponse;
            }

            try
            {
                // The messaging engine is initialized before the notification is handled, so the
                // handler runs against an initialized engine even if this is the first call in the
                // process.
                await MessagingEngine.GetInstance().InitializeAsync();
                await NotificationResponder.GetInstance().HandleNotificationAsync(request);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new MessageRequestResult
                    {
                        Result = Result.Success, Description = "GenericMessagingAddin has successfully received and processed the request"
                    }.ToJson(),
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                // The raw payload is logged rather than parsed fields, since the request may be
                // the part that failed.
                LogUtil.Logger.Error("Exception while NotificationInvokedAsync(" + payload + "). ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Get Messaging Preference
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> GetMessagingPreferenceAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                // Deserialization sits inside the try, so a bad payload is logged by the catch and
                // returns null rather than InvalidParamResponse.
                var request = Serialization<GetMessagingPreferenceCommand.MessagingPreferenceGetRequest>.FromJson(payload);
                LogUtil.Logger.Info(@"Responding to Get-MessagingPreference : " + request?.ToIntentedJson());
                // A new PreferencesManager is built for each request by GetPreferenceManager.
                var result = await GetPreferenceManager().GetMessagingPreferenceAsync(request);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while GetMessagingPreferenceAsync. ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Set Messaging Preference
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> SetMessagingPreferenceAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                // 1. deserialize and log request payload
                var request = Serialization<SetMessagingPreferenceCommand.MessagingPreferenceSetRequest>.FromJson(payload);
                // The request is forwarded to the plugin before the local preference is set, and
                // only when the plugin is detected as installed.
                LogUtil.Logger.Info(@"Responding to Set-MessagingPreference : " + request?.ToIntentedJson());

                // 2. forward setting request to messaging plugin
                if (MessagingPluginDetector.IsMessagingPluginInstalled())
                {
                    ForwardSetPreferenceRequestToPlugin(request);
                }

                // 3. Set preference
                var result = await GetPreferenceManager().SetPreferenceAsync(request);
                // The response reflects only the local SetPreferenceAsync result, not whether
                // forwarding to the plugin succeeded.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while SetMessagingPreferenceAsync. ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Sends the set-preference request, serialized as XML, to the messaging plugin through
        /// ImcRequestAgent using the contract and command names from ContractConstants.
        /// </summary>
        private void ForwardSetPreferenceRequestToPlugin(SetMessagingPreferenceCommand.MessagingPreferenceSetRequest request)
        {
            try
            {
                // The task is started but not awaited, so SetMessagingPreferenceAsync moves on to
                // the local update without waiting for the plugin's reply.
                Task.Run(async () =>
                {
                    var response = await new ImcRequestAgent().MakeRequestAsync(
                        ContractConstants.Get.ContractName, 
                        ContractConstants.Get.CommandNameSetMessagingPreference,
                        request.ToXml());
                    // An empty or null reply string is treated as a failed forward and logged at
                    // Info level; nothing is retried.
                    if (string.IsNullOrEmpty(response))
                    {
                        LogUtil.Logger.Info("ForwardSetPreferenceRequestToPlugin failed.");
                    }
                });
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while ForwardSetPreferenceRequestToPlugin. ErrMsg: " + e.Message);
            }
        }

        /// <summary>
        /// Builds the full preference object graph on each call; only the config agent comes from
        /// the container and the machine-information agent from its own singleton.
        /// </summary>
        private PreferencesManager GetPreferenceManager()
        {
            IConfigAgent configAgent = InstanceContainer.GetInstance().Resolve<IConfigAgent>();
            PolicyAgent policyAgent = new PolicyAgent(configAgent);
            // The same repository instance is given to both UserPreferenceAgent and
            // PreferencesManager, so both read and write through one object.
            IMessagePreferenceAgent messagePreferenceRepository = new MessagePreferenceRepository();
            UserPreferenceAgent userPreferenceAgent = new UserPreferenceAgent(messagePreferenceRepository);
            MachineInformationAgent machineInformationAgent = MachineInformationAgent.GetInstance();
            return new PreferencesManager(policyAgent, userPreferenceAgent, machineInformationAgent, configAgent, messagePreferenceRepository);
        }

        /// <summary>
        /// Respond to external request of Get Notification
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public Response GetNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = Serialization<GetNotificationRequest>.FromJson(payload);
            LogUtil.Logger.Info(@"Responding to Get-Notifications : " + request?.ToIntentedJson());

            // Type and Category are nullable, and both must be present because the branches below
            // read Category.Value and compare Type.
            if (request == null || request.Type == null || request.Category == null)
            {
                return InvalidParamResponse;
            }

            try
            {
                // Called on every valid request, before either branch and before any read, so it
                // runs even when the request asks only for a count.
                NotificationCenterSettings.Instance.SetFirstGetNotificationRequest();
                // Content returns the notification list serialized with Newtonsoft; any other Type
                // falls through and returns only the count as a plain number string.
                if (request.Type == GetNotificationType.Content)
                {
                    var notifications = NotificationCenterAgent.GetInstance().GetNotifications(request.Category.Value);
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = Newtonsoft.Json.JsonConvert.SerializeObject(notifications),
                        Type = ResponseType.Void
                    };
                }

                var count = NotificationCenterAgent.GetInstance().GetNotificationsCount(request.Category.Value);
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = count.ToString(),
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while Get-Notifications. ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Delete Notification
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> DeleteNotificationAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Uses the request type's own FromString parser rather than Serialization, and the
            // same null check handles any parse failure it reports as null.
            var request = DeleteNotificationRequest.FromString(payload);
            LogUtil.Logger.Info(@"Responding to Delete-Notification : " + request?.ToIntentedJson());
            // A missing or empty id list is rejected, so the delete call below always gets at
            // least one id.
            if (request == null || request.MessageIds == null || request.MessageIds.Length == 0)
            {
                return InvalidParamResponse;
            }

            try
            {
                // ToList forces every id to be parsed before the delete call; one malformed id
                // makes Guid.Parse throw a FormatException, so none of the ids are deleted and the
                // method returns null.
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                NotificationCenterAgent.GetInstance().DeleteNotifications(messageIds);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($@"Exception while DeleteNotificationAsync. messageIds:({request.MessageIds}). ErrMsg: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Add Notification
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> AddNotificationAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Only a null request is rejected here; field checks, if any, are left to the
            // notification-center agent.
            var request = Serialization<AddNotificationRequest>.FromJson(payload);
            LogUtil.Logger.Info(@"Responding to Add-Notification : " + request?.ToIntentedJson());
            if (request == null)
            {
                return InvalidParamResponse;
            }

            try
            {
                var result = NotificationCenterAgent.GetInstance().AddNotification(request);
                // The agent's bool result alone decides the response: true gives ErrorCode 0 and
                // false gives -1 with no payload.
                if (result)
                {
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Type = ResponseType.Void
                    };
                }

                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                // Unlike the other handlers, this one returns a Failed response on an exception
                // and puts the exception message in the payload instead of returning null.
                LogUtil.Logger.Error($"Exception while AddNotificationAsync. MessageIds:({request.Id}). ErrMsg: {e.Message}");
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = e.Message,
                    Type = ResponseType.Void
                };
            }
        }

        /// <summary>
        /// Respond to external request of Read Notification
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<Response> ReadNotificationAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = ReadNotificationRequest.FromString(payload);
            LogUtil.Logger.Info(@"Responding to Read-Notification : " + request?.ToIntentedJson());
            // The same rule as delete: the id list must be non-null and non-empty.
            if (request == null || request.MessageIds == null || request.MessageIds.Length == 0)
            {
                return InvalidParamResponse;
            }

            try
            {
                // All ids are parsed before any notification is marked as read, so a single
                // malformed id leaves every listed notification unchanged.
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                NotificationCenterAgent.GetInstance().SetNotificationToRead(messageIds);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($@"Exception while ReadNotificationAsync. MessageIds:({request.MessageIds}). ErrMsg: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Get-State
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="none"></param>
        /// <returns></returns>
        public Response GetStateCommand(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            LogUtil.Logger.Info(@"Responding to Get-State");
            try
            {
                // The payload is the badge state's ToString output, read directly from
                // BadgeService with no caching here.
                var state = BadgeService.GetInstance().GetBadgeState();
                return new Response
                {
                    ErrorCode = 0, ErrorDesc = "Succeed", Payload = state.ToString(), Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while NotificationInvokedAsync(" + payload + "). ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Respond to external request of Set-State
        /// </summary>
        /// <param name="payload"></param>
        /// <param name="progressCallback"></param>
        /// <param name="none"></param>
        /// <returns></returns>
        public async Task<Response> SetStateCommandAsync(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            // The payload must be a JSON boolean such as true or false; the JSON literal null
            // deserializes to a null bool? and is rejected below.
            var state = Newtonsoft.Json.JsonConvert.DeserializeObject<bool?>(payload);
            LogUtil.Logger.Info($@"Responding to Set-State : {state}");
            if (state == null || !state.HasValue)
            {
                return InvalidParamResponse;
            }

            try
            {
                // The new state is awaited before it is read back, so the read below sees the
                // stored value rather than the requested one.
                await BadgeService.GetInstance().SetBadgeState(state.Value);
                // The reported state is read back from BadgeService rather than echoed from the
                // request, and it is both broadcast and returned.
                var result = BadgeService.GetInstance().GetBadgeState();
                // Other components are told about the change through the
                // NotificationCenter_StateChanged custom event, which carries the read-back state
                // as a string.
                CustomEventHelper.FireCustomEvent("NotificationCenter_StateChanged", result.ToString());
                return new Response
                {
                    ErrorCode = 0, ErrorDesc = "Succeed", Payload = result.ToString(), Type = ResponseType.Void
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while NotificationInvokedAsync(" + payload + "). ErrMsg: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Responding to CollectAndDisplayNoRequestedMessages
        /// </summary>
        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            // Runs the engine's pass for messages that no request asked for; exceptions are logged
            // and swallowed so the caller's task always completes normally.
            try
            {
                // This call does not take RespondToEventSemaphore, so it can overlap with a queue
                // request running through QueueMessageAsync.
                await MessagingEngine.GetInstance().CollectAndDisplayNoRequestedMessagesAsync();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"RequestResponder:CollectAndDisplayNoRequestedMessagesAsync: Exception at high level. {e.Message}");
            }
        }
    }
}
