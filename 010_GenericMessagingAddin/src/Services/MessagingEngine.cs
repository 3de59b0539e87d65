/*
 * Decides which promotional messages to display and when, using two pipelines. Requested messages
 * are looked up by id, checked by the evaluation agent, rescheduled, queued through QueueAgent and
 * answered with a MessageRequestResult. Messages that need no request are pulled in bulk, marked
 * in a separate schedule table, and then shown one at a time whenever the queue allows and the
 * padding gaps have passed. Both pipelines stop when a newly set up Windows machine is still in
 * its quiet period. Two volatile flags keep a second bulk run from starting while one is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.Services.Notify;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingAddin.Utilities;
using SLRecs;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GarneVel;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.Network;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingPlugin.Services.Transform;
using Evritra.VantageService.Utilities;
using GenericMessagingAddin.Services.NotificationCenter;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Services.Repositories.Config;
using Result = GenericMessagingAddin.PayloadTypes.Messaging.Result;

namespace GenericMessagingAddin.Services
{
    /// <summary>
    /// One shared instance, reached through GetInstance, holds the repositories and agents, the
    /// reentrancy flags and the initialization state used by every pipeline.
    /// </summary>
    public class MessagingEngine
    {
        /// <summary>
        /// Returned by CollectAndDisplayMessageAsync when the request or its Id is missing; the
        /// same instance is handed to every caller.
        /// </summary>
        private static readonly MessageRequestResult InvalidRequestData = new MessageRequestResult
        {
            Result = Result.Fail,
            Description = "Invalid request data"
        };

        /// <summary>
        /// Returned by CollectAndDisplayMessageAsync when no source yields a message for the
        /// requested id.
        /// </summary>
        private static readonly MessageRequestResult MessageNotFound = new MessageRequestResult
        {
            Result = Result.Fail,
            Description = "An error occured while copying the message file."
        };

        /// <summary>
        /// Returned by ReceiveMessageAsync when the pipeline gives back no result entry for the
        /// message, which includes the quiet-time case where the result list stays empty.
        /// </summary>
        private static readonly MessageRequestResult ExceedQuantityLimit = new MessageRequestResult
        {
            Result = Result.Fail,
            Description = "Was not queued, possibly because of time/quantity limits"
        };

        /// <summary>
        /// Lazy builds the engine on the first GetInstance call, so the constructor's container
        /// lookups run once and only when the engine is first used.
        /// </summary>
        private static readonly Lazy<MessagingEngine> Instance =
            new Lazy<MessagingEngine>(() => new MessagingEngine());

        /// <summary>
        /// Set to true in GetMessageFromUpeAsync when the campaign digest manager returns the
        /// message; no shown code resets it.
        /// </summary>
        public bool IsCmsMessage;
        /// <summary>
        /// Replaced on each bulk run with the campaign digest messages, which those runs label with
        /// source type UPE.
        /// </summary>
        public List<Message> CmsMessagesList = new List<Message>();
        /// <summary>
        /// Contract and command names used in the quiet-period RPC request; the JSON in
        /// IsNewWindowsQuietTimeByContract spells the same values out literally.
        /// </summary>
        private const string OobeContract = "VantageService.OOBE";
        private const string CalcQuietPeriodCommand = "Calc-QuietPeriod";
        private const string QuietPeriodMinutesValueName = "QuietPeriodMinutes";
        private const string OobeTimeCountValueName = "OobeTimeCount";
        private const string OobeTimeCountIntervalValueName = "OobeTimeCountInterval";
        /// <summary>
        /// Registry key read by the three local quiet-period helpers; each value lives under this
        /// one key.
        /// </summary>
        private const string OobeTimeCountRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\OOBE";
        /// <summary>
        /// Resolved from the IoC container in the constructor and never reassigned, so every
        /// pipeline shares the same agents.
        /// </summary>
        private readonly IMessageRespository _messageRepository;
        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IMessageScheduleAgent _scheduleAgent;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;
        private readonly IMessageEvaluationAgent _evaluationAgent;
        private readonly INetworkAgent _networkAgent;
        private readonly ICampaignDigestManager _campaignDigestManager;
        private readonly MessageInformationRepository _informationRepository;
        /// <summary>
        /// Count of one, so only one InitializeAsync call at a time can run the update steps.
        /// </summary>
        private readonly SemaphoreSlim _initializeSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// RPC channel used only by IsNewWindowsQuietTimeByContract.
        /// </summary>
        private readonly RpcClient _rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
        /// <summary>
        /// Becomes true only after every update step succeeds, so a failed initialization is
        /// retried on the next call.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Set for the whole of the daily bulk run. The event-triggered run refuses to start while
        /// it is set and abandons its display loop when it becomes set.
        /// </summary>
        private volatile bool _isHandlingNonRequestedMessagesInDailySchedule = false;
        private volatile bool _isHandlingNonRequestedMessagesTriggerByEvent = false;

        /// <summary>
        /// Private so that instances come only through the Lazy singleton.
        /// </summary>
        private MessagingEngine()
        {
            // Configuration is ensured before the container is read, so the resolves below see the
            // configured registrations.
            AddinConfiguration.EnsureConfigured();
            var container = Evritra.Modern.Utilities.Patterns.Ioc.InstanceContainer.GetInstance();
            _messageRepository = container.Resolve<IMessageRespository>();
            _transactionAgent = container.Resolve<IMessageTransactionAgent>();
            _scheduleAgent = container.Resolve<IMessageScheduleAgent>();
            _noRequestedMessageScheduleAgent = container.Resolve<INoRequestedMessageScheduleAgent>();
            _evaluationAgent = container.Resolve<IMessageEvaluationAgent>();
            _networkAgent = new NetworkAgent();
            _campaignDigestManager = container.Resolve<ICampaignDigestManager>();
            _informationRepository = new MessageInformationRepository();
        }

        /// <summary>
        /// Every call returns the same engine; the first call runs the constructor.
        /// </summary>
        public static MessagingEngine GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Called at the start of each public pipeline; after the first success it only takes and
        /// releases the semaphore.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Waits its turn, so concurrent first callers run the updates once rather than in
            // parallel.
            await _initializeSemaphore.WaitAsync();
            // A caller that waited on the semaphore while another finished initialization skips
            // the work here.
            if (!_isInitialized)
            {
                try
                {
                    // Configuration is updated before online messages, then the SLRecs ids are
                    // cleared from the schedule; an exception from either update skips the rest
                    // and leaves the flag false.
                    await ConfigurationUpdater.GetInstance().UpdateAsync();
                    await OnlineMessageUpdater.GetInstance().UpdateAsync();
                    // SLRecs messages are shown only on request, so any schedule entries left for
                    // their ids are dropped.
                    RemoveSLRecsMessageFromSchedule();
                    _isInitialized = true;
                }
                catch (Exception ex)
                {
                    // Failures are logged, not thrown, so callers continue with whatever state the
                    // repositories hold.
                    LogUtil.Logger.Error("MessagingEngine: failed to initialize! ErrMsg: " + ex.Message);
                }
            }

            // Reached on both success and caught failure, so the semaphore is never left held by
            // this method.
            _initializeSemaphore.Release();
        }

        /// <summary>
        /// Daily run for messages whose RequestRequired is "false". It pulls every message, records
        /// install history, evaluates and schedules them, then displays the scheduled ones.
        /// </summary>
        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            // The quiet-time check comes before the flag is set, so a suppressed run leaves the
            // flag untouched.
            if (IsNewWindowsQuietTime())
            {
                LogUtil.Logger.Info("MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return;
            }
            // A second daily run that overlaps an active one returns at once instead of waiting.
            if (_isHandlingNonRequestedMessagesInDailySchedule)
            {
                return;
            }
            // Setting this also makes a running HandleMessageInPromotionalScheduleTable loop
            // return at its next check.
            _isHandlingNonRequestedMessagesInDailySchedule = true;
            try
            {
                await InitializeAsync();
                // Messages from the local repository are labelled CMS and those from the campaign
                // digest manager UPE; the metrics later report this label.
                var localMessages = await _messageRepository.GetAllMessagesAsync();
                localMessages.ForEach(msg => msg.SourceType = MessageSourceType.CMS);
                var cmsMessages = await _campaignDigestManager.GetAllMessagesAsync();
                cmsMessages.ForEach(msg => msg.SourceType = MessageSourceType.UPE);
                // Keeps a copy of the campaign digest messages from this run for other readers.
                CmsMessagesList = cmsMessages.ToList();

                var messages = new List<Message>();
                messages.AddRange(localMessages);
                messages.AddRange(cmsMessages);
                // Comparison ignores case, so "False" or "FALSE" also count; any other value, null
                // included, leaves the message out.
                var noRequestedMessages = messages.Where(msg => "false".Equals(msg.RequestRequired, StringComparison.OrdinalIgnoreCase));
                LogUtil.Logger.Info($"This schedule task message statistic: Pull Cms and Upe message count: {messages.Count}, RequestRequire false number: {noRequestedMessages.ToList().Count}");

                // Null result list means only the Installed transactions are written.
                RecordMessageInstallHistory(noRequestedMessages, null);
                // The filter is materialized here so the evaluation loop works on a fixed list.
                await EvaluateAndDisplayNonRequestedMessages(noRequestedMessages.ToList());
            }
            finally
            {
                // Cleared in finally so an exception does not block later daily runs.
                _isHandlingNonRequestedMessagesInDailySchedule = false;
            }
        }

        /// <summary>
        /// Event-triggered run that displays messages already held in the no-request schedule table
        /// without re-adding or re-scheduling them.
        /// </summary>
        public async Task HandleMessageInPromotionalScheduleTable()
        {
            // Two checks stop this run while either bulk run is active; the daily run checks only
            // its own flag.
            if (_isHandlingNonRequestedMessagesTriggerByEvent)
            {
                return;
            }
            // The daily run already ends by displaying the scheduled messages, so this run yields
            // to it.
            if (_isHandlingNonRequestedMessagesInDailySchedule)
            {
                return;
            }
            if (IsNewWindowsQuietTime())
            {
                LogUtil.Logger.Info("MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return;
            }

            // Set only after all three checks pass, so an early return leaves both flags as they
            // were.
            _isHandlingNonRequestedMessagesTriggerByEvent = true;
            try
            {
                // Loads the same two sources as the daily run and labels them the same way,
                // because the schedule table stores only ids and needs full messages to display.
                await InitializeAsync();
                var localMessages = await _messageRepository.GetAllMessagesAsync();
                localMessages.ForEach(msg => msg.SourceType = MessageSourceType.CMS);
                var cmsMessages = await _campaignDigestManager.GetAllMessagesAsync();
                cmsMessages.ForEach(msg => msg.SourceType = MessageSourceType.UPE);
                CmsMessagesList = cmsMessages.ToList();

                var messages = new List<Message>();
                messages.AddRange(localMessages);
                messages.AddRange(cmsMessages);
                LogUtil.Logger.Info($"Pull Cms and Upe message count: {messages.Count}");
                // All pulled messages are recorded, not just those with RequestRequired false,
                // since they are matched against the schedule next.
                RecordMessageInstallHistory(messages, null);

                // Only messages with an entry in the no-request schedule table move on; ids with
                // no loaded message are logged and skipped.
                var allScheduledMessages = GetNoRequestedScheduledMessages(messages);
                // Each message is evaluated again just before display, as time has passed since it
                // was scheduled.
                await ShowNoRequestedScheduleMessageWithEvaluate(allScheduledMessages);
            }
            finally
            {
                _isHandlingNonRequestedMessagesTriggerByEvent = false;
            }
        }

        /// <summary>
        /// Handles one requested message: find it by id in a fixed order of sources, store the
        /// request's substitutions, then run the requested pipeline to get a queue result.
        /// </summary>
        public async Task<MessageRequestResult> CollectAndDisplayMessageAsync(QueueMessageCommand.MessageQueueRequest messageQueueRequest, CancellationToken cancelToken)
        {
            await InitializeAsync();

            // Checked after initialization, so even an invalid request triggers the one-time
            // updates.
            if (messageQueueRequest == null || string.IsNullOrEmpty(messageQueueRequest.Id))
            {
                return InvalidRequestData;
            }

            // A non-GUID Id makes the Guid constructor throw here, and the exception reaches the
            // caller.
            var msgId = new Guid(messageQueueRequest.Id);

            Message message;
            // Sources are tried in order: SLRecs resources first, then the campaign digest manager
            // (only when online), then CMS (a given file or the local repository).
            if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
            {
                message = MessageAcquisitionHelper.GetMessageFromResource(msgId);
                message.SourceType = MessageSourceType.SLRecs;
            }
            else
            {
                // Returns null when offline, so the CMS lookup below is the fallback in that case
                // too.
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

            // An SLRecs id that still yields no message reports a display error to the SLRecs
            // responder before returning.
            if (message == null)
            {
                RecordErrorIfSLRecsMessage(msgId);
                return MessageNotFound;
            }

            // A fresh session id ties together every metric this request sends.
            message.SessionId = Guid.NewGuid().ToString();
            // Substitutions are stored before queueing so that ResolveResource in
            // QueueAndDisplayMessages can find them.
            AddSubstitutionToResource(messageQueueRequest);

            // The caller's token goes to the display step only; the lookups above ignore it.
            return await ReceiveMessageAsync(message, cancelToken);
        }

        /// <summary>
        /// Lookup by id without queueing or metrics: SLRecs resources, then the campaign digest
        /// manager, then the local repository. Unlike the request path, it does not check the
        /// network first.
        /// </summary>
        public async Task<Message> GetMessageAsync(Guid msgId)
        {
            if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
            {
                return MessageAcquisitionHelper.GetMessageFromResource(msgId);
            }

            // The null-coalescing fallback means the repository is read only when the campaign
            // digest manager returns null.
            var message = await _campaignDigestManager.GetMessageAsync(msgId);
            return message ?? (await _messageRepository.GetMessageAsync(msgId));
        }

        /// <summary>
        /// Called from InitializeAsync to clear the three SLRecs message ids from the
        /// requested-message schedule.
        /// </summary>
        private void RemoveSLRecsMessageFromSchedule()
        {
            try
            {
                // The outer try covers reading the ids from the settings agent; the inner one lets
                // each removal fail on its own.
                var slRecsMessageIdList = new List<Guid>
                {
                    SLRecsSettingsAgent.GetInstance().SLRecsTwoPageMsgId,
                    SLRecsSettingsAgent.GetInstance().SLRecsOnePageMsgId,
                    SLRecsSettingsAgent.GetInstance().SLRecsOnePageNoVantageMsgId
                };
                // A failure on one id is logged and the loop goes on to the rest.
                foreach (Guid msgId in slRecsMessageIdList)
                {
                    try
                    {
                        _scheduleAgent.RemoveFromSchedule(msgId);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"Exception while RemoveSLRecsMessageFromSchedule:{msgId}. ErrMsg: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while RemoveSLRecsMessageFromSchedule. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves each key/value pair of the request's Resources as a Substitution resource under
        /// the message id; any exception is logged and swallowed so queueing goes ahead.
        /// </summary>
        private void AddSubstitutionToResource(QueueMessageCommand.MessageQueueRequest messageQueueRequest)
        {
            try
            {
                // Null-conditional access makes a null request or null Resources skip the work
                // instead of throwing.
                var substituteItems = messageQueueRequest?.Resources?.ToList();
                if (substituteItems != null && substituteItems.Any())
                {
                    // Parsed again here; a bad Id lands in the catch below rather than reaching
                    // the caller.
                    var id = new Guid(messageQueueRequest.Id);
                    var repository = new MessageResourceRepository();
                    foreach (var substituteItem in substituteItems)
                    {
                        // One resource row per pair, e.g. two pairs give two AddToResource calls
                        // under the same id.
                        repository.AddToResource(id, ResourceType.Substitution, substituteItem.Key, substituteItem.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("AddSubstitutionToResource failed in an unexpected way. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Asks the campaign digest manager for the message only when the network agent reports
        /// internet access; otherwise returns null after logging.
        /// </summary>
        private async Task<Message> GetMessageFromUpeAsync(QueueMessageCommand.MessageQueueRequest messageQueueRequest)
        {
            Message message = null;
            // With no connection the lookup is skipped, which sends the caller on to the CMS path.
            if (_networkAgent.IsInternetAvailable())
            {
                message = await _campaignDigestManager.GetMessageAsync(new Guid(messageQueueRequest.Id));
                if (message != null)
                {
                    // Set only on a hit; a miss leaves the earlier value.
                    IsCmsMessage = true;
                }
            }
            else
            {
                LogUtil.Logger.Info("There is no internet connection");
            }

            return message;
        }

        /// <summary>
        /// Loads a message either from a loose file named in the request or, without a file
        /// location, from the local message repository.
        /// </summary>
        private async Task<Message> GetMessageFromCmsAsync(QueueMessageCommand.MessageQueueRequest messageQueueRequest)
        {
            Message message = null;
            LogUtil.Logger.Info("Try to get message from CMS: " + messageQueueRequest.Id);
            // A file location takes precedence; the repository is not read even if merging the
            // file fails.
            if (!string.IsNullOrEmpty(messageQueueRequest.FileLocation))
            {
                var loosemessage = new FileInfo(messageQueueRequest.FileLocation);
                // The file is merged into the local repository under the request id; only a true
                // result leads to reading it back.
                var mergeFilResult = await LocalMessageRespository.GetInstance().AddMessageFileAsync(loosemessage, messageQueueRequest.Id);
                if (mergeFilResult)
                {
                    // Takes the first message parsed from the file; an empty result gives null and
                    // the caller returns MessageNotFound.
                    message = LocalMessageRespository.GetLooseMessage(loosemessage).FirstOrDefault();
                }
            }
            else
            {
                // Null when the repository has no message with this id; the log line below
                // tolerates that with null-conditional access.
                message = await _messageRepository.GetMessageAsync(new Guid(messageQueueRequest.Id));
                LogUtil.Logger.Info($"Message Information: {message?.Id} {message?.Title}");
            }

            return message;
        }

        /// <summary>
        /// Lets the SLRecs side know a requested SLRecs message could not be shown; any exception
        /// is logged so the caller can still return MessageNotFound.
        /// </summary>
        private void RecordErrorIfSLRecsMessage(Guid msgId)
        {
            try
            {
                // Non-SLRecs ids cause no notification.
                if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(msgId))
                {
                    new SLRecsNotificationResponder().ReceiveNotification("UIDisplayError", "uidisplayerror");
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while RecordErrorIfSLRecsMessage: " + ex.Message);
            }
        }

        /// <summary>
        /// True only when strictly more than minGap has passed since QueueAgent's last display
        /// time, e.g. a gap of 5 minutes passes at 5 minutes 1 second and not at 5 minutes exactly.
        /// </summary>
        private bool HaveEnoughTimeSpan(TimeSpan minGap)
        {
            // Uses local time, the same clock the display loops use when they set LastDisplayTime.
            return DateTime.Now - QueueAgent.GetInstance().LastDisplayTime > minGap;
        }

        /// <summary>
        /// Evaluates every pulled message, sorts each into queued, duplicate or failed, writes the
        /// schedule and batch metrics, then displays from the no-request schedule.
        /// </summary>
        private async Task EvaluateAndDisplayNonRequestedMessages(List<Message> allMessages)
        {
            var totalCount = allMessages.Count;
            var candidateMessages = new List<Message>();
            var batchMetricsForCandidate = new Dictionary<Message, MergedEvalResult>();
            var batchMetricsForQueued = new Dictionary<Message, MergedEvalResult>();
            var batchMetricsForQueuedError = new Dictionary<Message, MergedEvalResult>();

            // The three dictionaries feed the metrics: Pull gets every message, Queued gets new
            // passes, and QueuedError gets duplicates and failures.
            foreach (Message msg in allMessages)
            {
                // A new session id for each message on each run links its metrics for this run.
                msg.SessionId = Guid.NewGuid().ToString();
                // A null value means no evaluation detail, so the Reason fields are sent empty.
                batchMetricsForCandidate[msg] = null;
                var result = await _evaluationAgent.EvaluateMessageAsync(msg, false);
                if (result.OverallResult == EvaluationResult.Pass)
                {
                    candidateMessages.Add(msg);
                    // A message already in the no-request schedule still counts as a candidate but
                    // is reported as a duplicate and gets no second Queued transaction.
                    if (CheckDuplicationNoRequestedMessageInSchedule(msg))
                    {
                        batchMetricsForQueuedError[msg] = new MergedEvalResult(EvaluationResult.Fail, ReasonType.Duplicate, "", "");
                    }
                    else
                    {
                        batchMetricsForQueued[msg] = null;
                        // Only newly scheduled messages get a Queued transaction.
                        _transactionAgent.RecordTransaction(msg.Id, TransactionType.Queued);
                    }
                    // Runs for duplicates as well, so the entry gets the current time and this
                    // run's session id.
                    AddOrUpdateNoRequestedMessageSchedule(msg);
                }
                else
                {
                    // The failed evaluation result goes to the metric, giving its reason and extra
                    // info.
                    batchMetricsForQueuedError[msg] = result;
                    LogUtil.Logger.Info($"Message {msg.Id} has failed message evaluation, will not display it. Error type: {result.Reason}, description: {result.ExtraInfo}");
                }
            }

            // Queued metrics are always sent; Pull and QueuedError metrics only when the daily
            // settings flag is on.
            SendBatchMessageMetrics(batchMetricsForQueued, EventFactory.Constants.ActionType.Queued);
            // Example with 10 pulled messages, 6 passing and 2 of those already scheduled: Pull
            // 10, Queued 4, QueuedError 6 (2 duplicates and 4 failures).
            if (DailyScheduleSettings.GetInstance().IsSendDailyNoRequestedMessageStatisticsMetrics)
            {
                SendBatchMessageMetrics(batchMetricsForCandidate, EventFactory.Constants.ActionType.Pull);
                SendBatchMessageMetrics(batchMetricsForQueuedError, EventFactory.Constants.ActionType.QueuedError);
            }
            // Counts every passing message, duplicates included, so the logged queued number can
            // exceed the Queued metric count.
            var queuedCount = candidateMessages.Count;
            // Only passing messages go into the information table.
            UpdateMessageTable(candidateMessages);
            // Rebuilt from the schedule table in table order, so it can also hold messages
            // scheduled on earlier runs if they were pulled again this time.
            candidateMessages = GetNoRequestedScheduledMessages(allMessages);
            await ShowNoRequestedScheduleMessage(candidateMessages);
            LogUtil.Logger.Info($"This schedule task message statistic:  RequestRequire false number: {totalCount}, queued number: {queuedCount}");
        }

        /// <summary>
        /// Shows the given messages one by one, waiting for each until the queue allows display and
        /// both padding gaps have passed since the last display.
        /// </summary>
        private async Task ShowNoRequestedScheduleMessage(List<Message> candidateMessages)
        {
            if (candidateMessages == null || !candidateMessages.Any())
            {
                return;
            }
            // Both gaps are read once per call; queueTimespan also sets the wait between retries.
            var queueTimespan = await QueueAgent.GetInstance().GetQueuePaddingTimeSpanAsync();
            var displayTimespan = await QueueAgent.GetInstance().GetScheduleMessagePaddingTimeSpanAsync();
            foreach (Message msg in candidateMessages)
            {
                // Each message loops until it is either displayed or dropped; there is no retry
                // limit, so a queue that never frees up keeps this method waiting.
                do
                {
                    // All three conditions must hold at once. Example: with a 5 minute display gap
                    // and a 1 minute queue gap, a message shown 3 minutes ago makes this wait in 1
                    // minute steps until more than 5 minutes have passed.
                    if (QueueAgent.GetInstance().CanDisplay() && HaveEnoughTimeSpan(displayTimespan) &&
                        HaveEnoughTimeSpan(queueTimespan))
                    {
                        // Re-evaluated just before display, since its state can change while it
                        // waits in the loop.
                        var result = await _evaluationAgent.EvaluateMessageAsync(msg, false);
                        //resource was evaluated:
                        if (result.OverallResult == EvaluationResult.Pass)
                        {
                            LogUtil.Logger.Info($"Message {msg.Id} has passed message evaluation... attempting to display");

                            // Display has 30 seconds; LastDisplayTime is set after the call
                            // returns, which starts the gaps for the next message.
                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30))) //don't allow the function to run for longer than 30 seconds
                            {
                                await MultiNotificationAgent.GetInstance().DisplayItemAsync(msg, cts.Token);
                                QueueAgent.GetInstance().LastDisplayTime = DateTime.Now;
                            }
                        }
                        else
                        {
                            // A message that fails at display time leaves the no-request schedule,
                            // so later runs do not try it again unless it is scheduled anew.
                            _noRequestedMessageScheduleAgent.RemoveFromSchedule(msg.Id);
                            SendMessageMetrics(msg, EventFactory.Constants.ActionType.NotApplicable, result);
                            LogUtil.Logger.Info($"Message {msg.Id} has failed message evaluation, will not display it. Error type: {result.Reason}, description: {result.ExtraInfo}");
                        }
                        // Leaves the retry loop after one attempt, passed or failed, and moves on
                        // to the next message.
                        break;
                    }
                    else
                    {
                        // The queue gap is used as the poll interval even when the display gap is
                        // what blocks.
                        await Task.Delay(queueTimespan);
                    }
                } while (true);
            }
        }

        /// <summary>
        /// Same wait-evaluate-display loop as ShowNoRequestedScheduleMessage, for the
        /// event-triggered run, but it gives way to the daily run.
        /// </summary>
        private async Task ShowNoRequestedScheduleMessageWithEvaluate(List<Message> candidateMessages)
        {
            if (candidateMessages == null || !candidateMessages.Any())
            {
                return;
            }
            var queueTimespan = await QueueAgent.GetInstance().GetQueuePaddingTimeSpanAsync();
            var displayTimespan = await QueueAgent.GetInstance().GetScheduleMessagePaddingTimeSpanAsync();
            foreach (Message msg in candidateMessages)
            {
                do
                {
                    // Checked on every pass, including after each delay, so a daily run that
                    // starts mid-loop stops this one and handles the schedule itself.
                    if (_isHandlingNonRequestedMessagesInDailySchedule)
                    {
                        return;
                    }
                    // Same gate as the daily loop: queue free, and more than both padding gaps
                    // since the last display.
                    if (QueueAgent.GetInstance().CanDisplay() && HaveEnoughTimeSpan(displayTimespan) &&
                        HaveEnoughTimeSpan(queueTimespan))
                    {
                        var result = await _evaluationAgent.EvaluateMessageAsync(msg, false);
                        //resource was evaluated:
                        if (result.OverallResult == EvaluationResult.Pass)
                        {
                            LogUtil.Logger.Info($"Message {msg.Id} has passed message evaluation... attempting to display");

                            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30))) //don't allow the function to run for longer than 30 seconds
                            {
                                await MultiNotificationAgent.GetInstance().DisplayItemAsync(msg, cts.Token);
                                QueueAgent.GetInstance().LastDisplayTime = DateTime.Now;
                            }
                        }
                        else
                        {
                            _noRequestedMessageScheduleAgent.RemoveFromSchedule(msg.Id);
                            SendMessageMetrics(msg, EventFactory.Constants.ActionType.NotApplicable, result);
                            LogUtil.Logger.Info($"Message {msg.Id} has failed message evaluation, will not display it. Error type: {result.Reason}, description: {result.ExtraInfo}");
                        }
                        break;
                    }
                    else
                    {
                        await Task.Delay(queueTimespan);
                    }
                } while (true);
            }
        }

        /// <summary>
        /// Wraps one batch of event items in a payload stamped with the addin name, version and
        /// current time, and hands it to the event logger. An empty or null batch is logged and
        /// skipped.
        /// </summary>
        private void SendOneBatchMetrics(IEnumerable<BatchMetricsEventItem> eventItems)
        {
            // Any() and ToArray() each enumerate eventItems; callers pass a deferred Take, so each
            // enumeration re-runs it.
            if (eventItems == null || !eventItems.Any())
            {
                LogUtil.Logger.Info($"Skip SendOneBatchMetrics since no notifications");
                return;
            }

            // EventDate uses invariant culture with a numeric UTC offset, so the format does not
            // depend on the machine's locale.
            var data = new BatchMetricsEventPayload
            {
                AppKey = "YOUR_APP_KEY",
                AppName = "GenericMessagingAddin",
                AppVersion = Constants.AddinVersion,
                EventDate = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz",
                    System.Globalization.CultureInfo.InvariantCulture)
            };
            // Materialized here so the payload holds fixed items rather than a deferred query.
            data.EventData = eventItems.ToArray();
            EventLogger.GetInstance().LogBatchMetrics(data);
        }

        /// <summary>
        /// Turns each message and its optional evaluation result into a "Message-Action" event
        /// item, then sends them in batches of MetricsBatchSize with a 500 ms pause between
        /// batches.
        /// </summary>
        private async Task SendBatchMessageMetrics(Dictionary<Message, MergedEvalResult> messagesData, EventFactory.Constants.ActionType actionType)
        {
            if (messagesData == null || !messagesData.Any())
            {
                return;
            }

            //tranfer to batch event item
            List<BatchMetricsEventItem> eventItems = new List<BatchMetricsEventItem>();
            // A null result value leaves Reason, ReasonDescription and ExtraInfo null in the event
            // data.
            foreach (var item in messagesData)
            {
                eventItems.Add(new BatchMetricsEventItem()
                {
                    EventType = 0,
                    EventName = "Message-Action",
                    EventDate = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture),
                    EData = new Dictionary<string, string>
                    {
                        {"MessageId", item.Key.Id.ToString()},
                        {"MessageName", item.Key.Title },
                        {"Source", item.Key.SourceType.ToString()},
                        {"ActionType", actionType.ToString() },
                        {"Reason", item.Value?.Reason.ToString() },
                        {"ReasonDescription", item.Value?.ReasonDescription },
                        {"ExtraInfo", item.Value?.ExtraInfo },
                        {"SessionId", item.Key.SessionId }
                    }
                });
            }
            //send with split
            var batchSize = DailyScheduleSettings.GetInstance().MetricsBatchSize;
            // Walks the list with chained Take/Skip. Example: 25 items with a batch size of 10
            // send 10, 10 and 5, with two 500 ms pauses and none after the last batch.
            var remainItems = eventItems.AsEnumerable();
            do
            {
                // Deferred queries over a list that does not change; each step skips another
                // batch.
                var takeItems = remainItems.Take(batchSize);
                SendOneBatchMetrics(takeItems);
                remainItems = remainItems.Skip(batchSize);
                // The pause only runs when more items remain, so a single batch costs no delay.
                if (remainItems.Any())
                {
                    await Task.Delay(500);
                }
                else
                {
                    break;
                }
            } while (true);
        }

        /// <summary>
        /// Sends one Message-Action event for a message; a null result sends no reason fields, and
        /// any exception is logged instead of thrown.
        /// </summary>
        private void SendMessageMetrics(Message message, EventFactory.Constants.ActionType type, MergedEvalResult result)
        {
            try
            {
                if (message == null)
                {
                    return;
                }

                // Reason is only stringified when a result exists; ReasonDescription and ExtraInfo
                // pass through as null otherwise.
                var data = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId,
                 type,
                 result != null ? result.Reason.ToString() : null,
                 result?.ReasonDescription,
                 result?.ExtraInfo);
                if (data != null)
                {
                    EventLogger.GetInstance().Log(data);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while SendMessageMetrics. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared requested pipeline: create a result entry per message, evaluate, update the
        /// tables and schedule, then queue what is scheduled. The returned list holds the
        /// per-message outcomes.
        /// </summary>
        private async Task<IEnumerable<MessageResult>> FilterAndDisplayMessagesAsync(IEnumerable<Message> requestedMessageList, bool isRequestRequired, bool shouldWait, CancellationToken cancelToken)
        {
            var messageResultList = new List<MessageResult>();
            // A null or empty input returns an empty list, which ReceiveMessageAsync turns into
            // ExceedQuantityLimit.
            if (requestedMessageList == null || !requestedMessageList.Any())
            {
                LogUtil.Logger.Warn("MessagingEngine: Skip FilterAndDisplayMessagesAsync since messageResultList is null or empty.");
                return messageResultList;
            }

            // Quiet time also returns an empty list, so a request during quiet time reports
            // NotFound metrics and ExceedQuantityLimit.
            if (IsNewWindowsQuietTime())
            {
                LogUtil.Logger.Info("MessagingEngine: this is new Windows in quiet time, suppress all messages.");
                return messageResultList;
            }

            // Must run first: it adds the MessageResult entries that the later Find calls expect
            // to exist.
            RecordMessageInstallHistory(requestedMessageList, messageResultList);

            // The returned messages are the scheduled ones from the request, not only those that
            // passed this time.
            var eligibleMessages = await FilterMessagesAsync(requestedMessageList, isRequestRequired, messageResultList);
            // Runs synchronously; with shouldWait true it blocks until the queue finishes
            // displaying.
            QueueAndDisplayMessages(eligibleMessages, messageResultList, shouldWait, cancelToken);

            return messageResultList;
        }

        /// <summary>
        /// Returns the messages from allMessages that have an entry in the requested-message
        /// schedule, in schedule order; scheduled ids missing from allMessages are logged and
        /// skipped.
        /// </summary>
        private IEnumerable<Message> GetScheduledMessages(IEnumerable<Message> allMessages)
        {
            var allScheduledMessages = new List<Message>();
            if (allMessages == null || !allMessages.Any())
            {
                return allScheduledMessages;
            }

            // Driven by the schedule, so the output order follows the schedule agent, not the
            // input list.
            foreach (ScheduledItem scheduledMessage in _scheduleAgent.GetAllScheduled())
            {
                var message = allMessages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);
                if (message == null)
                {
                    LogUtil.Logger.Error($"MessagingEngine: Unable to locate local message for scheduled message {scheduledMessage.MessageId}");
                }
                else
                {
                    allScheduledMessages.Add(message);
                }
            }

            return allScheduledMessages;
        }


        /// <summary>
        /// Runs one message through the requested pipeline and maps its result entry to a
        /// MessageRequestResult, sending QueuedError metrics for each way it can fail to queue.
        /// </summary>
        private async Task<MessageRequestResult> ReceiveMessageAsync(Message message, CancellationToken cancelToken)
        {
            // A Pull metric is sent before filtering, so even suppressed or rejected requests are
            // counted.
            SendMessageMetrics(message, EventFactory.Constants.ActionType.Pull, null);

            var responses = await FilterAndDisplayMessagesAsync(new List<Message> { message }, true, false, cancelToken);
            // isRequestRequired is true and shouldWait false, so this returns once the message is
            // queued, without waiting for it to display.
            var messageResult = responses.FirstOrDefault(m => m.Id == message.Id);

            // No entry means the pipeline returned early, for example during quiet time.
            if (messageResult == null)
            {
                SendMessageMetrics(message, EventFactory.Constants.ActionType.QueuedError, new MergedEvalResult(EvaluationResult.Fail, ReasonType.NotFound, "", ""));
                return ExceedQuantityLimit;
            }

            // Not queued: evaluation, resource resolution or the queue turned it down.
            if (!messageResult.WasQueued)
            {
                SendMessageMetrics(message, EventFactory.Constants.ActionType.QueuedError, new MergedEvalResult(EvaluationResult.Fail, ReasonType.EnqueueFailed, "", ""));
            }
            else if (!messageResult.NeedSendQueuedMetrics)
            {
                // Queued, but UpdateMessageSchedule found it already scheduled, so it is reported
                // as a duplicate.
                SendMessageMetrics(message, EventFactory.Constants.ActionType.QueuedError, new MergedEvalResult(EvaluationResult.Fail, ReasonType.Duplicate, "", ""));
            }

            // A null description, e.g. when resource resolution skipped the message, is reported
            // as the text "NULL".
            return new MessageRequestResult
            {
                Result = messageResult.WasQueued ? Result.Success : Result.Fail,
                Description = messageResult.Description ?? "NULL"
            };

        }

        /// <summary>
        /// Counterpart of GetScheduledMessages for the no-request schedule table: keeps the
        /// messages from allMessages whose ids appear there, in table order.
        /// </summary>
        private List<Message> GetNoRequestedScheduledMessages(IEnumerable<Message> allMessages)
        {
            var candidateMessages = new List<Message>();
            if (allMessages == null || !allMessages.Any())
            {
                return candidateMessages;
            }

            // Ids with no matching loaded message are logged and skipped, so the result can be
            // shorter than the table.
            foreach (PromotionalMessageScheduledItem scheduledMessage in _noRequestedMessageScheduleAgent.GetAllScheduled())
            {
                var message = allMessages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);
                if (message == null)
                {
                    LogUtil.Logger.Error($"MessagingEngine: Unable to locate local message for scheduled message {scheduledMessage.MessageId}");
                }
                else
                {
                    candidateMessages.Add(message);
                }
            }

            return candidateMessages;
        }


        /// <summary>
        /// True when the no-request schedule already has an entry for the message id.
        /// </summary>
        private bool CheckDuplicationNoRequestedMessageInSchedule(Message msg)
        {
            // Relies on GetAllScheduled returning a List of PromotionalMessageScheduledItem;
            // another collection type would make the cast throw.
            var candidateMessages = (List<PromotionalMessageScheduledItem>)_noRequestedMessageScheduleAgent.GetAllScheduled();
            return candidateMessages.FirstOrDefault(m => m.MessageId == msg.Id) != null;
        }

        /// <summary>
        /// Adds the message to the no-request schedule with the current time and its session id; a
        /// failure is logged so the rest of the batch continues.
        /// </summary>
        private void AddOrUpdateNoRequestedMessageSchedule(Message msg)
        {
            try
            {
                // Also called for duplicates, which depends on AddToSchedule accepting an id that
                // is already present.
                _noRequestedMessageScheduleAgent.AddToSchedule(msg.Id, DateTime.Now, msg.SessionId);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"MessagingEngine: Exception while adding to schedule message {msg.Id}. ErrMsg: {ex.Message}");
            }
        }

        /// <summary>
        /// Marks requested messages that are already scheduled so no second Queued metric is sent,
        /// then removes and re-adds each one so its entry carries the current time.
        /// </summary>
        private void UpdateMessageSchedule(IEnumerable<Message> messagesToSchedule, List<MessageResult> messageResultList)
        {
            // Step 1 looks up messageResultList entries by id; they exist because
            // RecordMessageInstallHistory created one for every requested message.
            if (messagesToSchedule != null && messagesToSchedule.Any())
            {
                //1. get current message from schedule pool
                foreach (ScheduledItem message in _scheduleAgent.GetAllScheduled())
                {
                    //to see if this item is already scheduled or not
                    if (messagesToSchedule.FirstOrDefault(m => m.Id == message.MessageId) != null)
                    {
                        //this message is already scheduled, so no need to send queued metrics for this message
                        messageResultList.FirstOrDefault(m => m.Id == message.MessageId).NeedSendQueuedMetrics = false;
                    }
                }

                //2. remove these messages from schedule pool
                foreach (Message message in messagesToSchedule)
                {
                    // Removal failures are logged per message and do not stop the re-add step.
                    try
                    {
                        // Removed before re-adding; step 1 had to run first, because after this
                        // step the schedule no longer shows which messages were already there.
                        _scheduleAgent.RemoveFromSchedule(message.Id);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"MessagingEngine: Exception while remove to schedule message {message.Id}. ErrMsg: {ex.Message}");
                    }
                }
            }

            //3.add new items to schedule pool
            if (messagesToSchedule != null && messagesToSchedule.Any())
            {
                // Each message gets a fresh entry timestamped now, whether or not it was scheduled
                // before.
                foreach (Message message in messagesToSchedule)
                {
                    try
                    {
                        // A failed add is logged; the message then stays out of the schedule and
                        // GetScheduledMessages will not return it.
                        _scheduleAgent.AddToSchedule(message.Id, DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"MessagingEngine: Exception while adding to schedule message {message.Id}. ErrMsg: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Writes priority, title, category and association of each given message to the
        /// information repository; failures are logged per message.
        /// </summary>
        private void UpdateMessageTable(IEnumerable<Message> applicableMessages)
        {
            if (applicableMessages == null || !applicableMessages.Any())
            {
                return;
            }
            //update message information store
            foreach (Message message in applicableMessages)
            {
                try
                {
                    // Title is stored as the friendly name and Category as the preference type.
                    var messageItem = new MessageInformationItem
                    {
                        MessageId = message.Id,
                        Priority = message.Priority,
                        FriendlyName = message.Title,
                        PreferenceType = message.Category,
                        Association = message.Association
                    };
                    // The repository's bool result only chooses which log line is written.
                    LogUtil.Logger.Info(_informationRepository.AddToInformation(messageItem)
                        ? $"MessagingEngine: Successfully added message: {message.Id} to information table"
                        : $"MessagingEngine:  Message: {message.Id} Not able to add to information table");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"MessagingEngine: Exception while adding to message information table {message.Id}. ErrMsg: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Evaluates each message and returns those that pass; a failure writes the reason to the
        /// result entry and may add a notification-center entry. An exception drops only that
        /// message.
        /// </summary>
        private async Task<IEnumerable<Message>> FilterMessagesBasedOnConditions(IEnumerable<Message> nonFilteredMessages,
            bool isRequestRequired, List<MessageResult> messageResultList)
        {
            var allowedMessages = new List<Message>();
            if (nonFilteredMessages == null)
            {
                return allowedMessages;
            }

            foreach (Message message in nonFilteredMessages)
            {
                try
                {
                    // isRequestRequired is passed through to the evaluation agent; the requested
                    // pipeline always passes true.
                    var result = await _evaluationAgent.EvaluateMessageAsync(message, isRequestRequired);
                    if (result.OverallResult != EvaluationResult.Pass)
                    {
                        LogUtil.Logger.Info($"Message {message?.Id}:{message?.Title ?? "NULL"} is not applicable. Type: {result.OverallResult}, reason: {result.Reason}");
                        // Find returns the entry RecordMessageInstallHistory created; without one
                        // this line throws and the catch drops the message.
                        messageResultList.Find(m => m.Id == message?.Id).Description = $"Result: {result.OverallResult}, Description: {result.Reason}";
                        // Only a category disabled by AD or by settings adds a notification-center
                        // entry; other failure reasons do not.
                        if (result.ReasonDescription == CategoryEvaluationAgent.ReasonType.CategoryDisabledByAd.ToString() || result.ReasonDescription == CategoryEvaluationAgent.ReasonType.CategoryDisableBySettings.ToString())
                        {
                            NotificationCenterAgent.GetInstance().AddNotificationWithoutSubstitution(message,
                                result.ReasonDescription);
                        }
                        // Failing messages are skipped, but they keep any schedule entry from
                        // earlier runs.
                        continue;
                    }

                    LogUtil.Logger.Info($"Message: {message.Id} added.");
                    allowedMessages.Add(message);

                }
                catch (Exception ex)
                {
                    // The message counts as not allowed, and its result entry keeps whatever
                    // description it had.
                    LogUtil.Logger.Error($"MessagingEngine: Exception while processing message {message?.Id}. ErrMsg: {ex.Message}");
                }
            }

            return allowedMessages;
        }

        /// <summary>
        /// Adds a default MessageResult (not queued, queued metric still needed) per message when a
        /// list is given, and records an Installed transaction the first time each id is seen.
        /// </summary>
        private void RecordMessageInstallHistory(IEnumerable<Message> messages, List<MessageResult> messageResultList)
        {
            foreach (Message message in messages)
            {
                // The bulk runs pass null, so there only the transactions are written.
                messageResultList?.Add(new MessageResult
                {
                    Id = message.Id,
                    NeedSendQueuedMetrics = true,
                    WasQueued = false
                });
                // The history check makes Installed a once-per-id record: a second call for the
                // same id writes nothing.
                if (!_transactionAgent.GetHistory(message.Id).Any(h => h.Type == TransactionType.Installed))
                {
                    _transactionAgent.RecordTransaction(message.Id, TransactionType.Installed);
                }
            }
        }

        /// <summary>
        /// Evaluate, then write the information table and schedule for passing messages, then
        /// return the requested messages found in the schedule.
        /// </summary>
        private async Task<IEnumerable<Message>> FilterMessagesAsync(IEnumerable<Message> requestedMessageList,
            bool isRequestRequired, List<MessageResult> messageResultList)
        {

            // The result list is passed along so that failure descriptions and duplicate flags
            // land on the right entries.
            var filteredMessages = await FilterMessagesBasedOnConditions(requestedMessageList, isRequestRequired, messageResultList);
            // The information table is written before the schedule, so scheduled ids have
            // information rows.
            UpdateMessageTable(filteredMessages);
            // Must come before GetScheduledMessages so that new passes are in the schedule when it
            // is read.
            UpdateMessageSchedule(filteredMessages, messageResultList);
            // Reads the whole request list against the schedule, so a request that failed
            // evaluation but is still scheduled from an earlier call is also returned.
            var allowedMessages = GetScheduledMessages(requestedMessageList);
            LogUtil.Logger.Info($"MessagingEngine: total allowed messages : {allowedMessages.Count()}");
            return allowedMessages;
        }

        /// <summary>
        /// Quiet time ends for good once any message has been displayed; otherwise the RPC service
        /// decides, and if that throws, the local registry calculation is used.
        /// </summary>
        private bool IsNewWindowsQuietTime()
        {
            try
            {
                // Any Displayed transaction in the history ends quiet time, without a call to the
                // service.
                if (AnyMessageEverPoppedUp())
                {
                    LogUtil.Logger.Info($"IsNewWindowsQuietTime: True since there is message has ever been popped up");
                    return false;
                }

                // A non-zero error code throws inside the helper and falls through to the catch
                // below.
                return IsNewWindowsQuietTimeByContract();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"MessagingEngine: Exception while checking new Windows quiet time via {OobeContract}-{CalcQuietPeriodCommand}. ErrMsg: {ex.Message}");
                // Fallback when the history read or RPC call throws; it applies the same OS
                // version and registry rules locally.
                return IsNewWindowsQuietTimeBySelf();
            }
        }
        /// <summary>
        /// Scans all transaction history for at least one Displayed entry.
        /// </summary>
        private bool AnyMessageEverPoppedUp()
        {
            return _transactionAgent.GetAllHistory().Any(msg => msg.Type == TransactionType.Displayed);
        }

        /// <summary>
        /// Sends the Calc-QuietPeriod command over the RPC client and returns the IsQuietPeriod
        /// flag from the response payload; a non-zero error code becomes an exception.
        /// </summary>
        private bool IsNewWindowsQuietTimeByContract()
        {
            // The payload is null because the command takes no arguments.
            var json = "{\"contract\":\"VantageService.OOBE\",\"command\":\"Calc-QuietPeriod\",\"payload\":null}";
            var response =
                Evritra.VantageService.Utilities.Contract.Response.FromJson(_rpcClient.MakeRequest(json, (RpcClient.ProgressCallBack)null, (RpcClient.HeartBeatCallBack)null));
            // Errors are thrown rather than treated as "not quiet", so the caller can fall back to
            // the local calculation.
            if (response.ErrorCode != 0)
            {
                throw new Exception($"ErrCode: {response.ErrorCode}, ErrDesc: {response.ErrorDesc}");
            }

            // The payload is parsed a second time as a QuietPeriodResponse.
            return Evritra.VantageService.Utilities.SerializeUtil.Serialization<QuietPeriodResponse>.FromJson(response.Payload).IsQuietPeriod;
        }

        /// <summary>
        /// Quiet when the OS is new enough and the recorded OOBE tick count is below quiet minutes
        /// divided by the tick interval; any failure counts as not quiet.
        /// </summary>
        private bool IsNewWindowsQuietTimeBySelf()
        {
            try
            {
                // Systems older than the settings version filter are never in quiet time.
                if (!IsNewWindowsSystem())
                {
                    LogUtil.Logger.Info($"IsNewWindowsQuietTime: False since it is not new windows system.");
                    return false;
                }

                // Integer division. Example: 60 quiet minutes with a 15 minute interval gives 4,
                // so counts 0 to 3 are quiet and 4 is not; the defaults 60, 1 and 0 give quiet. An
                // interval of 0 throws and ends in the catch, giving false.
                return GetOobeTimeCount() < GetQuietPeriodMinutes() / GetOobeTimeCountInterval();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while IsNewWindowsQuietTimeBySelf. ErrMsg: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Compares the full OS version with the new-Windows filter from the SLRecs settings; a
        /// version that will not parse, or any other exception, gives false.
        /// </summary>
        private bool IsNewWindowsSystem()
        {
            try
            {
                var newWindowsVersionFilter = SLRecsSettingsAgent.GetInstance().GetNewWindowsVersionFilter();
                // Version comparison is by component, so a build equal to the filter counts as
                // new.
                return Version.Parse(DeviceInformation.Device.Os.OsFullVersion) >= newWindowsVersionFilter;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while IsNewWindowsSystem. ErrMsg: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Reads the OOBE tick count from the registry; a missing or non-numeric value gives 0,
        /// which leaves quiet time on when the other values allow it.
        /// </summary>
        private int GetOobeTimeCount()
        {
            try
            {
                // The trailing true is passed to QueryValue on each of the three registry reads.
                return int.Parse(new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(
                    OobeTimeCountRegKey,
                    OobeTimeCountValueName, true));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetOobeTimeCount. ErrMsg: {ex.Message}");
            }
            // Reached only after a logged failure.
            return 0;
        }

        /// <summary>
        /// Reads the tick interval; on failure the default of 1 makes the threshold equal to the
        /// quiet minutes.
        /// </summary>
        private int GetOobeTimeCountInterval()
        {
            try
            {
                return int.Parse(new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(
                    OobeTimeCountRegKey,
                    OobeTimeCountIntervalValueName, true));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetOobeTimeCount. ErrMsg: {ex.Message}");
            }
            // A stored "0" parses and is returned as 0, which makes the division in
            // IsNewWindowsQuietTimeBySelf throw.
            return 1;
        }

        /// <summary>
        /// Reads the quiet period length in minutes; on failure the default is 60.
        /// </summary>
        private int GetQuietPeriodMinutes()
        {
            try
            {
                return int.Parse(new Evritra.VantageService.Utilities.RegistryUtil.RegistryHelper().QueryValue(
                    OobeTimeCountRegKey,
                    QuietPeriodMinutesValueName, true));
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while GetOobeTimeCount. ErrMsg: {ex.Message}");
            }
            // Together with the interval default of 1, this gives a threshold of 60 ticks.
            return 60;
        }

        /// <summary>
        /// Resolves each allowed message's resources, adds it to the queue and updates its result
        /// entry. A Queued event is sent only for messages that were not already scheduled; with
        /// shouldWait it then blocks until displays finish.
        /// </summary>
        private void QueueAndDisplayMessages(IEnumerable<Message> allowedMessages, List<MessageResult> messageResultList, bool shouldWait, CancellationToken cancelToken)
        {
            if (allowedMessages == null || !allowedMessages.Any())
            {
                return;
            }

            // System information and the queue agent are fetched once and shared by every message
            // in the loop.
            var systemInformation = MachineInformationAgent.GetInstance().GetSystemInformation();
            var queueAgent = QueueAgent.GetInstance();

            foreach (var message in allowedMessages)
            {
                try
                {
                    var repository = new MessageResourceRepository();
                    // A message whose resources do not resolve is skipped with its result entry
                    // untouched, so it counts as not queued.
                    if (!MessageResourceModifier.ResolveResource(repository.GetResource(message.Id), message, systemInformation))
                    {
                        continue;
                    }

                    // AddToQueue decides whether the message is taken; a false result is still
                    // written to the result entry below.
                    var queued = queueAgent.AddToQueue(message);
                    // Only a queued SLRecs message sets the lifetime manager flag; a refused one
                    // leaves it as it was.
                    if (queued && SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(message.Id))
                    {
                        LogUtil.Logger.Info("QueueAndDisplayMessages: SLRecsMessage queued, set HasSLRecsPopupInQueue to true.");
                        AddinLifetimeManager.HasSLRecsPopupInQueue = true;
                    }
                    // Find relies on the entry from RecordMessageInstallHistory; a missing entry
                    // makes the next line throw into the catch.
                    var messageResult = messageResultList.Find(x => x.Id == message.Id);
                    messageResult.WasQueued = queued;
                    messageResult.Description = queued ? "Message successfully added to queue" : "Message was not added to queue";
                    // NeedSendQueuedMetrics is false when UpdateMessageSchedule found the message
                    // already scheduled, which prevents a repeat Queued event.
                    if (queued && messageResult.NeedSendQueuedMetrics)
                    {
                        var data = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title,message.SourceType.ToString(),message.SessionId,
                         EventFactory.Constants.ActionType.Queued,
                         "",
                         "",
                         "");
                        EventLogger.GetInstance().Log(data);
                    }

                    LogUtil.Logger.Info($"Message {messageResult.Id} was queued? {messageResult.WasQueued}");
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception resolving resources for the following allowed message {message?.Id}. ErrMsg: {ex.Message}");
                }
            }

            // ReceiveMessageAsync passes false, so single requests return without waiting for
            // display.
            if (shouldWait)
            {
                // Blocks the calling thread until the queue agent reports its displays complete.
                queueAgent.WaitDisplayComplete();
            }
        }
    }
}
