/*
 * Merges three sources into one value per category of an app: the configuration's category list,
 * the policy agent's values and the user's stored choices. Reads and writes share one rule: a
 * policy value other than NotSet wins. GetAppCategoryValuesAsync returns that policy value in
 * place of the user's choice, and SetPreferenceAsync refuses to store a choice for such a
 * category. Category IDs are compared without regard to case throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using GenericMessagingPlugin.Services.Repositories.Preference;

namespace GenericMessagingPlugin.Services.Preferences
{
    /// <summary>
    /// The messaging preference of each category of an app: a category that the policy gives a value
    /// (anything but NotSet: DisableAll, the enterprise toast switch or the category's own value) has
    /// that value and cannot be set; otherwise the user's choice, and with none, Enabled.
    /// </summary>
    internal class PreferencesManager : IPreferencesManager
    {
        private readonly IPolicyAgent _policyAgent;
        private readonly IUserPreferenceAgent _userPreferenceAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;
        private readonly IConfigAgent _configAgent;
        private readonly IMessagePreferenceAgent _messagePreferenceAgent;

        public PreferencesManager(IPolicyAgent policyAgent, IUserPreferenceAgent userPreferenceAgent, IMachineInformationAgent machineInformationAgent,
            IConfigAgent configAgent, IMessagePreferenceAgent messagePreferenceAgent)
        {
            _policyAgent = policyAgent;
            _userPreferenceAgent = userPreferenceAgent;
            _machineInformationAgent = machineInformationAgent;
            _configAgent = configAgent;
            _messagePreferenceAgent = messagePreferenceAgent;
        }

        public async Task<List<CategoryGetPreference>> GetAppCategoryValuesAsync(string appId)
        {
            var config = await _configAgent.GetConfigurationAsync();
            // A null policy list is treated as empty, so an app with no policies falls through to
            // the user's choices.
            var policies = await _policyAgent.GetAppCategoryPoliciesAsync(appId) ?? new List<CategoryGetPreference>();
            var userPreferences = _userPreferenceAgent.GetAppCategoryPreferences(appId);
            // Collects every category ID named by any of the three sources and drops null or empty
            // IDs. Distinct keeps the first spelling of each ID it meets, with the config's IDs
            // met first.
            var categoryIds = (config?.CategoryList ?? new Category[0])
                .Where(c => string.Equals(c.AppId, appId, StringComparison.OrdinalIgnoreCase)).Select(c => c.CategoryId)
                .Concat(policies.Select(p => p.CategoryId)).Concat(userPreferences.Select(p => p.CategoryId))
                .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase);
            // Example: policy A=Disabled and B=NotSet, user B=Disabled, and the config also lists
            // C. A returns the policy object itself. B gets the user's Disabled, because a NotSet
            // policy is ignored. C has no choice at all and gets Enabled.
            return categoryIds.Select(id =>
                policies.FirstOrDefault(p => p.Value != Preference.NotSet && string.Equals(p.CategoryId, id, StringComparison.OrdinalIgnoreCase))
                ?? new CategoryGetPreference
                {
                    CategoryId = id,
                    Value = userPreferences.FirstOrDefault(p => string.Equals(p.CategoryId, id, StringComparison.OrdinalIgnoreCase))?.Value ?? Preference.Enabled
                }).ToList();
        }

        public async Task<MessagingPreferenceGetResponse> GetMessagingPreferenceAsync(MessagingPreferenceGetRequest request)
        {
            return new MessagingPreferenceGetResponse
            {
                AppPreference = new ApplicationPreference { AppId = request.AppId, CategoryList = (await GetAppCategoryValuesAsync(request.AppId)).ToArray() }
            };
        }

        public async Task<MessageRequestResult> SetPreferenceAsync(MessagingPreferenceSetRequest request)
        {
            var appId = request?.AppPreference?.AppId;
            if (string.IsNullOrWhiteSpace(appId) || request.AppPreference.CategoryList == null)
            {
                return new MessageRequestResult { Result = Result.Failure, Description = "Invalid request data" };
            }
            // Only the managed categories' IDs are kept; the Contains check below compares them
            // without regard to case.
            var managed = (await _policyAgent.GetAppCategoryPoliciesAsync(appId) ?? new List<CategoryGetPreference>())
                .Where(p => p.Value != Preference.NotSet).Select(p => p.CategoryId).ToList();
            var refused = new List<string>();
            foreach (var category in request.AppPreference.CategoryList)
            {
                // Only Disabled and DisallowAlways are stored as 0; every other value, NotSet and
                // Enabled included, is stored as 1.
                var enabled = category.Value == Preference.Disabled || category.Value == Preference.DisallowAlways ? 0 : 1;
                // A managed category short-circuits the check, so AddToPreference is never called
                // for it; a false return from the store also refuses the category.
                if (managed.Contains(category.CategoryId, StringComparer.OrdinalIgnoreCase)
                    || !_messagePreferenceAgent.AddToPreference(new PreferenceItem(appId, category.CategoryId, enabled)))
                {
                    refused.Add(category.CategoryId);
                }
            }
            // The loop does not stop at a refusal, so the other categories are still stored. With
            // X managed and Y stored, the result is Failure naming only X, while Y's choice is
            // kept.
            return refused.Any()
                ? new MessageRequestResult { Result = Result.Failure, Description = "Not set (managed by policy or not stored): " + string.Join(",", refused) }
                : new MessageRequestResult { Result = Result.Success, Description = "Preference set" };
        }
    }
}
