/*
 * Decides when messages are shown, along two routes. Messages that need no request are shown from
 * a separate schedule on a daily run or an event-driven run. A single requested message goes to
 * the queue agent, and the caller gets back a keep-alive minute count with a result. Both routes
 * first run a one-time initialization, gather messages from the local repository and the campaign
 * digest manager, record an Installed transaction once per message, evaluate each through the
 * evaluation agent, and schedule those that pass. The unrequested runs space their displays by the
 * queue agent's padding times. Two volatile flags keep those runs from overlapping. A quiet-time
 * check, answered by an RPC contract or by registry values, suppresses all messages until any
 * message has been displayed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Services.Evaluation;
using GenericMessagingPlugin.Services.Network;
using GenericMessagingPlugin.Services.NotificationCenter;
using GenericMessagingPlugin.Services.Notify;
using GenericMessagingPlugin.Services.Repositories;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Services.Repositories.Resources;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Services.Transform;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Shared.Telemetry;
using GenericMessagingPlugin.Utilities;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.RegistryUtil;
using SLRecs;

namespace GenericMessagingPlugin.Services
{
    using CoreTypes = Evritra.Modern.CoreTypes;

    /// <summary>
    /// Process-wide singleton: the constructor is private and GetInstance hands out one lazily
    /// built instance. Every caller therefore shares _config, CmsMessagesList, IsCMSMessage and the
    /// two handling flags.
    /// </summary>
    public class MessagingEngine
    {
        /// <summary>
        /// Joined into the JSON request that IsNewWindowsQuietTimeByContract sends through
        /// _rpcClient.
        /// </summary>
        private const string OobeContract = "VantageService.OOBE";

        private const string CalcQuietPeriodCommand = "Calc-QuietPeriod";

        /// <summary>
        /// Registry value names read under OobeTimeCountRegKey by the registry fallback of the
        /// quiet-time check.
        /// </summary>
        private const string QuietPeriodMinutesValueName = "QuietPeriodMinutes";

        private const string OobeTimeCountValueName = "OobeTimeCount";

        private const string OobeTimeCountIntervalValueName = "OobeTimeCountInterval";

        /// <summary>
        /// The path sits under WOW6432Node, the node where 64-bit Windows keeps the 32-bit registry
        /// view.
        /// </summary>
        private const string OobeTimeCountRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\OOBE";

        public static MessagingEngine GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// With its default mode, Lazy&lt;T&gt; runs the factory at most once even when the first
        /// calls race, so the constructor runs only once.
        /// </summary>
        private static readonly Lazy<MessagingEngine> Instance = new Lazy<MessagingEngine>(() => new MessagingEngine());

        /// <summary>
        /// Used only by IsNewWindowsQuietTimeByContract; the GUID string is passed to the
        /// constructor as it stands.
        /// </summary>
        private readonly GarneVel.RpcClient _rpcClient = new GarneVel.RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

        /// <summary>
        /// These three result objects are static, so every failing caller receives the same
        /// instance. Changing one of them affects every later caller.
        /// </summary>
        private static readonly CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult InvalidRequestData =
            new CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult
            {
                Result = CoreTypes.Contracts.Messaging.v2.Commands.Result.Failure,
                Description = "Invalid request data"
            };

        /// <summary>
        /// Returned whenever no source yields a message, not only when copying a message file
        /// fails.
        /// </summary>
        private static readonly CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult MessageNotFound =
            new CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult
            {
                Result = CoreTypes.Contracts.Messaging.v2.Commands.Result.Failure,
                Description = "An error occured while copying the message file."
            };

        /// <summary>
        /// Returned by ReceiveMessageAsync when the filtering step left no result entry for the
        /// message, for example after a quiet-time early return.
        /// </summary>
        private static readonly CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult ExceedQuantityLimit =
            new CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult
            {
                Result = CoreTypes.Contracts.Messaging.v2.Commands.Result.Failure,
                Description = "Was not queued, possibly because of time/quantity limits"
            };

        // This lock is to guarantee only one thread is initialing at the same time.
        private readonly SemaphoreSlim _initializeSemaphore = new SemaphoreSlim(1);

        /// <summary>
        /// This and the agents below are resolved once, in the constructor, from the shared
        /// instance container.
        /// </summary>
        private readonly IMessageRespository _messageRepository;

        private readonly IMessageTransactionAgent _transactionAgent;

        /// <summary>
        /// Schedule for requested messages, read and written by CalculateKeepAliveTime,
        /// GetScheduledMessages and UpdateMessageSchedule.
        /// </summary>
        private readonly IMessageScheduleAgent _scheduleAgent;

        /// <summary>
        /// A separate schedule for messages that need no request. The requested path passes it only
        /// into evaluation and never adds to or removes from it.
        /// </summary>
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;

        private readonly IMessageEvaluationAgent _evaluationAgent;

        private readonly IMachineInformationAgent _systemInfoAgent;

        /// <summary>
        /// The only collaborator created directly rather than resolved; UpdateMessageTable writes
        /// to it.
        /// </summary>
        private readonly MessageInformationRepository _informationRepository;

        private readonly ICampaignDigestManager _campaignDigestManager;

        private readonly IConfigAgent _configAgent;

        /// <summary>
        /// Overwritten by EvaluateAndDisplayNonRequestedMessages and
        /// ShowNoRequestedScheduleMessageWithEvaluate. ShowNoRequestedScheduleMessage reads
        /// whatever value the last of these stored.
        /// </summary>
        private MessagingConfiguration _config;

        /// <summary>
        /// Set only after both updaters succeed, and only while the semaphore is held. After a
        /// failed attempt it stays false, so the next caller retries.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Replaced with the UPE-tagged online messages on every unrequested run.
        /// </summary>
        public List<Message> CmsMessagesList = new List<Message>();

        /// <summary>
        /// Set to true by GetMessageFromUpeAsync when the digest manager returns a message. Nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool IsCMSMessage = false;

        /// <summary>
        /// While set, a second daily run returns at once, the event-driven run refuses to start,
        /// and a running event-driven display loop stops at its next check.
        /// </summary>
        private volatile bool _isHandlingNonRequestedMessagesInDailySchedule;

        /// <summary>
        /// While set, a second event-driven run returns at once; the daily run does not look at
        /// this flag.
        /// </summary>
        private volatile bool _isHandlingNonRequestedMessagesTriggerByEvent;

        /// <summary>
        ///     Default KeepAlive value is 12 hours.
        /// </summary>
        public readonly int DefaultKeepAliveMinutes = 720;

        // Min KeepAlive is 5 minutes.
        public readonly int MinKeepAliveMinutes = 5;

        /// <summary>
        /// EnsureConfigured is called before any Resolve call on the container.
        /// </summary>
        private MessagingEngine()
        {
            PluginConfiguration.EnsureConfigured();

            var container = InstanceContainer.GetInstance();
            _messageRepository = container.Resolve<IMessageRespository>();
            _transactionAgent = container.Resolve<IMessageTransactionAgent>();
            _scheduleAgent = container.Resolve<IMessageScheduleAgent>();
            _noRequestedMessageScheduleAgent = container.Resolve<INoRequestedMessageScheduleAgent>();
            _evaluationAgent = container.Resolve<IMessageEvaluationAgent>();
            _systemInfoAgent = container.Resolve<IMachineInformationAgent>();
            _campaignDigestManager = container.Resolve<ICampaignDigestManager>();
            _informationRepository = new MessageInformationRepository();
            _configAgent = container.Resolve<IConfigAgent>();
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private async Task InitializeAsync()
        {
            // The semaphore has a count of one, so concurrent callers run through here one at a
            // time. Those waiting behind a successful caller find _isInitialized set and skip both
            // updates.
            await _initializeSemaphore.WaitAsync();

            if (!_isInitialized)
            {
                try
                {
                    // The configuration update runs before the online message update. If either
                    // one throws, the exception is logged and swallowed, and the flag stays false.
                    await ConfigurationUpdater.GetInstance().UpdateAsync();
                    await OnlineMessageUpdater.GetInstance().UpdateAsync();
                    _isInitialized = true;
                }
                catch (Exception e)
                {
                    Logger.Log(e, "MessagingEngine: failed to initialize!");
                }
            }

            // Reached after success and after a logged failure alike, because the catch above
            // swallows the exception.
            _initializeSemaphore.Release();
        }

        /// <summary>
        /// Daily entry point for messages that need no request. The quiet-time check and the flag
        /// guard come before any work. The flag is set inside the try, so the finally clears it
        /// even when a later step throws; the exception itself still leaves the method.
        /// </summary>
        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            // The check runs before the flag is set, so a suppressed run never blocks the
            // event-driven run.
            if (IsNewWindowsQuietTime())
            {
                Logger.Log(Logger.LogSeverity.Info, "MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return;
            }
            if (_isHandlingNonRequestedMessagesInDailySchedule)
            {
                return;
            }

            try
            {
                _isHandlingNonRequestedMessagesInDailySchedule = true;

                await InitializeAsync();

                //Local messages are always available, get them first
                var realtimeMessages = await _messageRepository.GetAllMessagesAsync();

                // Local repository messages are tagged CMS and digest manager messages are tagged
                // UPE. The tag travels into every metrics event and queue result.
                realtimeMessages.ForEach(msg => { msg.SourceType = MessageSourceType.CMS; });
                //Get Cms online messages if any
                IEnumerable<Message> onlineMessages = await _campaignDigestManager.GetAllMessagesAsync();

                onlineMessages.ForEach(msg => { msg.SourceType = MessageSourceType.UPE; });
                CmsMessagesList = onlineMessages.ToList();

                var realAllMessages = new List<Message>();
                realAllMessages.AddRange(realtimeMessages);
                realAllMessages.AddRange(onlineMessages);

                // Keeps only messages whose RequestRequired text equals "false", ignoring case. A
                // null or any other value is excluded. The query is deferred and re-runs at each
                // ToList.
                var validMessages = realAllMessages.Where(msg => string.Equals(msg.RequestRequired, "false", StringComparison.OrdinalIgnoreCase));

                Logger.Log(Logger.LogSeverity.Info, $"This schedule task message statistic: Pull Cms and Upe message count: {realAllMessages.Count}, RequestRequire false number: {validMessages.ToList().Count}");
                // A null result list makes RecordMessageInstallHistory record only the Installed
                // transactions.
                RecordMessageInstallHistory(validMessages, null);

                await EvaluateAndDisplayNonRequestedMessages(validMessages.ToList());
            }
            finally
            {
                _isHandlingNonRequestedMessagesInDailySchedule = false;
            }
        }

        /// <summary>
        /// Evaluates each message, schedules those that pass, sends batch metrics, and stores
        /// passing messages in the information table. It then shows everything now in the
        /// unrequested schedule that appears in this run's list. That can include messages
        /// scheduled by earlier runs.
        /// </summary>
        private async Task EvaluateAndDisplayNonRequestedMessages(List<Message> allMessages)
        {
            var totalCount = allMessages.Count;
            List<Message> candidateMessages = new List<Message>();

            // prepare data for sending message metrics
            var batchMetricsForCandidate = new Dictionary<Message, MergedEvalResult>();
            var batchMetricsForQueued = new Dictionary<Message, MergedEvalResult>();
            var batchMetricsForQueuedError = new Dictionary<Message, MergedEvalResult>();

            foreach (var msg in allMessages)
            {
                // A fresh session id per run ties together every metrics event this message
                // produces during the run.
                msg.SessionId = Guid.NewGuid().ToString();

                // Every message enters the candidate batch with a null result, so FILTERED metrics
                // cover all evaluated messages, whether they pass or fail.
                batchMetricsForCandidate[msg] = null;
                // The configuration is fetched again for each message. Storing it in the shared
                // _config is what ShowNoRequestedScheduleMessage later relies on.
                _config = await _configAgent.GetConfigurationAsync();

                // isRequestRequired is false here, and display history is looked up only for this
                // message's own category.
                var msgEval = await _evaluationAgent.EvaluateMessageAsync(
                    msg,
                    false,
                    _config,
                    await MachineInformationAgent.GetInstance().GetSystemInformationAsync(),
                    await EvaluationHelper.GetInstance().GetAppCategoryPoliciesAsync(msg),
                    EvaluationHelper.GetInstance().GetPreferencesByApp(_config),
                    EvaluationHelper.GetInstance().GetCategoryDisplayHistory(
                        _config,
                        new List<string> { msg.Category }),
                    _messageRepository,
                    _campaignDigestManager,
                    _noRequestedMessageScheduleAgent);

                if (msgEval.OverallResult == EvaluationResult.Pass)
                {
                    candidateMessages.Add(msg);

                    // A passing message that is already scheduled is reported as a Duplicate error
                    // and gets no Queued transaction. AddOrUpdateNoRequestedMessageSchedule is
                    // still called for it, with the current time and the new session id.
                    if (CheckDuplicationNoRequestedMessageInSchedule(msg))
                    {
                        batchMetricsForQueuedError[msg] = new MergedEvalResult(EvaluationResult.Fail, ReasonType.Duplicate, "", "");
                    }
                    else
                    {
                        batchMetricsForQueued[msg] = null;

                        //Real-time message, record transaction here
                        _transactionAgent.RecordTransaction(msg.Id, TransactionType.Queued);
                    }

                    AddOrUpdateNoRequestedMessageSchedule(msg);
                }
                else
                {
                    // A failing message keeps its evaluation result for QUEUEDERROR metrics and is
                    // not scheduled.
                    batchMetricsForQueuedError[msg] = msgEval;
                    Logger.Log(Logger.LogSeverity.Info, $"Message {msg.Id} has failed message evaluation, will not display it. Error type: {msgEval.Reason}, description: {msgEval.ExtraInfo}");
                }
            }

            // QUEUED metrics are always sent; FILTERED and QUEUEDERROR metrics are sent only when
            // the daily settings turn them on.
            SendBatchMessageMetrics(batchMetricsForQueued, EventFactory.Constants.ActionType.QUEUED);
            if (DailyScheduleSettings.GetInstance().IsSendDailyNoRequestedMessageStatisticsMetrics)
            {
                SendBatchMessageMetrics(batchMetricsForCandidate, EventFactory.Constants.ActionType.FILTERED);
                SendBatchMessageMetrics(batchMetricsForQueuedError, EventFactory.Constants.ActionType.QUEUEDERROR);
            }

            // Counts every message that passed evaluation, duplicates included.
            var queuedCount = candidateMessages.Count;

            // The candidate list is then rebuilt from the schedule itself. Each scheduled id found
            // in allMessages is included in schedule order. A scheduled id missing from this run's
            // list is logged and skipped.
            UpdateMessageTable(candidateMessages);
            //Get all existing schedule
            candidateMessages = GetNoRequestedScheduledMessages(allMessages);

            await ShowNoRequestedScheduleMessage(candidateMessages);

            Logger.Log(Logger.LogSeverity.Info, $"This schedule task message statistic:  RequestRequire false number: {totalCount}, queued number: {queuedCount}");
        }

        /// <summary>
        /// Event-driven entry point. It shows only messages already in the unrequested schedule and
        /// re-evaluates each one right before display; nothing is added to the schedule here.
        /// Unlike the daily run, it checks both flags before the quiet-time check.
        /// </summary>
        public async Task HandleMessageInPromotionalScheduleTable()
        {
            if (_isHandlingNonRequestedMessagesTriggerByEvent)
            {
                return;
            }
            if (_isHandlingNonRequestedMessagesInDailySchedule)
            {
                return;
            }
            if (IsNewWindowsQuietTime())
            {
                Logger.Log(Logger.LogSeverity.Info, "MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return;
            }
            try
            {
                _isHandlingNonRequestedMessagesTriggerByEvent = true;

                await InitializeAsync();

                //Local messages are always available, get them first
                var realtimeMessages = await _messageRepository.GetAllMessagesAsync();

                realtimeMessages.ForEach(msg => { msg.SourceType = MessageSourceType.CMS; });
                //Get Cms online messages if any
                IEnumerable<Message> onlineMessages = await _campaignDigestManager.GetAllMessagesAsync();

                onlineMessages.ForEach(msg => { msg.SourceType = MessageSourceType.UPE; });
                CmsMessagesList = onlineMessages.ToList();

                var realAllMessages = new List<Message>();
                realAllMessages.AddRange(realtimeMessages);
                realAllMessages.AddRange(onlineMessages);

                Logger.Log(Logger.LogSeverity.Info, $"Pull Cms and Upe message count: {realAllMessages.Count}");
                // Install history here covers every fetched message, not only those whose
                // RequestRequired is "false".
                RecordMessageInstallHistory(realAllMessages, null);

                // Lookup uses all fetched messages, so a scheduled message whose RequestRequired
                // has since changed is still found.
                var candidateMessages = GetNoRequestedScheduledMessages(realAllMessages);

                await ShowNoRequestedScheduleMessageWithEvaluate(candidateMessages);
            }
            finally
            {
                _isHandlingNonRequestedMessagesTriggerByEvent = false;
            }
        }

        /// <summary>
        /// For each message, waits until the queue agent allows display and both padding gaps have
        /// passed since LastDisplayTime. Only then does it evaluate and show or drop the message.
        /// For example, with queue padding 5 minutes, schedule padding 10 minutes and the last
        /// display 7 minutes ago, the 10-minute gap fails. The loop sleeps 5 minutes and re-checks
        /// at 12 minutes, when both gaps pass.
        /// </summary>
        private async Task ShowNoRequestedScheduleMessageWithEvaluate(List<Message> candidateMessages)
        {
            if (candidateMessages == null || !candidateMessages.Any())
            {
                return;
            }
            // The configuration is fetched once per run and shared by every message evaluated
            // below.
            _config = await _configAgent.GetConfigurationAsync();

            var queueTimespan = await QueueAgent.GetInstance().GetQueuePaddingTimeSpanAsync();
            var displayTimespan = await QueueAgent.GetInstance().GetScheduleMessagePaddingTimeSpanAsync();

            foreach (var msg in candidateMessages)
            {
                var exit = false;
                do
                {
                    // Checked on every pass of the loop, so a daily run that starts while this one
                    // is waiting ends this run at once. The remaining messages are left to the
                    // daily run.
                    if (_isHandlingNonRequestedMessagesInDailySchedule)
                    {
                        return;
                    }

                    // In a do-while, continue jumps to the while test; exit is still false, so the
                    // loop waits and checks again without any limit.
                    if (!QueueAgent.GetInstance().CanDisplay() || !HaveEnoughTimeSpan(displayTimespan) || !HaveEnoughTimeSpan(queueTimespan))
                    {
                        await Task.Delay(queueTimespan);
                        continue;
                    }

                    var msgEval = await _evaluationAgent.EvaluateMessageAsync(
                                        msg,
                                        false,
                                        _config,
                                        await MachineInformationAgent.GetInstance().GetSystemInformationAsync(),
                                        await EvaluationHelper.GetInstance().GetAppCategoryPoliciesAsync(msg),
                                        EvaluationHelper.GetInstance().GetPreferencesByApp(_config),
                                        EvaluationHelper.GetInstance().GetCategoryDisplayHistory(
                                            _config,
                                            new List<string> { msg.Category }),
                                        _messageRepository,
                                        _campaignDigestManager,
                                        _noRequestedMessageScheduleAgent);
                    if (msgEval.OverallResult == EvaluationResult.Pass)
                    {
                        Logger.Log(Logger.LogSeverity.Info, $"Message {msg.Id} has passed message evaluation... attempting to display");
                        // The token is cancelled after 30 seconds. If DisplayItemAsync throws, the
                        // exception leaves this method, and LastDisplayTime keeps its old value.
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            await MultiNotificationAgent.GetInstance().DisplayItemAsync(msg, cts.Token);
                        }
                        // Set after the display returns, so the next message's gap is measured
                        // from the end of this one.
                        QueueAgent.GetInstance().LastDisplayTime = DateTime.Now;
                    }
                    else
                    {
                        // A failing message leaves the unrequested schedule, so later runs do not
                        // try it again, and a FILTEREDBYEVAL event is sent for it.
                        _noRequestedMessageScheduleAgent.RemoveFromSchedule(msg.Id);
                        SendMessageMetrics(msg, EventFactory.Constants.ActionType.FILTEREDBYEVAL, msgEval);
                        Logger.Log(Logger.LogSeverity.Info, $"Message {msg.Id} has failed message evaluation, will not display it. Error type: {msgEval.Reason}, description: {msgEval.ExtraInfo}");
                    }
                    exit = true;
                } while (!exit);
            }
        }

        /// <summary>
        /// Sends one action event for a message. A null message is ignored. A null result leaves
        /// the reason fields null. Any exception is logged and not rethrown, so metrics never stop
        /// the caller.
        /// </summary>
        private void SendMessageMetrics(Message message, EventFactory.Constants.ActionType type, MergedEvalResult result)
        {
            try
            {
                if (message == null)
                {
                    return;
                }
                var eventItem = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId, type, result?.Reason.ToString(), result?.ReasonDescription, result?.ExtraInfo);
                if (eventItem != null)
                {
                    EventLogger.GetInstance().Log(eventItem);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while SendMessageMetrics. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// The same wait-evaluate-display loop as ShowNoRequestedScheduleMessageWithEvaluate, with
        /// two differences. There is no daily-flag exit, because the daily run itself calls this.
        /// It does not fetch the configuration but evaluates with the _config last stored by
        /// EvaluateAndDisplayNonRequestedMessages.
        /// </summary>
        private async Task ShowNoRequestedScheduleMessage(List<Message> candidateMessages)
        {
            if (candidateMessages == null || !candidateMessages.Any())
            {
                return;
            }

            var queueTimespan = await QueueAgent.GetInstance().GetQueuePaddingTimeSpanAsync();
            var displayTimespan = await QueueAgent.GetInstance().GetScheduleMessagePaddingTimeSpanAsync();

            foreach (var msg in candidateMessages)
            {
                var exit = false;
                do
                {
                    // As in the other loop, a failed check sleeps for the queue padding, and
                    // continue sends control back to the while test.
                    if (!QueueAgent.GetInstance().CanDisplay() || !HaveEnoughTimeSpan(displayTimespan) || !HaveEnoughTimeSpan(queueTimespan))
                    {
                        await Task.Delay(queueTimespan);
                        continue;
                    }

                    var msgEval = await _evaluationAgent.EvaluateMessageAsync(
                        msg,
                        false,
                        _config,
                        await MachineInformationAgent.GetInstance().GetSystemInformationAsync(),
                        await EvaluationHelper.GetInstance().GetAppCategoryPoliciesAsync(msg),
                        EvaluationHelper.GetInstance().GetPreferencesByApp(_config),
                        EvaluationHelper.GetInstance().GetCategoryDisplayHistory(
                            _config,
                            new List<string> { msg.Category }),
                        _messageRepository,
                        _campaignDigestManager,
                        _noRequestedMessageScheduleAgent);
                    if (msgEval.OverallResult == EvaluationResult.Pass)
                    {
                        Logger.Log(Logger.LogSeverity.Info, $"Message {msg.Id} has passed message evaluation... attempting to display");
                        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                        {
                            await MultiNotificationAgent.GetInstance().DisplayItemAsync(msg, cts.Token);
                        }
                        QueueAgent.GetInstance().LastDisplayTime = DateTime.Now;
                    }
                    else
                    {
                        _noRequestedMessageScheduleAgent.RemoveFromSchedule(msg.Id);
                        SendMessageMetrics(msg, EventFactory.Constants.ActionType.FILTEREDBYEVAL, msgEval);
                        Logger.Log(Logger.LogSeverity.Info, $"Message {msg.Id} has failed message evaluation, will not display it. Error type: {msgEval.Reason}, description: {msgEval.ExtraInfo}");
                    }
                    exit = true;
                } while (!exit);
            }
        }

        /// <summary>
        /// The comparison is strict. For example, with a minimum gap of 5 minutes and the last
        /// display exactly 5 minutes ago, the result is false.
        /// </summary>
        private bool HaveEnoughTimeSpan(TimeSpan minGap)
        {
            return (DateTime.Now - QueueAgent.GetInstance().LastDisplayTime) > minGap;
        }

        private bool CheckDuplicationNoRequestedMessageInSchedule(Message msg)
        {
            // Scans every entry in the unrequested schedule for this message's id.
            return _noRequestedMessageScheduleAgent.GetAllScheduled().ToList().FirstOrDefault(m => m.MessageId == msg.Id) != null;
        }

        /// <summary>
        /// An exception is logged and swallowed, so the caller still counts the message as queued.
        /// </summary>
        private void AddOrUpdateNoRequestedMessageSchedule(Message msg)
        {
            try
            {
                _noRequestedMessageScheduleAgent.AddToSchedule(msg.Id, DateTime.Now, msg.SessionId);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"MessagingEngine: Exception while adding to schedule message {msg.Id}. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Maps schedule entries back to message objects, in schedule order. Empty or null input
        /// returns an empty list without reading the schedule. Two schedule entries with one id
        /// yield the message twice.
        /// </summary>
        private List<Message> GetNoRequestedScheduledMessages(IEnumerable<Message> allMessages)
        {
            var scheduledMessages = new List<Message>();

            if (allMessages == null || !allMessages.Any())
            {
                return scheduledMessages;
            }

            foreach (var scheduledMessage in _noRequestedMessageScheduleAgent.GetAllScheduled())
            {
                Message relevantMessage = allMessages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);

                if (relevantMessage == null)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"MessagingEngine: Unable to locate local message for scheduled message {scheduledMessage.MessageId}");
                }
                else
                {
                    scheduledMessages.Add(relevantMessage);
                }
            }

            return scheduledMessages;
        }

        /// <summary>
        /// Builds one event item per dictionary entry; a null value leaves Reason,
        /// ReasonDescription and ExtraInfo null. The items are then sent in chunks of
        /// MetricsBatchSize with a 500 ms pause between chunks. For example, 25 items with a batch
        /// size of 10 go out as 10, 10 and 5, with two pauses.
        /// </summary>
        private async Task SendBatchMessageMetrics(Dictionary<Message, MergedEvalResult> messagesData, EventFactory.Constants.ActionType actionType)
        {
            if (messagesData != null && messagesData.Any())
            {
                var eventItems = new List<BatchMetricsEventItem>();

                foreach (var item in messagesData)
                {
                    eventItems.Add(new BatchMetricsEventItem
                    {
                        EventType = EventFactory.Constants.EventType.MessageAction,
                        EventName = "Message-Action",
                        EventDate = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                        EData = new Dictionary<string, string>
                        {
                            { "MessageId", item.Key.Id.ToString() },
                            { "MessageName", item.Key.Title },
                            { "Source", item.Key.SourceType.ToString() },
                            { "ActionType", actionType.ToString() },
                            { "Reason", item.Value?.Reason.ToString() },
                            { "ReasonDescription", item.Value?.ReasonDescription },
                            { "ExtraInfo", item.Value?.ExtraInfo },
                            { "SessionId", item.Key.SessionId }
                        }
                    });
                }
                var eventBatchMetricsBatchSize = DailyScheduleSettings.GetInstance().MetricsBatchSize;
                var eventItemList = eventItems.AsEnumerable();
                do
                {
                    var data = eventItemList.Take(eventBatchMetricsBatchSize);
                    SendOneBatchMetrics(data);
                    eventItemList = eventItemList.Skip(eventBatchMetricsBatchSize);

                    if (eventItemList.Any())
                    {
                        // wait for a short time to avoid overloading the server.
                        await Task.Delay(500);
                    }
                } while (eventItemList.Any());
            }
        }

        /// <summary>
        /// Wraps one chunk in a payload that carries the plugin name and version and its own
        /// timestamp. An empty chunk is only logged.
        /// </summary>
        private void SendOneBatchMetrics(IEnumerable<BatchMetricsEventItem> eventItems)
        {
            if (eventItems == null || !eventItems.Any())
            {
                Logger.Log(Logger.LogSeverity.Info, "Skip SendOneBatchMetrics since no notifications");
                return;
            }

            var eventPayload = new BatchMetricsEventPayload
            {
                AppKey = "YOUR_APP_KEY",
                AppName = "GenericMessagingPlugin",
                AppVersion = Constants.PluginVersion,
                EventDate = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
                EventData = eventItems.ToArray()
            };

            EventLogger.GetInstance().LogBatchMetrics(eventPayload);
        }

        /// <summary>
        /// Stores each request resource as a Substitution resource under the request's message id,
        /// for QueueAndDisplayMessagesAsync to resolve later. A malformed id or a repository error
        /// is logged and swallowed, and the request goes on without substitutions.
        /// </summary>
        private void AddSubstitutionToResource(Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageQueueRequest messageQueueRequest)
        {
            try
            {
                var substitutions = messageQueueRequest?.Resources?.ToList();

                if (substitutions != null && substitutions.Any())
                {
                    //Parse the message Id from the MessageQueueRequest.
                    var originMessageId = new Guid(messageQueueRequest.Id);
                    var resourceAgent = new MessageResourceRepository();
                    foreach (var substitution in substitutions)
                    {
                        resourceAgent.AddToResource(originMessageId, ResourceType.Substitution, substitution.Key, substitution.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e, "AddSubstitutionToResource failed in an unexpected way");
            }
        }

        /// <summary>
        /// Requested entry point. It looks the message up by source: an SLRecs message comes from
        /// stored resources; otherwise UPE is tried first (only with internet), then CMS. It then
        /// stores substitutions and filters, schedules and queues the message. It returns
        /// keep-alive minutes with a result.
        /// </summary>
        public async Task<Tuple<int, CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>> CollectAndDisplayMessageAsync(CoreTypes.Contracts.Messaging.v2.Commands.MessageQueueRequest messageQueueRequest,CancellationToken cancelToken)
        {
            // Initialization runs before validation, so even an invalid first request triggers
            // both updaters.
            await InitializeAsync();

            if (messageQueueRequest == null || string.IsNullOrEmpty(messageQueueRequest.Id))
            {
                // A null request or an empty Id gets the minimum keep-alive of 5 minutes.
                return new Tuple<int, CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>(MinKeepAliveMinutes, InvalidRequestData);
            }

            // A non-empty Id that is not a GUID makes the Guid constructor throw, and that
            // exception leaves this method.
            var msgId = new Guid(messageQueueRequest.Id);

            Message message;
            if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
            {
                message = MessageAcquisitionHelper.GetMessageFromResource(msgId);
                message.SourceType = MessageSourceType.SearchSet;
            }
            else
            {
                message = await GetMessageFromUpeAsync(messageQueueRequest);
                if (message != null)
                {
                    message.SourceType = MessageSourceType.UPE;
                }
                else
                {
                    message = await GetMessageFromCmsAsync(messageQueueRequest);
                    if (message != null)
                    {
                        message.SourceType = MessageSourceType.CMS;
                    }
                }
            }

            // Reached when neither UPE nor CMS produced the message. An SLRecs responder is told
            // of the display error before the MessageNotFound result is returned.
            if (message == null)
            {
                RecordErrorIfSLRecsMessage(msgId);
                return new Tuple<int,CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>(MinKeepAliveMinutes, MessageNotFound);
            }

            // A fresh session id per request links the RECEIVE, QUEUED and EXCEPTION events of
            // this request.
            message.SessionId = Guid.NewGuid().ToString();

            // Substitutions are stored before filtering, so QueueAndDisplayMessagesAsync can read
            // them when it resolves resources.
            AddSubstitutionToResource(messageQueueRequest);

            return await ReceiveMessageAsync(message, cancelToken);
        }

        /// <summary>
        /// Returns null without a network check that passes. On a hit it also sets the shared
        /// IsCMSMessage flag, even though the caller tags the message UPE.
        /// </summary>
        private async Task<Message> GetMessageFromUpeAsync(CoreTypes.Contracts.Messaging.v2.Commands.MessageQueueRequest messageQueueRequest)
        {
            Message message = null;
            var networkAgent = new NetworkAgent();
            if (networkAgent.CheckInternetConnectivity())
            {
                message = await _campaignDigestManager.GetMessageAsync(new Guid(messageQueueRequest.Id));
                if (message != null)
                {
                    IsCMSMessage = true;
                }
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, "There is no internet connection");
            }

            return message;
        }

        /// <summary>
        /// With a FileLocation, adds the file to the local repository under the request id and
        /// reads the first message from the file; if the add fails, it returns null. Without a
        /// FileLocation, it looks the id up in the message repository.
        /// </summary>
        private async Task<Message> GetMessageFromCmsAsync(CoreTypes.Contracts.Messaging.v2.Commands.MessageQueueRequest messageQueueRequest)
        {
            Message message = null;
            Logger.Log(Logger.LogSeverity.Info, "Try to get message from CMS: " + messageQueueRequest.Id);
            if (!string.IsNullOrEmpty(messageQueueRequest.FileLocation))
            {
                var fileInfo = new FileInfo(messageQueueRequest.FileLocation);
                if (await LocalMessageRespository.GetInstance().AddMessageFileAsync(fileInfo, messageQueueRequest.Id))
                {
                    message = LocalMessageRespository.GetLooseMessage(fileInfo).FirstOrDefault();
                }
            }
            else
            {
                message = await _messageRepository.GetMessageAsync(new Guid(messageQueueRequest.Id));
                Logger.Log(Logger.LogSeverity.Info, $"Message Information: {message?.Id} {message?.Title}");
            }

            return message;
        }

        /// <summary>
        /// Tells the SLRecs responder about a display error, but only for SLRecs message ids. Any
        /// exception is logged and swallowed.
        /// </summary>
        private void RecordErrorIfSLRecsMessage(Guid msgId)
        {
            try
            {
                if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
                {
                    var notificationResponder = new SLRecsNotificationResponder();
                    notificationResponder.ReceiveNotification("UIDisplayError", "uidisplayerror");
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while RecordErrorIfSLRecsMessage: {e.Message}");
            }
        }

        /// <summary>
        /// Shared pipeline for requested messages: quiet-time check, result entries and install
        /// history, evaluation and scheduling, keep-alive calculation, then queuing. With empty
        /// input or during quiet time, it returns the minimum keep-alive and an empty result list.
        /// </summary>
        private async Task<Tuple<int, IEnumerable<MessageResult>>> FilterAndDisplayMessagesAsync(
            IEnumerable<Message> requestedMessageList,
            bool isRequestRequired,
            bool shouldWait,
            CancellationToken cancelToken)
        {
            var messageResultList = new List<MessageResult>();
            var keepAliveMinutes = MinKeepAliveMinutes;

            if (requestedMessageList == null || !requestedMessageList.Any())
            {
                Logger.Log(Logger.LogSeverity.Warning, "MessagingEngine: Skip FilterAndDisplayMessagesAsync since messageResultList is null or empty.");
                return new Tuple<int, IEnumerable<MessageResult>>(keepAliveMinutes, messageResultList);
            }

            if (IsNewWindowsQuietTime())
            {
                Logger.Log(Logger.LogSeverity.Info, "MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return new Tuple<int, IEnumerable<MessageResult>>(keepAliveMinutes, messageResultList);
            }

            // Must come before filtering. It creates the MessageResult entries that the filter,
            // schedule and queue steps look up with Find and FirstOrDefault and then use without a
            // null check.
            RecordMessageInstallHistory(requestedMessageList, messageResultList);

            var allowedMessages = await FilterMessagesAsync(requestedMessageList, isRequestRequired, messageResultList);

            // Calculated after scheduling, so the messages just scheduled count toward the total.
            keepAliveMinutes = await CalculateKeepAliveTime();

            await QueueAndDisplayMessagesAsync(allowedMessages, messageResultList, shouldWait, cancelToken);

            return new Tuple<int, IEnumerable<MessageResult>>(keepAliveMinutes, messageResultList);
        }

        /// <summary>
        /// Sums minutes over the requested schedule. SLRecs ids and messages of type DesktopMessage
        /// or SLRecsMessage add 720. Every other entry, including ids whose message cannot be
        /// found, adds 5. For example, one SLRecs entry plus one other gives 725. An empty schedule
        /// gives 0, and the method returns 5.
        /// </summary>
        public async Task<int> CalculateKeepAliveTime()
        {
            var allMessages = _scheduleAgent.GetAllScheduled();
            var allTime = 0;
            foreach (var scheduledMessage in allMessages)
            {
                if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(scheduledMessage.MessageId))
                {
                    allTime += DefaultKeepAliveMinutes;
                    continue;
                }

                var requestContract = new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageQueueRequest
                {
                    Id = scheduledMessage.MessageId.ToString("N")
                };
                // The UPE lookup may set IsCMSMessage as a side effect. The CMS fallback has no
                // FileLocation, so it uses the repository lookup by id.
                var message = await GetMessageFromUpeAsync(requestContract) ?? await GetMessageFromCmsAsync(requestContract);
                if ("DesktopMessage".Equals(message?.MessageType, StringComparison.InvariantCultureIgnoreCase) ||
                    "SLRecsMessage".Equals(message?.MessageType, StringComparison.InvariantCultureIgnoreCase))
                {
                    allTime += DefaultKeepAliveMinutes;
                }
                else
                {
                    allTime += MinKeepAliveMinutes;
                }
            }

            return allTime > MinKeepAliveMinutes ? allTime : MinKeepAliveMinutes;
        }

        /// <summary>
        /// Same mapping as GetNoRequestedScheduledMessages, but against the requested schedule:
        /// each scheduled id found in the input is returned in schedule order, and missing ones are
        /// logged.
        /// </summary>
        private IEnumerable<Message> GetScheduledMessages(IEnumerable<Message> allMessages)
        {
            var scheduledMessages = new List<Message>();

            if (allMessages == null || !allMessages.Any())
            {
                return scheduledMessages;
            }

            foreach (var scheduledMessage in _scheduleAgent.GetAllScheduled())
            {
                Message relevantMessage = allMessages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);

                if (relevantMessage == null)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"MessagingEngine: Unable to locate local message for scheduled message {scheduledMessage.MessageId}");
                }
                else
                {
                    scheduledMessages.Add(relevantMessage);
                }
            }

            return scheduledMessages;
        }

        /// <summary>
        /// Sends a RECEIVE event, then runs the pipeline with request checking on and without
        /// waiting. No result entry, as after a quiet-time return, yields ExceedQuantityLimit with
        /// 5 minutes. An entry that was not queued, including one filtered out by evaluation, sends
        /// an EnqueueFailed event. A queued entry whose message was already scheduled sends a
        /// Duplicate event.
        /// </summary>
        private async Task<Tuple<int, Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>> ReceiveMessageAsync(Message message, CancellationToken cancelToken)
        {
            SendMessageMetrics(message, EventFactory.Constants.ActionType.RECEIVE, null);
            var result = await FilterAndDisplayMessagesAsync(new List<Message> { message }, true, false, cancelToken);
            var newMessageResult = result.Item2.FirstOrDefault(m => m.Id == message.Id);

            if (newMessageResult == null)
            {
                SendMessageMetrics(message, EventFactory.Constants.ActionType.EXCEPTION, new MergedEvalResult(
                            EvaluationResult.Fail, ReasonType.NotFound, "", ""));
                return new Tuple<int, Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>(MinKeepAliveMinutes, ExceedQuantityLimit);
            }

            if (!newMessageResult.WasQueued)
            {
                SendMessageMetrics(message, EventFactory.Constants.ActionType.EXCEPTION, new MergedEvalResult(
                            EvaluationResult.Fail, ReasonType.EnqueueFailed, "", ""));
            }
            else if(!newMessageResult.NeedSendQueuedMetrics)
            {
                SendMessageMetrics(message, EventFactory.Constants.ActionType.EXCEPTION, new MergedEvalResult(
                    EvaluationResult.Fail, ReasonType.Duplicate, "", ""));
            }
            // Success only when the message was queued. A missing description is reported as the
            // text "NULL".
            return new Tuple<int, Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult>(result.Item1, new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.MessageRequestResult()
            {
                Result = newMessageResult.WasQueued ? Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.Result.Success : Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.Result.Failure,
                Description = newMessageResult.Description ?? "NULL"
            });
        }

        /// <summary>
        /// First clears NeedSendQueuedMetrics for passing messages already in the requested
        /// schedule, so no second QUEUED event is sent for them. Each passing message is then
        /// removed and added back with the current time. A failed remove is logged, and the add is
        /// still attempted.
        /// </summary>
        private void UpdateMessageSchedule(IEnumerable<Message> messagesToSchedule, List<MessageResult> messageResultList)
        {
            // Remove messages that have already been scheduled
            if (messagesToSchedule != null && messagesToSchedule.Any())
            {
                foreach (var message in _scheduleAgent.GetAllScheduled())
                {
                    if (messagesToSchedule.FirstOrDefault(m=>m.Id== message.MessageId) != null)
                    {
                        messageResultList.FirstOrDefault(m => m.Id == message.MessageId).NeedSendQueuedMetrics = false;
                    }
                }
                foreach (var message in messagesToSchedule)
                {
                    try
                    {
                        _scheduleAgent.RemoveFromSchedule(message.Id);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e, $"MessagingEngine: Exception while remove to schedule message {message.Id}");
                    }
                }
            }

            if (messagesToSchedule != null && messagesToSchedule.Any())
            {
                foreach (var message in messagesToSchedule)
                {
                    try
                    {
                        _scheduleAgent.AddToSchedule(message.Id, DateTime.Now);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e, $"MessagingEngine: Exception while adding to schedule message {message.Id}");
                    }
                }
            }
        }

        /// <summary>
        /// Writes one information row per message, from its id, priority, title, category and
        /// association. The outcome and any exception are logged for each message, and the loop
        /// continues.
        /// </summary>
        private void UpdateMessageTable(IEnumerable<Message> applicableMessages)
        {
            if (applicableMessages == null || !applicableMessages.Any())
            {
                return;
            }

            foreach (var message in applicableMessages)
            {
                try
                {
                    var informationItem = new MessageInformationItem
                    {
                        MessageId = message.Id,
                        Priority = message.Priority,
                        FriendlyName = message.Title,
                        PreferenceType = message.Category,
                        Association = message.Association
                    };

                    string logMessage = _informationRepository.AddToInformation(informationItem)
                        ? $"MessagingEngine: Successfully added message: {message.Id} to information table"
                        : $"MessagingEngine:  Message: {message.Id} Not able to add to information table";

                    Logger.Log(Logger.LogSeverity.Info, logMessage);
                }
                catch (Exception e)
                {
                    Logger.Log(e, $"MessagingEngine: Exception while adding to message information table {message.Id}");
                }
            }
        }

        /// <summary>
        /// Applies only when the configuration has a "Services" category and the preferences
        /// include at least one "Marketing" item. It then appends a preference for the Services
        /// category's app that copies the first Marketing item's IsEnabled. Passing by ref replaces
        /// the caller's sequence with the extended one.
        /// </summary>
        private void AdjustPreferenceItems(MessagingConfiguration config, ref IEnumerable<PreferenceItem> preferenceItems)
        {
            var serviceCategory = config.CategoryList.FirstOrDefault(x => x.CategoryId == "Services");
            if (serviceCategory == null)
            {
                return;
            }
            var serviceMarketingItems = preferenceItems.Where(x => x.Type == "Marketing");
            if (!serviceMarketingItems.Any())
            {
                return;
            }
            preferenceItems = preferenceItems.Concat(new[]
            {
                new PreferenceItem(
                    serviceCategory.AppId, serviceCategory.CategoryId, serviceMarketingItems.FirstOrDefault().IsEnabled)
            });
        }

        /// <summary>
        /// Fetches the configuration, machine information, preferences and category histories once
        /// for the whole batch, with histories for each distinct category. Only app policies and
        /// the evaluation itself run per message. A message that throws is logged and dropped from
        /// the allowed list.
        /// </summary>
        private async Task<IEnumerable<Message>> FilterMessagesBasedOnConditions(
            IEnumerable<Message> nonFilteredMessages,
            bool isRequestRequired,
            List<MessageResult> messageResultList)
        {
            var allowedMessages = new List<Message>();

            if (nonFilteredMessages == null)
            {
                return allowedMessages;
            }

            var config = await _configAgent.GetConfigurationAsync();
            var machineInfo = await MachineInformationAgent.GetInstance().GetSystemInformationAsync();
            var preferenceItems = EvaluationHelper.GetInstance().GetPreferencesByApp(config);
            var categoryToHistoryMap = EvaluationHelper.GetInstance().GetCategoryDisplayHistory(
                config,
                nonFilteredMessages.Select(x => x.Category).Distinct());
            AdjustPreferenceItems(config, ref preferenceItems);

            foreach (var message in nonFilteredMessages)
            {
                try
                {
                    var appPolicies = await EvaluationHelper.GetInstance().GetAppCategoryPoliciesAsync(message);

                    var msgEval = await _evaluationAgent.EvaluateMessageAsync(message, isRequestRequired, config, machineInfo, appPolicies, preferenceItems, categoryToHistoryMap, _messageRepository, _campaignDigestManager, _noRequestedMessageScheduleAgent);

                    if (msgEval.OverallResult != EvaluationResult.Pass)
                    {
                        Logger.Log(Logger.LogSeverity.Info, $"Message {message.Id}:{message.Title ?? "NULL"} is not applicable. Type: {msgEval.OverallResult}, reason: {msgEval.Reason}");
                        // Writes the failure into the message's result entry, which
                        // ReceiveMessageAsync later returns as the description.
                        messageResultList.Find(m => m.Id == message.Id).Description = $"Result: {msgEval.OverallResult}, Description: {msgEval.Reason}";
                        // When the category was disabled by AD or by settings, the message still
                        // goes to the notification center, without substitution.
                        if (msgEval.ReasonDescription == CategoryEvaluationAgent.ReasonType.CategoryDisabledByAd.ToString() ||
                            msgEval.ReasonDescription == CategoryEvaluationAgent.ReasonType.CategoryDisableBySettings
                                .ToString())
                        {
                            //For this kind of messages, Notification Center show the display content vetter with resource instead of substitution.
                            NotificationCenterAgent.GetInstance()
                                .AddNotificationWithoutSubstitution(message, machineInfo);
                        }
                        continue;
                    }
                    Logger.Log(Logger.LogSeverity.Info, $"Message: {message.Id} added.");
                    allowedMessages.Add(message);
                }
                catch (Exception e)
                {
                    Logger.Log(e, $"MessagingEngine: Exception while processing message {message.Id}");
                }
            }

            return allowedMessages;
        }

        /// <summary>
        /// Adds one result entry per message, starting as not queued and needing QUEUED metrics; a
        /// null list skips this part. It records an Installed transaction only if the message's
        /// history has none yet, so repeated runs record it once.
        /// </summary>
        private void RecordMessageInstallHistory(IEnumerable<Message> messages, List<MessageResult> messageResultList)
        {
            foreach (var message in messages)
            {
                messageResultList?.Add(new MessageResult()
                {
                    Id = message.Id,
                    NeedSendQueuedMetrics = true,
                    WasQueued = false
                });
                // Record installed history if haven't
                var installHistory = _transactionAgent.GetHistory(message.Id);
                if (!installHistory.Any(h => h.Type == TransactionType.Installed))
                {
                    _transactionAgent.RecordTransaction(message.Id, TransactionType.Installed);
                }
            }
        }

        /// <summary>
        /// Returns every scheduled message found in the requested list, not only those that passed
        /// this time. A requested message that fails evaluation but stays in the schedule from an
        /// earlier request is still returned.
        /// </summary>
        private async Task<IEnumerable<Message>> FilterMessagesAsync(IEnumerable<Message> requestedMessageList, bool isRequestRequired, List<MessageResult> messageResultList)
        {
            var messagesToSchedule = await FilterMessagesBasedOnConditions(requestedMessageList, isRequestRequired, messageResultList);

            UpdateMessageTable(messagesToSchedule);
            UpdateMessageSchedule(messagesToSchedule, messageResultList);

            var applicableMessages = GetScheduledMessages(requestedMessageList);

            Logger.Log(Logger.LogSeverity.Info, $"MessagingEngine: total allowed messages : {applicableMessages.Count()}");
            return applicableMessages;
        }

        /// <summary>
        /// Control whether system need suppress Vantage new Windows notification time based on current quiet time strategy.
        /// </summary>
        private bool IsNewWindowsQuietTime()
        {
            // Any Displayed transaction in the history ends quiet time. Otherwise the contract is
            // asked. Any exception here, including a nonzero contract error code and a failing
            // history read, switches to the registry calculation.
            try
            {
                if (AnyMessageEverPoppedUp())
                {
                    Logger.Log(Logger.LogSeverity.Info, "IsNewWindowsQuietTime: True since there is message has ever been popped up");
                    return false;
                }

                return IsNewWindowsQuietTimeByContract();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "MessagingEngine: Exception while checking new Windows quiet time via VantageService.OOBE-Calc-QuietPeriod. ErrMsg: " + e.Message);
                return IsNewWindowsQuietTimeBySelf();
            }
        }

        private bool AnyMessageEverPoppedUp()
        {
            return _transactionAgent.GetAllHistory().Any(msg => msg.Type == TransactionType.Displayed);
        }

        private bool IsNewWindowsQuietTimeByContract()
        {
            // Doubled braces in the interpolated string give literal JSON braces; the payload is a
            // JSON null.
            string requestString = $"{{\"contract\":\"{OobeContract}\",\"command\":\"{CalcQuietPeriodCommand}\",\"payload\":null}}";

            // The request goes through _rpcClient with two null arguments. A nonzero ErrorCode is
            // thrown so that the caller's catch uses the registry fallback.
            var response = Response.FromJson(_rpcClient.MakeRequest(requestString, null, null));

            if (response.ErrorCode != 0)
            {
                throw new Exception($"ErrCode: {response.ErrorCode}, ErrDesc: {response.ErrorDesc}");
            }

            return SerializeUtil.Serialization<QuietPeriodResponse>.FromJson(response.Payload).IsQuietPeriod;
        }

        /// <summary>
        /// Not quiet unless the OS version is at least the filter version. Otherwise, quiet while
        /// the count is below the quiet minutes divided by the interval, using integer division.
        /// For example, 60 and 5 give a threshold of 12: a count of 11 is quiet and 12 is not. With
        /// no registry values the defaults give 0 &lt; 60, so the system is quiet. An interval
        /// stored as 0 makes the division throw, and the catch turns that into false.
        /// </summary>
        private bool IsNewWindowsQuietTimeBySelf()
        {
            try
            {
                if (!IsNewWindowsSystem())
                {
                    Logger.Log(Logger.LogSeverity.Info, "IsNewWindowsQuietTime: False since it is not new windows system.");
                    return false;
                }
                return GetOobeTimeCount() < GetQuietPeriodMinutes() / GetOobeTimeCountInterval();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while IsNewWindowsQuietTimeBySelf. ErrMsg: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// A version string that Version.Parse rejects, or a failure reading the filter, makes this
        /// return false.
        /// </summary>
        private bool IsNewWindowsSystem()
        {
            try
            {
                var newWindowsVersion = SLRecsSettingsAgent.GetInstance().GetNewWindowsVersionFilter();
                return Version.Parse(Device.Os.OsFullVersion) >= newWindowsVersion;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while IsNewWindowsSystem. ErrMsg: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing or unparsable count is read as 0.
        /// </summary>
        private int GetOobeTimeCount()
        {
            try
            {
                var oobeTimeCount = new RegistryHelper().QueryValue(OobeTimeCountRegKey, OobeTimeCountValueName, true);
                return int.Parse(oobeTimeCount);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetOobeTimeCount. ErrMsg: " + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// A missing or unparsable interval defaults to 1, which keeps the division in
        /// IsNewWindowsQuietTimeBySelf defined.
        /// </summary>
        private int GetOobeTimeCountInterval()
        {
            try
            {
                var oobeTimeInterval = new RegistryHelper().QueryValue(OobeTimeCountRegKey, OobeTimeCountIntervalValueName, true);
                return int.Parse(oobeTimeInterval);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetOobeTimeCount. ErrMsg: " + e.Message);
                return 1;
            }
        }
        /// <summary>
        /// A missing or unparsable value defaults to 60 minutes.
        /// </summary>
        private int GetQuietPeriodMinutes()
        {
            try
            {
                var quietPeriodMinutes = new RegistryHelper().QueryValue(OobeTimeCountRegKey, QuietPeriodMinutesValueName, true);
                return int.Parse(quietPeriodMinutes);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetOobeTimeCount. ErrMsg: " + e.Message);
                return 60;
            }
        }

        /// <summary>
        /// Fetches machine information once, then for each allowed message resolves its stored
        /// resources into the message and adds it to the queue. When resolution returns false, the
        /// message is skipped and its result entry keeps WasQueued false and its earlier
        /// description. An exception affects only that message.
        /// </summary>
        private async Task QueueAndDisplayMessagesAsync(IEnumerable<Message> allowedMessages, List<MessageResult> messageResultList, bool shouldWait, CancellationToken cancelToken)
        {
            if (allowedMessages == null || !allowedMessages.Any())
            {
                return;
            }
            var machineInformation = await _systemInfoAgent.GetSystemInformationAsync();
            var queueAgent = QueueAgent.GetInstance();
            foreach (var message in allowedMessages)
            {
                try
                {
                    var resourceAgent = new MessageResourceRepository();

                    if (MessageResourceModifier.ResolveResource(resourceAgent.GetResource(message.Id), message, machineInformation))
                    {
                        var wasQueued = queueAgent.AddToQueue(message);

                        // Set only after a successful add of an SLRecs message; nothing in this
                        // class clears it.
                        if (wasQueued && SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(message.Id))
                        {
                            Logger.Log(Logger.LogSeverity.Info, "QueueAndDisplayMessages: SLRecsMessage queued, set HasSLRecsPopupInQueue to true.");
                            PluginLifetimeManager.HasSLRecsPopupInQueue = true;
                        }

                        //Keep record of the result
                        var resultObj = messageResultList.Find(x => x.Id == message.Id);
                        resultObj.WasQueued = wasQueued;
                        resultObj.Description = wasQueued ? "Message successfully added to queue" : "Message was not added to queue";

                        // A QUEUED event is sent only for messages that were not already in the
                        // requested schedule.
                        if (wasQueued && resultObj.NeedSendQueuedMetrics)
                        {
                            var eventItem = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId, EventFactory.Constants.ActionType.QUEUED, "", "", "");
                            EventLogger.GetInstance().Log(eventItem);
                        }

                        Logger.Log(Logger.LogSeverity.Info, $"Message {resultObj.Id} was queued? {resultObj.WasQueued}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e, $"Exception resolving resources for the following allowed message {message?.Id}");
                }
            }

            Logger.Log(Logger.LogSeverity.Info, $"MessagingEngine: shouldWait value is {shouldWait}");

            if (shouldWait)
            {
                // Blocks until the queue agent's display completes; the requested path passes
                // false and returns without waiting.
                queueAgent.WaitDisplayComplete();
            }
        }

        /// <summary>
        /// Outcome of one message in a pipeline run. RecordMessageInstallHistory creates it, the
        /// filter and schedule steps adjust it, and the queue step fills it. ReceiveMessageAsync
        /// turns it into the caller's result.
        /// </summary>
        public class MessageResult
        {
            public Guid Id;

            /// <summary>
            /// False means the message was already in the requested schedule. The QUEUED event is
            /// then suppressed, and ReceiveMessageAsync reports Duplicate.
            /// </summary>
            public bool NeedSendQueuedMetrics;

            /// <summary>
            /// Stays false unless the queue agent accepted the message.
            /// </summary>
            public bool WasQueued;

            public string Description;
        }
    }
}
