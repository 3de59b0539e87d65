/*
 * Feeds queued messages one at a time through evaluation and display on a dedicated background
 * thread. AddToQueue rejects duplicates, enqueues the message, records a Queued transaction, wakes
 * the thread through _hasMessage and marks display as pending by resetting _displayComplete.
 * DisplayThread drains the queue and publishes each message in _displayingMsg while it evaluates
 * it against configuration, system information and history. It shows passing messages through
 * MultiNotificationAgent, logs metrics for filtered ones, and then waits the queue padding time.
 * After the queue empties it sets _displayComplete, which releases WaitDisplayComplete; CanDisplay
 * and GetCountInQueue read the same queue and current message from other threads.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Evritra.Modern.Utilities.Patterns.Ioc;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Services.Evaluation;
using Evritra.Modern.Utilities.Services.Logging;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Shared.Telemetry;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Services.Repositories;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;

namespace GenericMessagingPlugin.Services.Notify
{
    class QueueAgent
    {
        private IConfigAgent _configAgent;
        /// <summary>
        /// Configuration fetched by the most recent padding lookup that succeeded, and null until
        /// one has. DisplayThread passes it to every evaluation.
        /// </summary>
        private MessagingConfiguration _config;
        /// <summary>
        /// Message the display thread is working on, held from dequeue until after its display
        /// attempt and null between messages. Other threads read it in CanDisplay,
        /// IsMessageDisplaying and GetCountInQueue.
        /// </summary>
        private Model.Message _displayingMsg;
        /// <summary>
        /// Seeded from the latest Displayed transaction. It is set to DateTime.Now after each
        /// passing message's display call, whatever that call returned.
        /// </summary>
        public DateTime LastDisplayTime { get; set; }
        /// <summary>
        /// Auto-reset: several AddToQueue calls made before the thread wakes collapse into one
        /// wake-up. The inner loop drains everything queued, so nothing is left behind.
        /// </summary>
        private readonly AutoResetEvent _hasMessage;
        /// <summary>
        /// Signaled when no display is pending. Because it is auto-reset, each Set releases one
        /// WaitDisplayComplete caller and then clears, so a second waiter blocks until the next
        /// drain.
        /// </summary>
        private readonly AutoResetEvent _displayComplete;
        private readonly MultiNotificationAgent _notificationAgent;
        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IMessageEvaluationAgent _evaluationAgent;
        private readonly ConcurrentQueue<Model.Message> _queue;
        private readonly IMessageRespository _messageRepository;
        private readonly ICampaignDigestManager _campaignDigestManager;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;

        private static readonly Lazy<QueueAgent> Instance
            = new Lazy<QueueAgent>(() => new QueueAgent());

        private QueueAgent()
        {
            InstanceContainer ioc = InstanceContainer.GetInstance();
            this._queue = new ConcurrentQueue<Model.Message>();
            this._notificationAgent = MultiNotificationAgent.GetInstance();
            this._transactionAgent = ioc.Resolve<IMessageTransactionAgent>();
            this._evaluationAgent = ioc.Resolve<IMessageEvaluationAgent>();
            this._configAgent = ioc.Resolve<IConfigAgent>();
            this._messageRepository = ioc.Resolve<IMessageRespository>();
            this._campaignDigestManager = ioc.Resolve<ICampaignDigestManager>();
            this._noRequestedMessageScheduleAgent = ioc.Resolve<INoRequestedMessageScheduleAgent>();
            // LastDisplayTime starts from transaction history, not from the time of construction.
            LastDisplayTime = _transactionAgent.GetLatestDisplayedTime();
            this._hasMessage = new AutoResetEvent(false);
            // Starts signaled, so WaitDisplayComplete returns at once before anything has been
            // queued.
            this._displayComplete = new AutoResetEvent(true);
            // A background thread does not keep the process alive. DisplayThread is async, so this
            // thread runs only until the first await that does not complete synchronously; later
            // work continues on whichever thread resumes the awaits.
            Thread displayThread = new Thread(DisplayThread)
            {
                Name = "MessageDisplayThread",
                IsBackground = true
            };
            displayThread.Start();
        }

        public static QueueAgent GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Returns false and does nothing for a null message, for one equal to a queued message, or
        /// for one equal to the message being displayed. True means the message was queued and
        /// recorded.
        /// </summary>
        public bool AddToQueue(Model.Message message)
        {
            if (message == null ||
                this.IsMsgQueued(message) ||
                this.IsMessageDisplaying(message))
            {
                return false;
            }

            this._queue.Enqueue(message);
            this._transactionAgent.RecordTransaction(message.Id, TransactionType.Queued);
            // Wakes the display thread, then clears _displayComplete so that WaitDisplayComplete
            // blocks until the queue drains again.
            this._hasMessage.Set();
            this._displayComplete.Reset();
            return true;
        }

        public bool CanDisplay()
        {
            // True when nothing is queued and the display thread holds no message. During the
            // padding delay after a message, _displayingMsg is already null, so this can return
            // true while that delay is still running.
            return this._queue.IsEmpty && this._displayingMsg == null;
        }

        public void WaitDisplayComplete()
        {
            this._displayComplete.WaitOne();
            Logger.Log(Logger.LogSeverity.Info, "Exit WaitDisplayComplete");
        }

        /// <summary>
        /// Counts queued messages whose category matches exactly (ordinal, case-sensitive) and adds
        /// the displaying one if it matches. For example, two queued "news" messages and a
        /// displaying "news" message give 3; a null or empty category gives 0.
        /// </summary>
        public int GetCountInQueue(String categoryId)
        {
            if (string.IsNullOrEmpty(categoryId))
            {
                return 0;
            }

            var result = this._queue.Count(x => categoryId.Equals(x.Category));
            if (this._displayingMsg != null && categoryId.Equals(this._displayingMsg.Category))
            {
                result++;
            }

            return result;
        }

        /// <summary>
        /// Compares whether the given message is already "queued" to be displayed.
        /// </summary>
        /// <param name="message">The message to compare for</param>
        /// <returns>True is the message is queued; false otherwise.</returns>
        private bool IsMsgQueued(Model.Message message)
        {
            // Scans the whole queue with MessageEquals. ConcurrentQueue enumerates a snapshot, so
            // enqueues or dequeues happening at the same time don't make the scan throw.
            return this._queue.Any(msg => MessageEquals(msg, message));
        }

        /// <summary>
        /// Compares whether the given message is the same as the current message
        /// being displayed.
        /// </summary>
        /// <param name="message">The message to compare against.</param>
        /// <returns>True if is the same; false otherwise</returns>
        private bool IsMessageDisplaying(Model.Message message)
        {
            // When nothing is displaying, _displayingMsg is null, so a non-null message compares
            // unequal and this returns false.
            return MessageEquals(message, this._displayingMsg);
        }

        /// <summary>
        /// Given two messages, compare for equality.  Check both ID and data.
        /// </summary>
        /// <param name="message">Message to be checked if is the same</param>
        /// <param name="otherMessage">Message to be compared against</param>
        /// <returns>True if matching IDs and template data; false, otherwise</returns>
        private bool MessageEquals(Model.Message message, Model.Message otherMessage)
        {
            // Equal means the same Id and TemplateData matching under an invariant,
            // case-insensitive comparison, so the same Id with "<Toast/>" and "<toast/>" counts as
            // equal. Two nulls are equal and one null is not. A null TemplateData on the first
            // argument throws, is logged, and yields false.
            try
            {
                if(message == null && otherMessage == null)
                {
                    return true;
                }
                else if (message == null || otherMessage == null)
                {
                    return false;
                }

                //check ID
                if (message.Id != otherMessage.Id)
                {
                    return false;
                }
                else
                {
                    return message.TemplateData.Equals(otherMessage.TemplateData,
                        StringComparison.InvariantCultureIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Warning, "Exception while MessageEquals. ErrMsg: " + ex.Message);
            }
            return false;
        }
        
        public async Task<TimeSpan> GetQueuePaddingTimeSpanAsync()
        {
            // Defaults to one minute. The else branch reassigns it because TryParseExact sets the
            // out value to zero when parsing fails.
            TimeSpan toastTimespan = new TimeSpan(0, 0, 1, 0);
            try
            {
                _config = await _configAgent.GetConfigurationAsync();

                // The format is d:h:mm:ss, so "0:0:02:30" parses to 2 minutes 30 seconds. A null
                // configuration, or an exception while fetching it, keeps the one-minute default;
                // a successful fetch also replaces _config.
                if (_config != null)
                {
                    if (TimeSpan.TryParseExact(_config.Configuration.QueuePaddingTimespan,
                        @"d\:h\:mm\:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        out toastTimespan))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "QueueAgent: QueuePaddingTimespan successfully parsed!");
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "QueueAgent: QueuePaddingTimespan failed. Will use default padding time -- 1 min!");
                        toastTimespan = new TimeSpan(0, 0, 1, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "QueueAgent: Error while trying to parse QueuePaddingTimespan!", ex);
            }
            return toastTimespan;
        }

        public async Task<TimeSpan> GetScheduleMessagePaddingTimeSpanAsync()
        {
            // Same parsing as the queue padding but with a one-hour default: "0:2:00:00" gives 2
            // hours and unparsable text gives 1 hour. A successful fetch also replaces _config.
            TimeSpan toastTimespan = new TimeSpan(0, 1, 0, 0); // default 1 hour
            try
            {
                _config = await _configAgent.GetConfigurationAsync();

                if (_config != null) 
                {
                    if (!TimeSpan.TryParseExact(_config.Configuration.ScheduleMessagePaddingTimeSpan,
                        @"d\:h\:mm\:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        out toastTimespan))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "QueueAgent: GetScheduleMessagePaddingTimeSpanAsync failed. Will use default padding time -- 1 hour!");
                        toastTimespan = new TimeSpan(0, 1, 0, 0);
                    }
                    else 
                    {
                        Logger.Log(Logger.LogSeverity.Info, "QueueAgent: ScheduleMessagePaddingTimeSpan successfully parsed!");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "QueueAgent: Error while trying to parse GetScheduleMessagePaddingTimeSpanAsync!. ErrMsg: " + ex.Message);
            }
            return toastTimespan;
        }

        /// <summary>
        /// Builds a MessageFilteredByEngine action event from the message and from the evaluation's
        /// reason, description and extra info. It logs the event only when the factory returns one.
        /// </summary>
        private void SendEvaluateResultMetrics(Model.Message message, MergedEvalResult result)
        {
            var evt = EventFactory.CreateMessageActionEvent(
                    message?.Association,
                    message?.Id.ToString(),
                    message?.Title, 
                    message?.SourceType.ToString(), 
                    message?.SessionId,
                    EventFactory.Constants.ActionType.MessageFilteredByEngine,
                    result.Reason.ToString(),
                    result.ReasonDescription,
                    result.ExtraInfo);
            if (evt != null)
            {
                //Log event when the engine has filtered a given message out.
                EventLogger.GetInstance().Log(evt);
            }
        }
        /// <summary>
        /// True when more than minGap has passed since LastDisplayTime, which is read through the
        /// singleton, i.e. this same instance. For example, a display at 10:00 checked at 10:05
        /// against one minute gives true. Uses local time.
        /// </summary>
        private bool HaveEnoughTimeSpan(System.TimeSpan minGap)
        {
            var lastHisDisplayTime = QueueAgent.GetInstance().LastDisplayTime;
            var deltaTime = DateTime.Now - lastHisDisplayTime;

            return deltaTime > minGap;
        }

        private async void DisplayThread()
        {
            // Padding is read once when the thread starts, so later configuration changes do not
            // alter it. This call also fills the _config used for every evaluation below.
            var queueTimespan = await GetQueuePaddingTimeSpanAsync();
            Logger.Log(Logger.LogSeverity.Info, $"Queue padding time calculated: {queueTimespan}");

            // Waits with no timeout; each wake-up drains the queue and then loops back to wait.
            while (this._hasMessage.WaitOne())
            {
                // TryDequeue writes straight into _displayingMsg, so a message counts as
                // displaying from the moment it leaves the queue; when the queue is empty it sets
                // the field to null.
                while (this._queue.TryDequeue(out this._displayingMsg))
                {
                    if (this._displayingMsg != null)
                    {
                        try
                        {
                            var evalAgent = _evaluationAgent;

                            var message = _displayingMsg;
                            // bool.Parse accepts "true" or "false" in any casing. Null or any
                            // other text throws, and the catch below skips the message, but the
                            // padding delay still follows.
                            var requestRequired = bool.Parse(_displayingMsg.RequestRequired);
                            var config = _config;
                            var sysInfo = await Shared.MachineInformationAgent.GetInstance().GetSystemInformationAsync();

                            // Evaluation receives the app's category policies, preferences by app,
                            // and display history for this message's category, plus the
                            // repositories and agents it may consult.
                            var evaluationResuilt = await evalAgent.EvaluateMessageAsync(
                                message,
                                requestRequired,
                                config,
                                sysInfo,
                                await EvaluationHelper.GetInstance().GetAppCategoryPoliciesAsync(_displayingMsg),
                                EvaluationHelper.GetInstance().GetPreferencesByApp(_config),
                                EvaluationHelper.GetInstance().GetCategoryDisplayHistory(_config, new System.Collections.Generic.List<string> { _displayingMsg.Category }),
                                _messageRepository,
                                _campaignDigestManager,
                                _noRequestedMessageScheduleAgent);

                            // Only an overall Pass reaches the display agent; every other result
                            // counts as filtered.
                            if (evaluationResuilt.OverallResult == EvaluationResult.Pass)
                            {
                                Logger.Log(Logger.LogSeverity.Info, $"Message {_displayingMsg.Id} has passed message evaluation... attempting to display");

                                // The display call gets a 30-second cancellation token. Its
                                // DisplayResult is not used here, and the token source is disposed
                                // once the call returns.
                                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                                {
                                    await this._notificationAgent.DisplayItemAsync(_displayingMsg, cts.Token);

                                    LastDisplayTime = DateTime.Now;
                                }
                            }
                            else
                            {
                                //SLRecs variation message. If the SLRecs meassage is filtered out, then reset the HasSLRecsPopupInQueue to false.
                                if (Utilities.MessageAcquisitionHelper.GetMessageFromResource(_displayingMsg.Id) != null)
                                    PluginLifetimeManager.HasSLRecsPopupInQueue = false;
                                // Filtered messages are reported as metrics and logged; no
                                // transaction is recorded for them here.
                                SendEvaluateResultMetrics(_displayingMsg, evaluationResuilt);
                                Logger.Log(Logger.LogSeverity.Info, $"Message {_displayingMsg.Id} has failed message evaluation, will not display it.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(Logger.LogSeverity.Error, "QueueAgent: Error while processing queued message!", ex);
                        }

                        // Cleared before the padding delay, so during the delay the message no
                        // longer counts for duplicate checks, CanDisplay or category counts.
                        _displayingMsg = null;

                        // The delay follows every dequeued message, whether it was displayed or
                        // not. With three queued messages and one-minute padding, draining takes
                        // at least three minutes plus processing time, and _displayComplete is set
                        // only after the last delay.
                        await Task.Delay(queueTimespan);
                    }
                    else
                    {
                        break;
                    }
                }

                // Reached once the queue is empty; it releases one caller waiting in
                // WaitDisplayComplete.
                this._displayComplete.Set();
            }
        }
    }
}
