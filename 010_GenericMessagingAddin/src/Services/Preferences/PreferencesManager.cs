/*
 * Answers and applies per-app messaging preference requests by combining three sources: the
 * configured categories, the policy agent's category values and the user's stored choices. The get
 * path merges category ids from all three and resolves each one. The set path refuses categories
 * the policy manages, writes the rest through the message preference agent, and reports which ones
 * it could not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand;
using GenericMessagingAddin.Services.Repositories.Preference;
using UserPreference = Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences.Preference;

namespace GenericMessagingAddin.Services.Preferences
{
    /// <summary>
    /// The messaging preference of each category of an app: a category that the policy gives a value
    /// (anything but NotSet: DisableAll, the enterprise toast switch or the category's own value) has
    /// that value and cannot be set; otherwise the user's choice, and with none, Enabled.
    /// </summary>
    public class PreferencesManager
    {
        private readonly IPolicyAgent _policyAgent;
        private readonly GenericMessagingPlugin.Services.Preferences.IUserPreferenceAgent _userPreferenceAgent;
        private readonly IMachineInformationAgent _machineInformationAgent;
        private readonly IConfigAgent _configAgent;
        private readonly IMessagePreferenceAgent _messagePreferenceAgent;

        internal PreferencesManager(IPolicyAgent policyAgent, GenericMessagingPlugin.Services.Preferences.IUserPreferenceAgent userPreferenceAgent,
            IMachineInformationAgent machineInformationAgent, IConfigAgent configAgent, IMessagePreferenceAgent messagePreferenceAgent)
        {
            _policyAgent = policyAgent;
            _userPreferenceAgent = userPreferenceAgent;
            _machineInformationAgent = machineInformationAgent;
            _configAgent = configAgent;
            _messagePreferenceAgent = messagePreferenceAgent;
        }

        public async Task<MessagingPreferenceGetResponse> GetMessagingPreferenceAsync(MessagingPreferenceGetRequest request)
        {
            var appId = request?.AppId;
            var config = await _configAgent.GetConfigurationAsync();
            var policies = await _policyAgent.GetAppCategoryPoliciesAsync(appId) ?? new List<CategoryGetPreference>();
            var userPreferences = _userPreferenceAgent.GetAppCategoryPreferences(appId);
            // Category ids are gathered from this app's config entries, the policies and the
            // user's choices. Blank ids are dropped and duplicates are merged case-insensitively,
            // keeping the first spelling, so config "News" and user "NEWS" give the single id
            // "News".
            var categoryIds = (config?.CategoryList ?? new Category[0])
                .Where(c => string.Equals(c.AppId, appId, StringComparison.OrdinalIgnoreCase)).Select(c => c.CategoryId)
                .Concat(policies.Select(p => p.CategoryId)).Concat(userPreferences.Select(p => p.CategoryId))
                .Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase);
            // A policy entry with a real value is returned as it stands. Otherwise a new entry is
            // built that is Disabled only when the user's stored choice is Disabled, and Enabled
            // in every other case, including when there is no choice at all.
            var categories = categoryIds.Select(id =>
                policies.FirstOrDefault(p => p.Value != Preference.NotSet && string.Equals(p.CategoryId, id, StringComparison.OrdinalIgnoreCase))
                ?? new CategoryGetPreference
                {
                    CategoryId = id,
                    Value = userPreferences.FirstOrDefault(p => string.Equals(p.CategoryId, id, StringComparison.OrdinalIgnoreCase))?.Value == UserPreference.Disabled
                        ? Preference.Disabled : Preference.Enabled
                });
            return new MessagingPreferenceGetResponse { AppPreference = new ApplicationPreference { AppId = appId, CategoryList = categories.ToArray() } };
        }

        public async Task<MessageRequestResult> SetPreferenceAsync(MessagingPreferenceSetRequest request)
        {
            var appId = request?.AppPreference?.AppId;
            // A missing request, a blank app id or an absent category list fails at once, before
            // the policies are read. An empty list passes this check and ends in Success.
            if (string.IsNullOrWhiteSpace(appId) || request.AppPreference.CategoryList == null)
            {
                return new MessageRequestResult { Result = Result.Fail, Description = "Invalid request data" };
            }
            var managed = (await _policyAgent.GetAppCategoryPoliciesAsync(appId) ?? new List<CategoryGetPreference>())
                .Where(p => p.Value != Preference.NotSet).Select(p => p.CategoryId).ToList();
            var refused = new List<string>();
            foreach (var category in request.AppPreference.CategoryList)
            {
                // Each category is tried on its own, and the loop goes on after a refusal. With A
                // managed and B stored, B is written and the result still fails, naming A. A
                // category is also refused when the agent reports that it could not store the
                // item.
                if (managed.Contains(category.CategoryId, StringComparer.OrdinalIgnoreCase)
                    || !_messagePreferenceAgent.AddToPreference(new PreferenceItem(appId, category.CategoryId, category.Value == Preference.Disabled || category.Value == Preference.DisallowAlways ? 0 : 1)))
                {
                    refused.Add(category.CategoryId);
                }
            }
            return refused.Any()
                ? new MessageRequestResult { Result = Result.Fail, Description = "Not set (managed by policy or not stored): " + string.Join(",", refused) }
                : new MessageRequestResult { Result = Result.Success, Description = "Preference set" };
        }
    }
}
