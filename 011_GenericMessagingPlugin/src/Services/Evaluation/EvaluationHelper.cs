/*
 * Gathers the inputs that category evaluation needs for a message: the app's category policies,
 * the settings preferences for the app, and a per-category map of recent display history. A single
 * lazily created instance holds the transaction, policy and preference sources. The first two are
 * resolved from the shared container when the instance is first requested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Preferences;
using GenericMessagingPlugin.Services.Repositories.Preference;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using Evritra.Modern.Utilities.Patterns.Ioc;

namespace GenericMessagingPlugin.Services.Evaluation
{
    public class EvaluationHelper
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when several threads
        /// request it at the same time.
        /// </summary>
        private static readonly Lazy<EvaluationHelper> Instance =
            new Lazy<EvaluationHelper>(() => new EvaluationHelper());

        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IPolicyAgent _policyAgent;
        private readonly IMessagePreferenceAgent _preferenceAgent;

        /// <summary>
        /// Runs only through the Lazy above, so the two agents are taken from the container as it
        /// stands at the first GetInstance call.
        /// </summary>
        private EvaluationHelper()
        {
            // no constructor param, use reflection to create those instances
            var container = InstanceContainer.GetInstance();
            _transactionAgent = container.Resolve<IMessageTransactionAgent>();
            _policyAgent = container.Resolve<IPolicyAgent>();
            _preferenceAgent = new MessagePreferenceRepository();
        }

        public static EvaluationHelper GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Gets the category policies asynchronous.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns></returns>
        public async Task<IEnumerable<CategoryGetPreference>> GetAppCategoryPoliciesAsync(Message message)
        {
            // A null message yields an empty list rather than a policy query.
            if (message != null)
            {
                return await _policyAgent.GetAppCategoryPoliciesAsync(message.Association);
            }

            return new List<CategoryGetPreference>();
        }

        /// <summary>
        /// Gets the preferences by application.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <returns></returns>
        public IEnumerable<PreferenceItem> GetPreferencesByApp(MessagingConfiguration config)
        {
            if (config?.CategoryList?.Any() == true)
            {
                // Only the first category's AppId is used, so the preferences cover the app of
                // that first entry.
                return _preferenceAgent.GetPreferencesByApp(config.CategoryList[0].AppId);
            }

            return new List<PreferenceItem>();
        }

        /// <summary>
        /// Gets the category display history.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="categories">The categories.</param>
        /// <returns></returns>
        public Dictionary<string, IEnumerable<TransactionItem>> GetCategoryDisplayHistory(MessagingConfiguration config, IEnumerable<string> categories)
        {
            // Evaluate reads this map with the indexer, so every category it will be asked about
            // must be passed in categories. With no configured categories, the map stays empty.
            var returnValue = new Dictionary<string, IEnumerable<TransactionItem>>();

            if (config?.CategoryList?.Any() == true)
            {
                foreach (var category in categories)
                {
                    //get each category's id
                    var categoryEntity = config.CategoryList.FirstOrDefault(c => c.CategoryId.Equals(category, StringComparison.InvariantCultureIgnoreCase));

                    //get each category's time duration
                    TimeSpan timeSpanSession;

                    // A category missing from the configuration, or one whose SessionDuration is
                    // not in d:h:mm:ss form, still gets an entry: an empty list, so the key
                    // exists.
                    if (categoryEntity != null && TimeSpan.TryParseExact(categoryEntity.SessionDuration, @"d\:h\:mm\:ss", CultureInfo.InvariantCulture, out timeSpanSession))
                    {
                        // History is requested for the Displayed transaction type over the session
                        // duration, so Evaluate's counts cover only the current session. Repeated
                        // category names overwrite the same key instead of throwing.
                        returnValue[category] = _transactionAgent.GetHistoryForCategory(category, TransactionType.Displayed, timeSpanSession);
                    }
                    else
                    {
                        returnValue[category] = new List<TransactionItem>();
                    }
                }
            }

            return returnValue;
        }
    }
}
