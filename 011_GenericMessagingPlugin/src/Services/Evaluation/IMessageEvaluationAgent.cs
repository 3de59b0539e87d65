using System.Collections.Generic;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Repositories;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Services.Repositories.Messages;
using System.Threading.Tasks;
using GenericMessagingPlugin.Services.Cloud;
using GenericMessagingPlugin.Shared;

namespace GenericMessagingPlugin.Services.Evaluation
{
	/// <summary>
	/// With a given Message, category policies, transaction history, machine information,
	/// conduct evaluation on whether to display this message or not.
	/// Also, appropriate rules are evaluated against active session context.
	/// Rule engine is expected to run.
	/// </summary>
	public interface IMessageEvaluationAgent
	{
		/// <summary>
		/// With a given message, category policies, transaction history, machine information,
		/// conduct evaluation on whether to display this message or not.
		/// Also, appropriate rules are evaluated against active session context.
		/// Rule engine is expected to run.
		/// </summary>
		/// <param name="message">Message to evaluate</param>
		/// <param name="requestRequired">If true, calling GetMessage after AddMessage will not satisfy the message request pre-requisite.  The user must explicitly trigger.</param>
		/// <param name="config">Configuration settings.</param>
		/// <param name="machineInfo">Hardware machine information.</param>
		/// <param name="categoryPolicies">List of category policies.</param>
		/// <param name="preferenceItems">User set preferences in the local app.</param>
		/// <param name="categoryToDisplayHistoryMap">Message transaction history per category.</param>
		/// <param name="messageRepository">The message repository.</param>
		/// <param name="campaignDigestManager">The Cms message digest</param>
		/// <param name="noRequestedMessageScheduleAgent">The agent for the no requested messages schedule repository</param>
		/// <returns>A task that represents the asynchronous operation.</returns>
		Task<MergedEvalResult> EvaluateMessageAsync( 
			Message message,
			bool requestRequired,
			MessagingConfiguration config,
			MachineInformation machineInfo,
			IEnumerable<CategoryGetPreference> categoryPolicies,
			IEnumerable<PreferenceItem> preferenceItems,
			Dictionary<string, IEnumerable<TransactionItem>> categoryToDisplayHistoryMap,
			IMessageRespository messageRepository,
			ICampaignDigestManager campaignDigestManager,
			INoRequestedMessageScheduleAgent noRequestedMessageScheduleAgent);
	}
}
