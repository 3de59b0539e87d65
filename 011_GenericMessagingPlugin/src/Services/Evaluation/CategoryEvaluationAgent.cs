/*
 * Decides whether a message may be shown under its category's rules. It runs a sequence of checks
 * and stops at the first failure, returning its reason code: the category must exist in the
 * configuration, must not be blocked by an AD policy or turned off in settings, and must have
 * valid session settings. It must also respect the spacing since the last display and stay under
 * the per-session limit. The caller supplies the policies, the settings preferences and a
 * per-category display history map, which EvaluationHelper.GetCategoryDisplayHistory builds
 * already limited to the session window. GetCountInQueue adds pending messages to the displayed
 * count, and ParseTimeSpan reads the configured durations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Notify;
using GenericMessagingPlugin.Services.Repositories;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Evaluation
{
    /// <summary>
    /// This class provides the functionality to check eligibility of a message per its configuration
    /// </summary>
    public static class CategoryEvaluationAgent
    {
        /// <summary>
        /// Outcome of Evaluate: the pass or fail verdict, the reason for a failure, and optional
        /// extra text that defaults to an empty string.
        /// </summary>
        public struct CategoryResult
        {
            public CategoryResult(EvaluationResult result, ReasonType reason, string extraInfo = "")
            {
                OverallResult = result;
                Reason = reason;
                ExtraInfo = extraInfo;
            }

            public EvaluationResult OverallResult { get; }
            public ReasonType Reason { get; }
            public string ExtraInfo { get; }
        }
        /// <summary>
        /// Reason codes for CategoryResult. Unknown is returned both with a Pass and after a caught
        /// exception, so the reason alone does not tell success from failure.
        /// </summary>
        public enum ReasonType
        {
            Unknown = 0,
            InvalidConfig = 1,
            InvalidCategory = 2,
            CategoryNotFound = 3,
            CategoryDisabledByAd = 4,
            CategoryDisableBySettings = 5,
            InvalidCategorySettings = 6,
            NotEnoughTimeSinceLastOccurance = 7,
            ExceedMaxAllowedPerSession = 8
        }

        /// <summary>
        /// Evaluates message against given category preference to validate whether the category preference allowed to send notification or not
        /// </summary>
        /// <returns>
        /// Evaluation result
        /// </returns>
        public static async Task<CategoryResult> Evaluate(Message message, MessagingConfiguration config, IEnumerable<CategoryGetPreference> categoryPreferences, IEnumerable<PreferenceItem> preferenceItems, Dictionary<string, IEnumerable<TransactionItem>> categoryToDisplayHistoryMap, IMessageRespository messageRepository, ICampaignDigestManager campaignDigestManager, INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent)
        {
            // Any exception here ends in Fail with reason Unknown instead of propagating. That
            // includes a KeyNotFoundException when the history map lacks this category.
            try
            {
                // validate the config, get the category from the message and find the category policy
                if (config?.CategoryList?.Any() != true)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because invalid config file.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidConfig);
                }

                if (string.IsNullOrEmpty(message.Category))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because invalid category.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidCategory);
                }

                var categoryName = message.Category;

                // Category ids are matched ignoring case, and blank ids in the configuration are
                // skipped. If ids repeat, the first match wins.
                var categoryEntity =
                    config.CategoryList.ToList()
                        .FirstOrDefault(
                            x =>
                                !string.IsNullOrWhiteSpace(x.CategoryId) &&
                                x.CategoryId.Equals(categoryName, StringComparison.OrdinalIgnoreCase));

                if (categoryEntity == null)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because category: {categoryName} not found in config.");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryNotFound, "message category: " + message.Category);
                }

                // A policy matches on the same category id, and a Marketing policy also applies to
                // messages of category Services, so a Marketing DisallowAlways blocks Services
                // messages too. The first matching policy in enumeration order is the one used.
                var categoryPreference =
                    categoryPreferences.FirstOrDefault(
                        x =>
                            (
                                !string.IsNullOrWhiteSpace(x.CategoryId) &&
                                x.CategoryId.Equals(categoryName, StringComparison.OrdinalIgnoreCase)
                            ) ||
                            (
                                "Marketing".Equals(x.CategoryId, StringComparison.OrdinalIgnoreCase) &&
                                "Services".Equals(categoryName, StringComparison.OrdinalIgnoreCase)
                            ));

                // if there is a setting by AD and it is not allowed, return false
                if (categoryPreference?.Value == Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences.Preference.DisallowAlways)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because category: {categoryName} was disabled by the AD policy");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryDisabledByAd);
                }

                // if it is disabled by the settings page, return false
                var settingsPreferences = preferenceItems.Where(p => p.Type.Equals(categoryName, StringComparison.InvariantCultureIgnoreCase));
                // Only the first settings entry for the category counts. An IsEnabled of 0 blocks
                // the message; any other value, or no entry at all, lets this check pass.
                if (settingsPreferences.Any() && settingsPreferences.FirstOrDefault().IsEnabled == 0)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because category: {categoryName} is disabled from settings");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.CategoryDisableBySettings, "category settings: " + categoryEntity.ToString());
                }

                // parse the settings of the category
                var timeSpanSession = ParseTimeSpan(categoryEntity.SessionDuration);
                var timeSpanSpacing = ParseTimeSpan(categoryEntity.SessionSpacing);

                // All three settings must parse: SessionDuration and SessionSpacing in d:h:mm:ss
                // form, and PerSession as an integer. Otherwise the message fails before any
                // history is read. A PerSession of 0 or less makes the limit check below fail
                // every message, since both counts are never negative.
                int perSessionParsed;
                if (!timeSpanSession.HasValue || !timeSpanSpacing.HasValue || !int.TryParse(categoryEntity.PerSession, out perSessionParsed))
                {
                    // if the settings are not valid, return false
                    Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because category: SessionDuration, SessionSpacing or PerSession for category {categoryName} is not valid");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.InvalidCategorySettings);
                }

                // The indexer requires an entry for this exact category string. With the map from
                // GetCategoryDisplayHistory, which uses the default case-sensitive comparer, the
                // key must match message.Category's casing.
                var displays = categoryToDisplayHistoryMap[categoryName];
                // displays already covers only the current session window, so its count is the
                // number shown in this session.
                var countOfCurrentSession = displays.Count();
                Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Records: {displays.Count()} for category {categoryName} within timespan.");

                if (displays.Any())
                {
                    // The latest display is found by sorting on Occurance, and spacing is measured
                    // from it in local time. Example: with SessionSpacing 0:1:00:00 and a last
                    // display 40 minutes ago, 40 minutes is under one hour, so the message fails.
                    var lastDisplay = displays.OrderBy(x => x.Occurance).LastOrDefault();
                    var timeSpanSinceLastRun = DateTime.Now - lastDisplay.Occurance;

                    if (timeSpanSinceLastRun < timeSpanSpacing)
                    {
                        Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because not enough time since last occurance.");
                        return new CategoryResult(EvaluationResult.Fail, ReasonType.NotEnoughTimeSinceLastOccurance);
                    }
                }

                // Messages still waiting to be shown in the same category count against the
                // session limit too.
                var countInQueue = await GetCountInQueue(message.Id, categoryEntity.CategoryId, message.RequestRequired, messageRepository, campaignDigestManager, noRequestedMessageScheduleAgent);

                // Example: PerSession 3 with 2 displays in the session and 1 queued gives 2 + 1 =
                // 3, which reaches the limit and fails. With nothing queued, 2 < 3 and the check
                // passes.
                if (countOfCurrentSession + countInQueue >= perSessionParsed)
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"CategoryEvaluationAgent: Message: {message.Id} not allowed because already exceed limit per sesion");
                    return new CategoryResult(EvaluationResult.Fail, ReasonType.ExceedMaxAllowedPerSession);
                }

                // Pass carries Unknown as its reason because no check failed.
                return new CategoryResult(EvaluationResult.Pass, ReasonType.Unknown);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Critical, "Exception while CategoryEvaluationAgent.Evaluate. ErrMsg: " + ex.Message);
                return new CategoryResult(EvaluationResult.Fail, ReasonType.Unknown);
            }
        }

        /// <summary>
        /// Counts pending messages of the category in one of two ways, depending on whether the
        /// evaluated message needs a request: the shared queue's own count, or a scan of scheduled
        /// messages.
        /// </summary>
        private static async Task<int> GetCountInQueue(Guid msgId, string categoryId, string RequestRequired, IMessageRespository messageRepository, ICampaignDigestManager campaignDigestManager, INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent)
        {
            var countInQueue = 0;
            // RequestRequired is a string. Only "true" in any casing takes the queue path; null or
            // any other text takes the schedule path.
            if ("true".Equals(RequestRequired, StringComparison.InvariantCultureIgnoreCase))
            {
                countInQueue = QueueAgent.GetInstance().GetCountInQueue(categoryId);
            }
            else
            {
                var scheduledMessages = noRequestedMessageScheduleAgent.GetAllScheduled();
                // Returning 0 when nothing is scheduled skips loading both message stores.
                if (scheduledMessages?.Any() != true)
                {
                    return countInQueue;
                }
                var localMessages = await messageRepository.GetAllMessagesAsync();
                var manualLeadsMessages = await campaignDigestManager.GetAllMessagesAsync();
                var allMessages = new List<Model.Message>();
                // Local messages are added first, so when both stores hold the same id, the local
                // copy is the one matched below.
                allMessages.AddRange(localMessages);
                allMessages.AddRange(manualLeadsMessages);
                foreach (var scheduledMessage in scheduledMessages)
                {
                    // The message being evaluated is not counted against itself if it is already
                    // scheduled.
                    if (msgId == scheduledMessage.MessageId)
                        continue;
                    var message = allMessages.FirstOrDefault(m => m.Id == scheduledMessage.MessageId);
                    if (null != message)
                    {
                        // This comparison is ordinal and case-sensitive, unlike the
                        // case-insensitive lookups in Evaluate. Scheduled ids with no stored
                        // message are not counted.
                        if (message.Category?.Equals(categoryId) == true)
                        {
                            countInQueue += 1;
                        }
                    }
                }
            }
            return countInQueue;
        }

        /// <summary>
        /// Parse time span specified in the config files to a TimeSpan
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static TimeSpan? ParseTimeSpan(string text)
        {
            // Null, empty or whitespace text yields null, which Evaluate treats as invalid
            // settings.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            TimeSpan parsed;
            // The format is days:hours:minutes:seconds with two-digit minutes and seconds, so
            // "0:1:30:00" is one hour thirty minutes. Text in any other shape gives null.
            return TimeSpan.TryParseExact(text, @"d\:h\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : (TimeSpan?) null;
        }
    }
}
