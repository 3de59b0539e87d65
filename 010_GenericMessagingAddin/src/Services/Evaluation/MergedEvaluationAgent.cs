/*
 * Decides whether one message can be shown by running a fixed chain of checks and stopping at the
 * first one that does not pass. The checks run in this order: request-required match, format
 * version, revocation against the configuration, associated app, display dates, rules against
 * machine information and transactions, the audience-test flag, and finally category policies.
 * Each failing check maps to a Fail result tagged with its own ReasonType. Missing configuration
 * or machine information, or any thrown exception, gives Unknown instead. The dependencies are
 * resolved once, in the constructor, from the shared instance container.
 */
using System;
using System.Threading.Tasks;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Cloud;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Services.Repositories.Schedule;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.VantageService.Utilities;

namespace GenericMessagingAddin.Services.Evaluation
{
    /// <summary>
    /// MergedEvaluationAgent is temporary solution before we create separate Evaluation object 'EvaluationResult',
    /// which will host evaluation result for each aspect of messages, like display time, purchased products, etc.
    /// Currently, we only care whether message is applicable at all.
    /// </summary>
    public class MergedEvaluationAgent : IMessageEvaluationAgent
    {
        private readonly IConfigAgent _configAgent;
        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IPolicyAgent _policyAgent;
        private readonly IMessagePreferenceAgent _preferenceAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;
        private readonly IMessageRespository _messageRepository;
        private readonly ICampaignDigestManager _campaignDigestManager;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;

        public MergedEvaluationAgent()
        {
            // Dependencies are looked up once here and kept in readonly fields, so an existing
            // agent does not see later changes to the container's registrations.
            var instanceContainer = InstanceContainer.GetInstance();
            _configAgent = instanceContainer.Resolve<IConfigAgent>();
            _transactionAgent = instanceContainer.Resolve<IMessageTransactionAgent>();
            _policyAgent = instanceContainer.Resolve<IPolicyAgent>();
            _machineInformationAgent = instanceContainer.Resolve<IMachineInformationAgent>();
            _messageRepository = instanceContainer.Resolve<IMessageRespository>();
            _campaignDigestManager = instanceContainer.Resolve<ICampaignDigestManager>();
            _noRequestedMessageScheduleAgent = instanceContainer.Resolve<INoRequestedMessageScheduleAgent>();
            // Unlike the other dependencies, the preference agent is created directly rather than
            // taken from the container.
            _preferenceAgent = new MessagePreferenceRepository();
        }

        /// <summary>
        /// Public entry point. Any exception from the check chain, including the awaited
        /// configuration and policy calls, is logged and turned into Unknown with ReasonType.Error
        /// and empty strings, so callers receive a result instead of an exception.
        /// </summary>
        public async Task<MergedEvalResult> EvaluateMessageAsync(Message message, bool isRequestRequired)
        {
            try
            {
                return await EvaluateMessage(message, isRequestRequired);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"MessageEvalAgent: Exception while evaluating message {message.Title}-{message.Id}. ErrMsg:{ex.Message}");
                return new MergedEvalResult(EvaluationResult.Unknown, ReasonType.Error, "", "");
            }
        }

        private async Task<MergedEvalResult> EvaluateMessage(Message message, bool isRequestRequired)
        {
            // The request-required check comes first because it needs no configuration, so a
            // message fetched for the wrong kind of request is rejected before any async work. For
            // example, a header of "true" with isRequestRequired false gives Fail with
            // ReasonType.RequestRequired and the reason text "RequestMismatch".
            var requestRequiredResult = RequestRequiredAgent.Evaluate(message.RequestRequired, isRequestRequired);
            if (requestRequiredResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: RequestRequired: Message {message.Title} is NOT applicable. Result: {requestRequiredResult.OverallResult}. Reason: {requestRequiredResult.Reason}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.RequestRequired, requestRequiredResult.Reason.ToString(), "");
            }

