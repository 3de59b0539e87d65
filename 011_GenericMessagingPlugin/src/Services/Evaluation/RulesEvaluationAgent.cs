/*
 * Decides whether a message may be shown by running its two JSON-logic rule sets and reporting
 * pass or fail with a reason. A static constructor registers five custom operators with
 * LogicOperators, so any rule tree evaluated afterwards can call them by name. Evaluate runs the
 * common rules against a bare data source, then the smart-message rules against a data source
 * carrying the message id, creation date, first-run date and transaction agent, which the
 * operators read back through their data argument. Each operator returns a boolean to the logic
 * processor and, on failure, writes a text under the message id into a shared concurrent
 * dictionary, which Evaluate reads to fill ExtraInfo. Exceptions inside Evaluate and the operators
 * are logged and turned into failures instead of propagating.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GenericMessagingPlugin.Services.Evaluation.DataSource;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.VantageService.Utilities.Jsonlogic;

namespace GenericMessagingPlugin.Services.Evaluation
{
    /// <summary>
    /// Agent to evaluate messages rules
    /// </summary>
    public static class RulesEvaluationAgent
    {
        /// <summary>
        /// The Reason for rule evaluation failure
        /// </summary>
        public enum ReasonType
        {
            /// <summary>
            /// Unknown reason
            /// </summary>
            Unknown,

            /// <summary>
            /// Usual common rules failure
            /// </summary>
            CommonRules,

            /// <summary>
            /// Usual smart message rules failure
            /// </summary>
            SmartMessageRules
        }

        /// <summary>
        /// Evaluation result containing evaluation result, reason(fail reason if applicable)
        /// </summary>
        public struct RulesResult
        {
            /// <summary>
            /// Constructor for the result
            /// </summary>
            /// <param name="result">evaluation result</param>
            /// <param name="reason">failure reason</param>
            /// <param name="extraInfo">failed rule description</param>
            public RulesResult(EvaluationResult result, RulesEvaluationAgent.ReasonType reason, string extraInfo = "")
            {
                // Reason is Unknown both for a pass and for a failure caused by an exception, so
                // callers must read OverallResult before Reason; ExtraInfo stays empty unless a
                // smart-message operator left a description.
                OverallResult = result;
                Reason = reason;
                ExtraInfo = extraInfo;
            }

            /// <summary>
            /// Evaluation result（pass/failed)
            /// </summary>
            public EvaluationResult OverallResult { get; }

            /// <summary>
            /// Failure reason
            /// </summary>
            public ReasonType Reason { get; }

            /// <summary>
            /// Extra failure description
            /// </summary>
            public string ExtraInfo { get; }
        }

        /// <summary>
        /// Exact format used to parse MessageCreateDate: four-digit year, month, day, a literal T
        /// and 24-hour time to the second, with no fraction or zone; any other shape fails parsing,
        /// and so fails the rule.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// Custom TimeSpan format days:hours:minutes:seconds with escaped colons, e.g. "1:2:30:00"
        /// parses to one day, two hours and thirty minutes; minutes and seconds need two digits,
        /// while hours and days may be one.
        /// </summary>
        private const string TimeSpanFormat = @"d\:h\:mm\:ss";
        /// <summary>
        /// Shared across threads and calls: each operator failure stores its explanation here keyed
        /// by the message id, overwriting any earlier text, and Evaluate reads it back after a
        /// failed smart-message evaluation. A failure before the message id is read is stored under
        /// Guid.Empty.
        /// </summary>
        private static ConcurrentDictionary<Guid, string> ErrorDescription = new ConcurrentDictionary<Guid, string>();

        /// <summary>
        /// Runs once, before the first use of this class, so the operators are registered before
        /// Evaluate builds any LogicProcessor; rule JSON refers to them by these exact names, and
        /// each delegate receives the processor, the operator's argument tokens and the data
        /// object, which here is the FilterDataSource built in Evaluate.
        /// </summary>
        static RulesEvaluationAgent()
        {
            System.Func<IJsonLogicProcessor, JToken[], object, object> onHistoricalRepeat = OnHistoricalRepeatRule;
            LogicOperators.AddOperator("HistoricalCondition.Repeat", onHistoricalRepeat);

            System.Func<IJsonLogicProcessor, JToken[], object, object> onTimeBoundRepeat = OnTimeBoundRepeatRule;
            LogicOperators.AddOperator("TimeBound.Repeat", onTimeBoundRepeat);

            System.Func<IJsonLogicProcessor, JToken[], object, object> onTimeBoundMsgCreateProximity = OnTimeBoundMsgCreateProximityRule;
            LogicOperators.AddOperator("TimeBound.MessageCreatedProximity", onTimeBoundMsgCreateProximity);

            System.Func<IJsonLogicProcessor, JToken[], object, object> onTimeBoundMsgReceiveProximity = OnTimeBoundMsgReceiveProximityRule;
            LogicOperators.AddOperator("TimeBound.MessageReceiveProximity", onTimeBoundMsgReceiveProximity);

            System.Func<IJsonLogicProcessor, JToken[], object, object> onTimeBoundProximity = OnTimeBoundOOBEProximityRule;
            LogicOperators.AddOperator("TimeBound.OOBEProximity", onTimeBoundProximity);
        }

        /// <summary>
        /// Evaluate message rules
        /// </summary>
        /// <param name="message">message to evaluate</param>
        /// <param name="machineInfo">machine information</param>
        /// <param name="transactionAgent">message transaction agent</param>
        /// <returns></returns>
        public static RulesResult Evaluate(Model.Message message, MachineInformation machineInfo, IMessageTransactionAgent transactionAgent)
        {
            // Any exception from either evaluation is caught below and reported as a Fail with
            // reason Unknown.
            try
            {
                // ToString is used only to test for blank rules; a null rule token gives null and
                // counts as no rule, so that stage passes.
                var commonRulesString = message.CommonRules?.ToString();
                var smartMessageRulesString = message.SmartMessageRules?.ToString();
                Logger.Log(Logger.LogSeverity.Info, $"CommonRules: {commonRulesString}, SmartMessageRules: {smartMessageRulesString} for message: {message.Id}");
                // Common rules see a FilterDataSource without any of the fields the smart-message
                // stage sets, so values the custom operators read are not populated here; a
                // non-truthy result stops evaluation before the smart-message rules run.
                if (!string.IsNullOrWhiteSpace(commonRulesString) &&
                    !(new LogicProcessor().Evaluate(message.CommonRules, new FilterDataSource()).IsTruthy()))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"commonRules not applicable for message: {message.Id}.");
                    return new RulesResult(EvaluationResult.Fail, ReasonType.CommonRules);
                }

                if (!string.IsNullOrWhiteSpace(smartMessageRulesString))
                {
                    // These are the values the custom operators fetch by name: MessageId keys
                    // history lookups and error descriptions, MessageCreateDate and OobeDateTime
                    // feed the proximity windows, and TransactionAgent supplies display and
                    // install history.
                    var dataSource = new FilterDataSource
                    {
                        OobeDateTime = machineInfo.FirstRunDate,
                        MessageCreateDate = message.DateCreated,
                        MessageId = message.Id,
                        TransactionAgent = transactionAgent
                    };

                    // Operators invoked while this tree is evaluated write failure text into
                    // ErrorDescription as a side effect before returning false.
                    var smartMessageRules = new LogicProcessor().Evaluate(message.SmartMessageRules, dataSource);
                    if (!smartMessageRules.IsTruthy())
                    {
                        Logger.Log(Logger.LogSeverity.Info, $"smartMessageRules not applicable for message: {message.Id}.");
                        // The stored text is whatever the last failing operator wrote for this
                        // message id; if none exists the result carries an empty ExtraInfo.
                        if (ErrorDescription.TryGetValue(message.Id, out string extraInfo))
                            return new RulesResult(EvaluationResult.Fail, ReasonType.SmartMessageRules, extraInfo);
                        else
                            return new RulesResult(EvaluationResult.Fail, ReasonType.SmartMessageRules);
                    }
                }

                // Reached when each rule set is either blank or truthy.
                return new RulesResult(EvaluationResult.Pass, ReasonType.Unknown);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception occurs while evaluate rules. ErrMsg: {ex.Message}");
            }
            // Only reached through the catch block.
            return new RulesResult(EvaluationResult.Fail, ReasonType.Unknown);
        }

        /// <summary>
        /// Reads the optional DuplicateMessageList array from the operator argument and keeps the
        /// entries that parse as GUIDs; other entries are dropped, and a missing list, a null token
        /// or an exception yields an empty list, never null.
        /// </summary>
        private static List<Guid> GetDuplicateMessageIds(JToken ruleToken)
        {
            List<Guid> duplicates = new List<Guid>();
            try
            {
                List<JToken> duplicateMessageUuids = ruleToken?.Value<JArray>("DuplicateMessageList")?.ToList();
                if (duplicateMessageUuids != null && duplicateMessageUuids.Any())
                {
                    foreach (var dup in duplicateMessageUuids)
                    {
                        if (Guid.TryParse(dup.ToString(), out Guid duplicate))
                        {
                            duplicates.Add(duplicate);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while GetDuplicateMessageIds. ErrMsg: {ex.Message}");
            }
            return duplicates;
        }

        /// <summary>
        /// Implements HistoricalCondition.Repeat: the message passes only if neither it nor any
        /// listed duplicate has been displayed RepeatNumber times or more, and the latest display
        /// of each is at least DaysBetweenRepeat days old. True passes, false fails with the reason
        /// recorded under the message id.
        /// </summary>
        private static object OnHistoricalRepeatRule(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            // Declared outside the try so the catch can key its description; it stays Guid.Empty
            // if the failure comes before the id is read.
            Guid msgUuid = default;
            try
            {
                // args[0] is the operator's argument object; a missing key gives null, which later
                // parses to zero.
                string repeatNumStr = args[0].Value<string>("RepeatNumber");
                string daysBetweenRepeatStr = args[0].Value<string>("DaysBetweenRepeat");
                var duplicateMsgs = GetDuplicateMessageIds(args[0]);

                msgUuid = (Guid)data.GetValueByName("MessageId");
                var transactionAgent = ((IMessageTransactionAgent)data.GetValueByName("TransactionAgent"));

                Logger.Log(Logger.LogSeverity.Info, $"OnHistoricalRepeatRule: repeatNum: {repeatNumStr}, daysBetweenRepeat: {daysBetweenRepeatStr}, duplicateMsgs: {string.Join(",", duplicateMsgs)}");
                // Without an agent the duplicate histories cannot be looked up, so the rule fails
                // with a recorded reason.
                if (duplicateMsgs.Any() && transactionAgent == null)
                {
                    Logger.Log(Logger.LogSeverity.Error, "OnHistoricalRepeatRule: Failed to get TransactionAgent");
                    string description = $"HistoricalCondition.Repeat: Failed to get TransactionAgent";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // Histories are fetched for the message and every duplicate before the parameters
                // are validated.
                IEnumerable<TransactionItem> history = transactionAgent.GetHistory(msgUuid);
                List<TransactionItem> duplicateMessageHistory = new List<TransactionItem>();
                foreach (Guid duplicateMsg in duplicateMsgs)
                {
                    duplicateMessageHistory.AddRange(transactionAgent.GetHistory(duplicateMsg));
                }

                // A failed parse leaves zero: a RepeatNumber of zero or below passes the message,
                // while a DaysBetweenRepeat of zero lets any past display satisfy the spacing
                // check.
                int.TryParse(repeatNumStr, out int maxRepeatNum);
                int.TryParse(daysBetweenRepeatStr, out int daysBetweenRepeat);

                // An invalid repeat number passes the message instead of failing it, and the
                // duplicate checks below are skipped as well.
                if (maxRepeatNum <= 0)
                {
                    Logger.Log(Logger.LogSeverity.Error, $"OnHistoricalRepeatRule: Invalid repeatNum: {repeatNumStr}");
                    return true;
                }

                // check duplicate msgs
                if (duplicateMsgs != null && duplicateMsgs.Any() &&
                    duplicateMessageHistory != null && duplicateMessageHistory.Any())
                {
                    // Each duplicate is judged on its own Displayed entries only, and the first
                    // duplicate that breaks either limit fails the rule. Example: RepeatNumber 3
                    // and a duplicate displayed three times gives 3 >= 3, so it fails.
                    foreach (Guid msg in duplicateMsgs)
                    {
                        var msgHistory = duplicateMessageHistory.Where<TransactionItem>(h => h.Type == TransactionType.Displayed && h.MessageId == msg);
                        if (msgHistory.Count() >= maxRepeatNum)
                        {
                            Logger.Log(Logger.LogSeverity.Info, $"OnHistoricalRepeatRule: The number of occurances of duplicate message: {msg} exceed the max repeat number");
                            string description = $"HistoricalCondition.Repeat: The number of occurances of duplicate message: {msg} exceed the max repeat number." +
                                                                                        $"duplicate occurances count:{msgHistory.Count()}, max repeat number:{maxRepeatNum}";
                            ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                            return false;
                        }
                        else
                        {
                            // Spacing check for a duplicate still under the count limit: with
                            // DaysBetweenRepeat 7 and its latest display 2.5 days ago, 2.5 < 7
                            // fails the rule.
                            TransactionItem lastDisplay = msgHistory.OrderBy<TransactionItem, DateTime>(d => d.Occurance).LastOrDefault();
                            TimeSpan delta = DateTime.Now - lastDisplay.Occurance;
                            if (delta.TotalDays < daysBetweenRepeat)
                            {
                                Logger.Log(Logger.LogSeverity.Info, $"OnHistoricalRepeatRule: The number of days of duplicate message: {msg} is less than days between repeats.");
                                string description = $"HistoricalCondition.Repeat: The number of days of duplicate message: {msg} is less than days between repeats. total days:{delta.TotalDays}, days between:{daysBetweenRepeat}";
                                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                                return false;
                            }
                        }
                    }
                }

                // Once the duplicates are cleared, a message with no history of its own passes; a
                // null history is treated the same as an empty one.
                if (history?.Any() != true)
                {
                    Logger.Log(Logger.LogSeverity.Info, "OnHistoricalRepeatRule: No history for message.");
                    return true;
                }

                // Only Displayed transactions count toward repeats; other transaction types in the
                // history are ignored.
                var displayHistory = history.Where<TransactionItem>(h => h.Type == TransactionType.Displayed);
                // Example: RepeatNumber 2 with two prior displays fails; with one display the
                // spacing check below decides.
                if (displayHistory.Count() >= maxRepeatNum)
                {
                    Logger.Log(Logger.LogSeverity.Info, "EvaluateHistoricalRepeat: Exceed the max repeat number.");
                    string description = $"HistoricalCondition.Repeat: Exceed the max repeat number. history display occurances.count:{displayHistory.Count()}, max repeat number:{maxRepeatNum}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // Age of the newest own display, in fractional days measured against local time; a
                // gap shorter than DaysBetweenRepeat fails.
                var lastOwnDisplay = displayHistory.OrderBy<TransactionItem, DateTime>(d => d.Occurance).LastOrDefault();
                var timegapSinceLastRepeat = DateTime.Now - lastOwnDisplay.Occurance;
                if (timegapSinceLastRepeat.TotalDays < daysBetweenRepeat)
                {
                    Logger.Log(Logger.LogSeverity.Info, "EvaluateHistoricalRepeat: The number of days is less than the days specified between repeats.");
                    string description = $"HistoricalCondition.Repeat: Exceed the max repeat number. history display occurances.count:{displayHistory.Count()}, max repeat number:{maxRepeatNum}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast of MessageId or TransactionAgent, fails
                // the rule with the exception message as its description.
                Logger.Log(Logger.LogSeverity.Error, $"Exception while OnHistoricalRepeatRule. ErrMsg: {ex.Message}");
                string description = $"HistoricalCondition.Repeat: Exception ErrMsg: {ex.Message}";
                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                return false;
            }
            // Reached only when every check above has passed.
            return true;
        }

        /// <summary>
        /// Implements TimeBound.Repeat for the message alone, with spacing given as a TimeSpan, and
        /// with malformed parameters passing instead of failing. Example: RepeatNumber 3,
        /// TimespanBetween "0:6:00:00", and two displays with the latest four hours ago: the count
        /// 2 &lt; 3 is fine, but 4h &lt; 6h, so it fails.
        /// </summary>
        private static object OnTimeBoundRepeatRule(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            Guid msgUuid = default;
            try
            {
                string repeatNumStr = args[0].Value<string>("RepeatNumber");
                string timespanBetweenStr = args[0].Value<string>("TimespanBetween");

                Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: repeatNum: {repeatNumStr}, timespanBetween: {timespanBetweenStr}");

                int.TryParse(repeatNumStr, out int maxRepeatNum);
                // Parameters are validated before the message id is read, so an unparsable
                // TimespanBetween or a RepeatNumber of zero or below returns true without reading
                // history or touching ErrorDescription.
                if (!TimeSpan.TryParseExact(timespanBetweenStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan rangeTimeGap) || maxRepeatNum <= 0)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: Invalid repeatNum: {repeatNumStr} or timespanBetween: {timespanBetweenStr}");
                    return true;
                }

                msgUuid = (Guid)data.GetValueByName("MessageId");
                // The transaction agent is cast straight from the data source; any failure here is
                // handled by the catch.
                IEnumerable<TransactionItem> history = ((IMessageTransactionAgent)data.GetValueByName("TransactionAgent")).GetHistory(msgUuid);
                if (history?.Any() != true)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: No history for msg.");
                    return true;
                }

                // A deferred query: each Any, Count and OrderBy below filters the history again.
                var historyBeforeMaxRepeatReached = history.Where<TransactionItem>(h => h.Type == TransactionType.Displayed);

                // check if message did not displayed yet.
                if (!historyBeforeMaxRepeatReached.Any())
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: Message did not displayed yet.");
                    return true;
                }

                // check if exceed the max repeat number.
                if (historyBeforeMaxRepeatReached.Count() >= maxRepeatNum)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: Message exceed the max repeat number.");
                    string description = $"TimeBound.Repeat: Exceed the max repeat number. history display occurances.count:{historyBeforeMaxRepeatReached.Count()}, max repeat number:{maxRepeatNum}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // The gap is compared as a TimeSpan, so spacing resolves to the second instead of
                // whole days.
                var lastDisplay = historyBeforeMaxRepeatReached.OrderBy<TransactionItem, DateTime>(d => d.Occurance).LastOrDefault();
                var timegapSinceLastRepeat = DateTime.Now - lastDisplay.Occurance;

                if (timegapSinceLastRepeat < rangeTimeGap)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundRepeatRule: Not enough time has passed since the last display.");
                    string description = $"TimeBound.Repeat: Not enough time has passed since the last display.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception fails the rule and records the exception message under the message
                // id, or under Guid.Empty if the id was not yet read.
                Logger.Log(Logger.LogSeverity.Error, $"Exception while OnTimeBoundRepeatRule. ErrMsg: {ex.Message}");
                string description = $"TimeBound.Repeat: Exception ErrMsg: {ex.Message}";
                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                return false;
            }
        }

        /// <summary>
        /// Implements TimeBound.MessageCreatedProximity: passes when the time since the message's
        /// creation date lies within MinTimeSpan and MaxTimeSpan, both ends inclusive. Example:
        /// bounds "1:0:00:00" and "7:0:00:00" with creation three days ago pass; ten days ago
        /// fails.
        /// </summary>
        private static object OnTimeBoundMsgCreateProximityRule(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            Guid msgUuid = default;
            try
            {
                msgUuid = (Guid)data.GetValueByName("MessageId");
                string lowerBoundStr = args[0].Value<string>("MinTimeSpan");
                string upperBoundStr = args[0].Value<string>("MaxTimeSpan");
                // MessageCreateDate is cast to string here, so the data source must hold the
                // creation date as text in DateTimeFormat; a null value casts to null and is
                // caught by the blank check.
                var msgCreateDateStr = (string)data.GetValueByName("MessageCreateDate");

                Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgCreateProximityRule: minTimespan: {lowerBoundStr}, maxTimespan: {upperBoundStr}");
                // && binds tighter than ||, so this reads: no creation date, or both bounds blank;
                // either case passes without a window check.
                if (string.IsNullOrWhiteSpace(msgCreateDateStr)
                    || string.IsNullOrWhiteSpace(lowerBoundStr)
                    && string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgCreateProximityRule: messageCreateDate is null or white space or both minTimespan and maxTimespan are null or white space.");
                    return true;
                }
                // Exactly one bound present fails, unlike the both-blank case, which passes.
                if (string.IsNullOrWhiteSpace(lowerBoundStr)
                    || string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgCreateProximityRule: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.");
                    string description = $"TimeBound.MessageCreatedProximity: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // Parsed with no style flags, so the result has unspecified kind and is subtracted
                // from local DateTime.Now as if it were local time.
                if (!DateTime.TryParseExact(msgCreateDateStr, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime msgCreateDate))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgCreateProximityRule: Invalid create date: {msgCreateDateStr}.");
                    string description = $"TimeBound.MessageCreatedProximity: Invalid create date: {msgCreateDateStr}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // Both bounds must match TimeSpanFormat; if the minimum exceeds the maximum, no
                // difference can satisfy the window below.
                if (!TimeSpan.TryParseExact(lowerBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan minTimeSpan) ||
                    !TimeSpan.TryParseExact(upperBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan maxTimeSpan))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgCreateProximityRule: Invalid minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr}.");
                    string description = $"TimeBound.MessageCreatedProximity: Invalid minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // A creation date in the future gives a negative difference, which fails any
                // non-negative minimum.
                var dateDifference = DateTime.Now - msgCreateDate;
                if (dateDifference >= minTimeSpan && dateDifference <= maxTimeSpan)
                {
                    return true;
                }
                else
                {
                    // Out of window: the reason is recorded and control falls through to the final
                    // return false.
                    string description = $"TimeBound.MessageCreatedProximity: Not within the time frame. DateDifference:{dateDifference}, minTimespan: {lowerBoundStr}, maxTimespan: {upperBoundStr}";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while OnTimeBoundMsgCreateProximityRule. ErrMsg: {ex.Message}");
                string description = $"TimeBound.MessageCreatedProximity: Exception ErrMsg: {ex.Message}";
                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
            }
            // Reached after an out-of-window result or an exception.
            return false;
        }

        /// <summary>
        /// Implements TimeBound.MessageReceiveProximity: measures from the earliest Installed
        /// transaction of the message and passes when that age lies within MinTimeSpan and
        /// MaxTimeSpan inclusive. Blank bounds are handled as in the creation-date rule, and a
        /// message with no history or no Installed entry passes.
        /// </summary>
        private static object OnTimeBoundMsgReceiveProximityRule(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            Guid msgUuid = default;
            try
            {
                msgUuid = (Guid)data.GetValueByName("MessageId");
                string lowerBoundStr = args[0].Value<string>("MinTimeSpan");
                string upperBoundStr = args[0].Value<string>("MaxTimeSpan");

                Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: minTimespan: {lowerBoundStr}, maxTimespan: {upperBoundStr}");
                if (string.IsNullOrWhiteSpace(lowerBoundStr)
                    && string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: both minTimespan and maxTimespan are null or white space.");
                    return true;
                }
                if (string.IsNullOrWhiteSpace(lowerBoundStr)
                    || string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.");
                    string description = $"TimeBound.MessageReceiveProximity: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                if (!TimeSpan.TryParseExact(lowerBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan minTimeSpan) ||
                    !TimeSpan.TryParseExact(upperBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan maxTimeSpan))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: Invalid minTimespan: {lowerBoundStr} or maxTimespan:{upperBoundStr} for message.");
                    string description = $"TimeBound.MessageReceiveProximity: Invalid minTimespan: {lowerBoundStr} or maxTimespan:{upperBoundStr} for message.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // History is fetched only after both bounds have parsed, so malformed bounds fail
                // without consulting the agent.
                IEnumerable<TransactionItem> history = ((IMessageTransactionAgent)data.GetValueByName("TransactionAgent")).GetHistory(msgUuid);
                if (history?.Any() != true)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: No history for msg.");
                    return true;
                }

                // Sorted ascending before filtering, so First below is the earliest install and a
                // later install does not reset the age. Example: installed 30 hours ago with
                // bounds "1:0:00:00" and "2:0:00:00" gives 30h, inside the window, so it passes.
                var receiveHistory = history.OrderBy<TransactionItem, DateTime>(d => d.Occurance).Where<TransactionItem>(h => h.Type == TransactionType.Installed);
                if (!receiveHistory.Any())
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: Message did not received yet.");
                    return true;
                }
                else
                {
                    var receivedDateDifference = DateTime.Now - receiveHistory.First().Occurance;

                    // Falling on either side of the inclusive window fails, whether the install is
                    // too recent or too old.
                    if (receivedDateDifference < minTimeSpan || receivedDateDifference > maxTimeSpan)
                    {
                        Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundMsgReceiveProximityRule: Not enough time has passed since message.");
                        string description = $"TimeBound.MessageReceiveProximity: Not enough time has passed since message." +
                                                $"receivedDateDifference：{receivedDateDifference}, minTimespan: {lowerBoundStr}, maxTimespan:{upperBoundStr} ";
                        ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while OnTimeBoundMsgReceiveProximityRule. ErrMsg: {ex.Message}");
                string description = $"TimeBound.MessageReceiveProximity: Exception ErrMsg: {ex.Message}";
                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                return false;
            }
            // Reached when the install age is inside the window.
            return true;
        }

        /// <summary>
        /// Implements TimeBound.OOBEProximity: passes when the time elapsed since OobeDateTime,
        /// which Evaluate fills from the machine's FirstRunDate, lies within MinTimeSpan and
        /// MaxTimeSpan inclusive; blank and malformed bounds behave as in the other proximity
        /// rules.
        /// </summary>
        private static object OnTimeBoundOOBEProximityRule(IJsonLogicProcessor processor, JToken[] args, object data)
        {
            Guid msgUuid = default;
            try
            {
                msgUuid = (Guid)data.GetValueByName("MessageId");
                string lowerBoundStr = args[0].Value<string>("MinTimeSpan");
                string upperBoundStr = args[0].Value<string>("MaxTimeSpan");
                // Unboxed as DateTimeOffset, so the data source must hold exactly that type; a
                // null or a value of another type throws and the catch fails the rule.
                DateTimeOffset oobeDatetime = (DateTimeOffset)data.GetValueByName("OobeDateTime");

                Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundOOBEProximityRule: minTimespan: {lowerBoundStr}, maxTimespan: {upperBoundStr}");
                if (string.IsNullOrWhiteSpace(lowerBoundStr)
                    && string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundOOBEProximityRule: both minTimespan and maxTimespan are null or white space.");
                    return true;
                }
                if (string.IsNullOrWhiteSpace(lowerBoundStr)
                    || string.IsNullOrWhiteSpace(upperBoundStr))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundOOBEProximityRule: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.");
                    string description = $"TimeBound.OOBEProximity: minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr} are null or white space.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                if (!TimeSpan.TryParseExact(lowerBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan minTimeSpan) ||
                  !TimeSpan.TryParseExact(upperBoundStr, TimeSpanFormat, CultureInfo.InvariantCulture, out TimeSpan maxTimeSpan))
                {
                    Logger.Log(Logger.LogSeverity.Info, $"OnTimeBoundOOBEProximityRule: Invalid minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr}.");
                    string description = $"TimeBound.OOBEProximity: Invalid minTimespan: {lowerBoundStr} or maxTimespan: {upperBoundStr}.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                    return false;
                }

                // Converting DateTime.Now to DateTimeOffset attaches the local offset, so the
                // subtraction compares absolute instants even if the first-run date carries
                // another offset. Example: a first run 40 days ago with bounds "30:0:00:00" and
                // "60:0:00:00" passes.
                TimeSpan deltaTimespan = (DateTimeOffset)DateTime.Now - oobeDatetime;

                if (deltaTimespan >= minTimeSpan && deltaTimespan <= maxTimeSpan)
                {
                    return true;
                }
                else
                {
                    // Out of window: the reason is recorded and control falls through to the final
                    // return false.
                    string description = $"TimeBound.OOBEProximity: Not within the time frame. oobeDateDifference:{deltaTimespan}, minTimespan: {lowerBoundStr} , maxTimespan: {upperBoundStr}.";
                    ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, $"Exception while OnTimeBoundOOBEProximityRule. ErrMsg: {ex.Message}");
                string description = $"TimeBound.OOBEProximity: Exception ErrMsg: {ex.Message}";
                ErrorDescription.AddOrUpdate(msgUuid, key => description, (key, oldvalue) => description);
            }
            // Reached after an out-of-window result or an exception.
            return false;
        }
    }
}
