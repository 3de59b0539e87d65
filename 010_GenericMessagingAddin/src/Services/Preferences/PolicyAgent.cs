/*
 * Builds a per-category messaging preference list for an app by combining policy values read from
 * the registry with the category list from the messaging configuration. The commercial association
 * id reads one fixed group-policy key, and its toast-off flag sets every category to the same
 * value. Any other id reads a per-app key: a DisableAll flag disables every category; otherwise
 * each category is looked up by its own id. A missing registry key, a missing configuration or an
 * empty category list all yield an empty list.
 */
using GenericMessagingAddin.PayloadTypes.Messaging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Shared;

namespace GenericMessagingAddin.Services.Preferences
{
    public class PolicyAgent : IPolicyAgent
    {
        private readonly IConfigAgent _configAgent;
        /// <summary>
        /// Created in the constructor as RegistrySystem rather than injected, so every lookup in
        /// this class goes to the real registry.
        /// </summary>
        private readonly IContainerSystem _registryAgent;

        private static readonly string DisableAllValueName = "DisableAll";
        private static readonly string CommercialDisableAllValueName = "TurnOffToastMessage";
        /// <summary>
        /// Compared case-insensitively with the app id to choose the commercial branch.
        /// </summary>
        private static readonly string CommercialVantageAssociation = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        /// <summary>
        /// Fixed key for the commercial branch; unlike PrivacyPolicyRegistryKey it takes no app id.
        /// </summary>
        private static string commercialGroupPolicyRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Policies\\Evritra\\Commercial Vantage";

        /// <summary>
        /// Registry key prefix for messaging preferences.
        /// </summary>
        public static string PrivacyPolicyRegistryKey = @"HKEY_LOCAL_MACHINE\Software\Policies\Evritra\{0}\Messaging";

        public PolicyAgent(IConfigAgent configAgent)
        {
            _configAgent = configAgent;
            _registryAgent = new RegistrySystem();
        }

        public async Task<List<CategoryGetPreference>> GetAppCategoryPoliciesAsync(string appId)
        {
            List<CategoryGetPreference> categoryPreferenceList = new List<CategoryGetPreference>();

            // Only the commercial association, in any casing, takes this branch; null, empty and
            // all other ids go to the else branch.
            if (!string.IsNullOrEmpty(appId) && CommercialVantageAssociation.Equals(appId, System.StringComparison.InvariantCultureIgnoreCase))
            {
                IContainer messagingRegistryKey = _registryAgent.LoadContainer(commercialGroupPolicyRegistryKey);
                if (messagingRegistryKey == null)
                {
                    return categoryPreferenceList;
                }
                // The configuration is fetched only after the key is found, so a missing key skips
                // this call.
                var config = await _configAgent.GetConfigurationAsync();
                if (config == null || config.CategoryList == null || !config.CategoryList.Any())
                {
                    return categoryPreferenceList;
                }

                List<Category> categoryTypes = config.CategoryList.ToList();
                // Only a value of 1 disables; an absent value or any other number, such as 0 or 2,
                // makes every category Enabled. IsManaged is never set in this branch.
                int? disableAllValue = messagingRegistryKey.GetValue(CommercialDisableAllValueName)?.GetValueAsInt();
                var policyValue = disableAllValue == 1 ? Preference.Disabled : Preference.Enabled;
                foreach (Category category in categoryTypes)
                {
                    CategoryGetPreference commercialCategoryPreference = new CategoryGetPreference()
                    {
                        CategoryId = category.CategoryId,
                        Value = policyValue
                    };
                    categoryPreferenceList.Add(commercialCategoryPreference);
                }
            }
            else
            {
                // Whitespace-only ids stop here, before the id is formatted into a key path.
                if (string.IsNullOrWhiteSpace(appId))
                {
                    return categoryPreferenceList;
                }

                // For example, app id "App1" gives
                // HKEY_LOCAL_MACHINE\Software\Policies\Evritra\App1\Messaging.
                string subRegistryKey = string.Format(PrivacyPolicyRegistryKey, appId);
                IContainer messagingRegistryKey = _registryAgent.LoadContainer(subRegistryKey);
                if (messagingRegistryKey == null)
                {
                    return categoryPreferenceList;
                }

                MessagingConfiguration config = await _configAgent.GetConfigurationAsync();
                if (config == null || config.CategoryList == null || !config.CategoryList.Any())
                {
                    return categoryPreferenceList;
                }

                List<Category> categoryTypes = config.CategoryList.ToList();

                //Check if "DisableAll" flag is enabled, if so set value no needed to loop through policies
                int? disableAllValue = messagingRegistryKey.GetValue(DisableAllValueName)?.GetValueAsInt();
                // When DisableAll is 1, every category is Disabled and per-category values are
                // never read; IsManaged stays at its default here.
                if (disableAllValue == 1)
                {
                    foreach (Category category in categoryTypes)
                    {
                        CategoryGetPreference categoryPreference = new CategoryGetPreference()
                        {
                            CategoryId = category.CategoryId,
                            Value = Preference.Disabled
                        };
                        categoryPreferenceList.Add(categoryPreference);
                    }

                    return categoryPreferenceList;
                }

                //Loop through category individual keys
                foreach (Category category in categoryTypes)
                {
                    // A category with no value of its own keeps NotSet and stays unmanaged.
                    CategoryGetPreference categoryPreference = new CategoryGetPreference()
                    {
                        CategoryId = category.CategoryId,
                        Value = Preference.NotSet,
                    };

                    // The category id is used directly as the registry value name.
                    IContainerValue categoryPolicy = messagingRegistryKey.GetValue(category.CategoryId);
                    if (categoryPolicy != null)
                    {
                        // For example, a stored 1 gives Disabled, while 0 or 5 gives Enabled;
                        // IsManaged marks the category as set by policy.
                        categoryPreference.Value = categoryPolicy.GetValueAsInt() == 1 ? Preference.Disabled : Preference.Enabled;
                        categoryPreference.IsManaged = true;
                    }

                    categoryPreferenceList.Add(categoryPreference);
                }
            }

            // Entries follow the order of the configuration's CategoryList.
            return categoryPreferenceList;
        }
    }
}