            var formatVersionResult = FormatVersionAgent.Evaluate(message.FormatVersion);
            if (formatVersionResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: FormatVersion: Message {message.Title} is NOT applicable. Result: {formatVersionResult.OverallResult}. Reason: {formatVersionResult.Reason}, Description: {formatVersionResult.ExtraInfo}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.IncompatibleFormatVersion, formatVersionResult.Reason.ToString(), formatVersionResult.ExtraInfo);
            }

            // Both the configuration and the machine information are fetched before the null
            // check, because the revocation, rules and category checks below depend on them.
            var config = await _configAgent.GetConfigurationAsync();
            var machineInfo = _machineInformationAgent.GetSystemInformation();
            // Missing data gives Unknown rather than Fail, so the message is not marked
            // inapplicable only because its inputs could not be read.
            if (machineInfo == null || config == null)
            {
                LogUtil.Logger.Error($"MergedEvalAgent: Unable to evaluate {message.Title} because invalid machine info or config");
                return new MergedEvalResult(EvaluationResult.Unknown, ReasonType.MissingData, "invalid machine info or config", "");
            }

            // The revocation list comes from the loaded configuration. Only after it is available
            // can a revoked id be caught.
            var revokedResult = RevokedAgent.Evaluate(message.Id, config.RevokedItemList);
            if (revokedResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: Revoked: Message {message.Title} is NOT applicable. Result: {revokedResult.OverallResult}. Reason: {revokedResult.Reason}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Revoked, revokedResult.Reason.ToString(), "");
            }

            var associatedAppResult = AssociatedAppEvaluationAgent.Evaluate(message);
            if (associatedAppResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: AssociatedApp: Message {message.Title} is NOT applicable. Result: {associatedAppResult.OverallResult}. Reason: {associatedAppResult.Reason}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.AssociatedApp, associatedAppResult.Reason.ToString(), "");
            }

            var displayDateResult = DisplayDateEvaluationAgent.Evaluate(message.DisplayStartDate, message.DisplayEndDate);
            if (displayDateResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: DisplayDate: Message {message.Title} is NOT applicable. Result: {displayDateResult.OverallResult}. Reason: {displayDateResult.Reason}, Description: {displayDateResult.ExtraInfo}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.DisplayDate, displayDateResult.Reason.ToString(), displayDateResult.ExtraInfo);
            }

            // Rules are checked against the machine information and the transaction agent, so
            // their outcome can depend on the installed system and on past transactions.
            var rulesResult = RulesEvaluationAgent.Evaluate(message, machineInfo, _transactionAgent);
            if (rulesResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: Rules: Message {message.Title} is NOT applicable. Result: {rulesResult.OverallResult}. Reason: {rulesResult.Reason}, Description: {rulesResult.ExtraInfo}");
                // The rules reason and extra info are logged only. The returned result carries
                // just ReasonType.Rules, with empty strings.
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Rules, "", "");
            }

            // Audience-test messages are rejected only after every earlier check has passed. The
            // AudienceTestDismissed action event is therefore recorded only for messages that
            // would otherwise have gone on to the category check.
            if (message.AudienceTest)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: Message {message.Title} is NOT applicable cause it is AudienceTest message");
                var messagingEvent = EventFactory.CreateMessageActionEvent(message.Association, message.Id.ToString(), message.Title, message.SourceType.ToString(), message.SessionId, EventFactory.Constants.ActionType.AudienceTestDismissed, "", "", "");
                EventLogger.GetInstance().Log(messagingEvent);
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.AudienceTest, "AudienceTest is true", "");
            }

            //category might requires online campaigndigest fetching which is time consuming
            var categoryResult = await CategoryEvaluationAgent.Evaluate(message, config, await _policyAgent.GetAppCategoryPoliciesAsync(message.Association),
                EvaluationHelper.GetInstance().GetPreferencesByApp(config), EvaluationHelper.GetInstance().GetCategoryDisplayHistory(config, new[] { message.Category }),
                _messageRepository, _campaignDigestManager, _noRequestedMessageScheduleAgent);
            // Category is evaluated last, using the policies for the message's association, the
            // per-app preferences and the display history for the message's own category. All of
            // these are gathered before the evaluation starts. On failure, both the reason and the
            // extra info are passed into the result.
            if (categoryResult.OverallResult != EvaluationResult.Pass)
            {
                LogUtil.Logger.Info($"MergedEvalAgent: Category: Message {message.Title} is NOT applicable. Result: {categoryResult.OverallResult}. Reason: {categoryResult.Reason}, Description: {categoryResult.ExtraInfo}");
                return new MergedEvalResult(EvaluationResult.Fail, ReasonType.Category, categoryResult.Reason.ToString(), categoryResult.ExtraInfo);
            }

            // Pass is returned only when every check above has passed, with ReasonType.Pass and
            // empty reason strings.
            return new MergedEvalResult(EvaluationResult.Pass, ReasonType.Pass, "", "");
        }
    }
}
