/*
 * Decides whether a message may be shown by running a fixed sequence of checks and stopping at the
 * first one that does not pass: request-required match, format version, revocation, associated
 * app, display dates, rules, audience-test flag and, last, category policy. Each failure is logged
 * and mapped to a MergedEvalResult that names the failing stage and carries that stage's own
 * reason text and any extra information. A Pass result is returned only when all stages pass.
 * RequestRequiredAgent and RevokedAgent, defined alongside, are two of those stage checks and
 * return small result structs of their own. Any exception in any stage is caught and reported as
 * an Unknown result with an Error reason instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using System.Linq;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using Evritra.Modern.CoreTypes.Contracts.CategorySettings;
using GenericMessagingPlugin.Shared;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using Evritra.Modern.CoreTypes.Common.Enumerations;
using Evritra.Modern.CoreTypes.Contracts.Messaging;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Shared.Telemetry;
using GenericMessagingPlugin.Utilities;
using GenericMessagingPlugin.Services.Repositories.Messages;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Services.Repositories;

namespace GenericMessagingPlugin.Services.Evaluation
{
    public class MergedEvaluationAgent : IMessageEvaluationAgent
    {
        private readonly IMessageTransactionAgent _transactionAgent;

        /// <summary>
        /// The transaction agent is used only by the rules stage.
        /// </summary>
        public MergedEvaluationAgent(IMessageTransactionAgent transactionAgent)
        {
            _transactionAgent = transactionAgent;
        }

        /// <summary>
        /// Most parameters pass straight through to the category check. Because the stages run in
        /// order, the stage listed first decides the reported reason when several would fail.
        /// </summary>
        public async Task<MergedEvalResult> EvaluateMessageAsync(
            Message message, 
            bool isRequestRequired, 
            MessagingConfiguration config, 
            MachineInformation machineInfo, 
            IEnumerable<CategoryGetPreference> categoryPolicies,
            IEnumerable<PreferenceItem> preferenceItems,
            Dictionary<string, IEnumerable<TransactionItem>> categoryToDisplayHistoryMap,
            IMessageRespository messageRepository,
            ICampaignDigestManager campaignDigestManager,
            INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent
            )
        {
            try
            {
                #region Request-Required validation

                // The message's RequestRequired text must parse to the same value as the caller's
                // isRequestRequired flag, otherwise evaluation ends here.
                var requestRequiredResult = RequestRequiredAgent.Evaluate(message.RequestRequired, isRequestRequired);
                if (requestRequiredResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: RequestRequired: Message {message.Title} is NOT applicable. " +
                        $"Result: {requestRequiredResult.OverallResult}. Reason: {requestRequiredResult.Reason}");
                    // Reason names the stage, while the stage's own enum value is kept as text in
                    // ReasonDescription.
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.RequestRequired,
                        requestRequiredResult.Reason.ToString());
                }


                #endregion

                #region MessageFormat-Version validation

                // A missing, unparseable or newer format version stops evaluation before the
                // revocation check.
                var formatVersionResult = FormatVersionAgent.Evaluate(message.FormatVersion);
                    if (formatVersionResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: FormatVersion: Message {message.Title} is NOT applicable. " +
                        $"Result: {formatVersionResult.OverallResult}. Reason: {formatVersionResult.Reason}");
                    // ExtraInfo carries the message and supported versions when the version was
                    // too new.
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.IncompatibleFormatVersion,
                        formatVersionResult.Reason.ToString(),
                        formatVersionResult.ExtraInfo);
                }

                #endregion

                #region Revoked validation

                // A null config passes a null list, which RevokedAgent treats as nothing revoked.
                var revokedResult = RevokedAgent.Evaluate(message.Id, config?.RevokedItemList);
                if (revokedResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: Revoke: Message {message.Title} is NOT applicable. " +
                        $"Result: {revokedResult.OverallResult}. Reason: {revokedResult.Reason}");
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.Revoked,
                        revokedResult.Reason.ToString());
                }

                #endregion

                #region Associated app check

                // Only the stage's reason enum is forwarded here; no extra information is
                // attached.
                var associatedAppResult = AssociatedAppEvaluationAgent.Evaluate(message);
                if (associatedAppResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: AssociatedApp: Message {message.Title} is NOT applicable. " +
                        $"Result: {associatedAppResult.OverallResult}. Reason: {associatedAppResult.Reason}");
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.AssociatedApp,
                        associatedAppResult.Reason.ToString());
                }

                #endregion

                #region Display date validation

                // Start and end dates are checked together, and the date check's ExtraInfo is
                // forwarded on failure.
                var displayDateResult = DisplayDateEvaluationAgent.Evaluate(message.DisplayStartDate, message.DisplayEndDate);
                if (displayDateResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: DisplayDate: Message {message.Title} is NOT applicable. " +
                        $"Result: {displayDateResult.OverallResult}. Reason: {displayDateResult.Reason}");
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.DisplayDate,
                        displayDateResult.Reason.ToString(),
                        displayDateResult.ExtraInfo);
                }

                #endregion

                #region Rules check

                // Takes the machine information and the transaction agent given to the
                // constructor; its ExtraInfo is forwarded on failure.
                var rulesResult = RulesEvaluationAgent.Evaluate(message, machineInfo, _transactionAgent);
                if (rulesResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: Rules: Message {message.Title} is NOT applicable. " +
                        $"Result: {rulesResult.OverallResult}. Reason: {rulesResult.Reason}");
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.Rules,
                        rulesResult.Reason.ToString(),
                        rulesResult.ExtraInfo);
                }

                #endregion

                #region AudienceTest check

                // An AudienceTest message that passed the earlier checks always fails here, and
                // unlike the other stages an Ignore action event is logged for it.
                if (message.AudienceTest)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: Message {message.Title} is NOT applicable cause it is AudienceTest message");
                    var audienceTestMessageEvent = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, 
                        message.SourceType.ToString(), message.SessionId, EventFactory.Constants.ActionType.Ignore);
                    EventLogger.GetInstance().Log(audienceTestMessageEvent);
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.AudienceTest,
                        $"AudienceTest is true");
                }
                #endregion

                #region Category check
                // The only awaited stage; it receives the preferences, display history,
                // repositories and scheduler, and runs only for messages that passed every earlier
                // check.
                var categoryResult = await CategoryEvaluationAgent.Evaluate(
                    message, config, categoryPolicies, preferenceItems, categoryToDisplayHistoryMap,
                    messageRepository, campaignDigestManager, noRequestedMessageScheduleAgent);
                if (categoryResult.OverallResult != EvaluationResult.Pass)
                {
                    Logger.Log(
                        Logger.LogSeverity.Info,
                        $"MergedEvalAgent: Category: Message {message.Title} is NOT applicable. " +
                        $"Result: {categoryResult.OverallResult}. Reason: {categoryResult.Reason}");
                    return new MergedEvalResult(
                        EvaluationResult.Fail,
                        ReasonType.Category,
                        categoryResult.Reason.ToString(),
                        categoryResult.ExtraInfo);
                }
                #endregion

                // Reached only when every stage passed, so no reason text is attached.
                return new MergedEvalResult(
                    EvaluationResult.Pass,
                    ReasonType.Pass);
            }
            catch (Exception ex)
            {
                // A null message also ends up here, because the first stage reads
                // message.RequestRequired.
                Logger.Log(ex, $"MessageEvalAgent: Exception while evaluating message {message?.Id}");
                return new MergedEvalResult(
                    EvaluationResult.Unknown,
                    ReasonType.Error);
            }
        }
    }

    #region RequestRequired

    /// <summary>
    /// Compares a message's RequestRequired text with the caller's flag saying whether the current
    /// request requires it.
    /// </summary>
    public static class RequestRequiredAgent
    {
        public static RequestRequiredResult Evaluate(string messageRequestRequired, bool isRequestRequired)
        {
            // Blank or null text skips parsing and fails as RequestMissing.
            if (!string.IsNullOrWhiteSpace(messageRequestRequired))
            {
                bool? parsedRequestRequired = null;

                if (bool.TryParse(messageRequestRequired, out bool parsedRequestRequiredValue))
                {
                    parsedRequestRequired = parsedRequestRequiredValue;
                }

                // An unparseable value stays null and so equals neither bool: "yes" fails as
                // RequestMismatch, while "True" with isRequestRequired true passes.
                if (parsedRequestRequired != isRequestRequired)
                {
                    return new RequestRequiredResult(
                    EvaluationResult.Fail,
                    ReasonType.RequestMismatch);
                }
            }
            else
            {
                return new RequestRequiredResult(
                EvaluationResult.Fail,
                ReasonType.RequestMissing);
            }

            // Reached only when the text parsed and matched the flag.
            return new RequestRequiredResult(EvaluationResult.Pass, ReasonType.Unknown);
        }

        public enum ReasonType
        {
            Unknown = 0,
            RequestMismatch = 1,
            RequestMissing = 2
        }

        /// <summary>
        /// MergedEvaluationAgent keeps OverallResult for its check and Reason only as text.
        /// </summary>
        public struct RequestRequiredResult
        {
            public RequestRequiredResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }

            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }
        }
    }

    #endregion

    #region Revoke

    /// <summary>
    /// Fails a message whose id appears in the configured revoked item list.
    /// </summary>
    public static class RevokedAgent
    {
        public static RevokedResult Evaluate(Guid messageId, Item[] revokedItemList)
        {
            // A null or empty list revokes nothing.
            if (revokedItemList == null || !revokedItemList.Any())
            {
                return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
            }

            foreach (Item revokedItem in revokedItemList)
            {
                // The Guid is turned into its default hyphenated text and compared
                // case-insensitively, so an ItemId written in upper case still matches.
                if (revokedItem.ItemId.Equals(messageId.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new RevokedResult(EvaluationResult.Fail, ReasonType.Revoked);
                }
            }

            // Reached when no entry matched the message id.
            return new RevokedResult(EvaluationResult.Pass, ReasonType.Unknown);
        }

        public enum ReasonType
        {
            Unknown = 0,
            Revoked = 1
        }

        public struct RevokedResult
        {
            public RevokedResult(EvaluationResult result, ReasonType reason)
            {
                OverallResult = result;
                Reason = reason;
            }

            public EvaluationResult OverallResult { get; }

            public ReasonType Reason { get; }
        }
    }

    #endregion
}
