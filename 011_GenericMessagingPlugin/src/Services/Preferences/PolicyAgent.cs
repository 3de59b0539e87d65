/*
 * Builds a per-category messaging preference list for an app from machine-wide policy registry
 * values, using the category list returned by the config agent. One fixed app id is matched
 * case-insensitively and reads a separate key, where a single value sets every category at once.
 * Any other non-blank id reads a key built from that id. There, a disable-all value overrides
 * everything; otherwise each category id is looked up as its own value name. A missing category
 * list gives an empty result, and so does a missing key in the per-app path.
 */
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace GenericMessagingPlugin.Services.Preferences
{
    internal class PolicyAgent : IPolicyAgent
    {
        public static string PrivacyPolicyRegistryKey = @"HKEY_LOCAL_MACHINE\Software\Policies\Evritra\{0}\Messaging";

        private static readonly string DisableAllValueName = "DisableAll";
        /// <summary>
        /// Value name read under the commercial key; only a value of 1 disables every category.
        /// </summary>
        private static readonly string CommercialDisableAllValueName = "TurnOffToastMessage";

        private static readonly string CommercialVantageAssociation = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

       private static string commercialGroupPolicyRegistryKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Policies\Evritra\Commercial Vantage";
        private readonly IConfigAgent _configAgent;
        private readonly IContainerSystem _registryAgent;

        /// <summary>
        /// The registry system is constructed here rather than passed in, so callers supply only
        /// the config agent.
        /// </summary>
        public PolicyAgent(IConfigAgent configAgent)
        {
            _configAgent = configAgent;
            _registryAgent = new RegistrySystem();
        }

        /// <summary>
        /// A null, empty or whitespace-only id matches neither branch and gets an empty list.
        /// </summary>
        public async Task<List<CategoryGetPreference>> GetAppCategoryPoliciesAsync(string appId)
        {
            var categoryPreferenceList = new List<CategoryGetPreference>();
   

            // The comparison ignores case, so a differently cased id still takes this branch
            // instead of the per-app key path.
            if (!string.IsNullOrEmpty(appId) && CommercialVantageAssociation.Equals(appId, StringComparison.InvariantCultureIgnoreCase))
            {
                IContainer messagingRegistryKey = _registryAgent.LoadContainer(commercialGroupPolicyRegistryKey);

                MessagingConfiguration configuration = await _configAgent.GetConfigurationAsync();
                // With no configured categories there is nothing to attach a policy to, so an
                // empty list is returned even when the policy value exists.
                if (configuration?.CategoryList == null || !configuration.CategoryList.Any()) return categoryPreferenceList;
                var categories = configuration.CategoryList.ToList();

                // A missing key or missing value yields Showing for all categories; only exactly 1
                // yields Disabled, so 0 or 2 give Showing. IsManaged is never set in this branch.
                Preference value = messagingRegistryKey?.GetValue(CommercialDisableAllValueName)?.GetValueAsInt() == 1 ? Preference.Disabled : Preference.Showing;

                foreach (var category in categories)
                {
                    CategoryGetPreference categoryPreference = new CategoryGetPreference
                    {
                        CategoryId = category.CategoryId,
                        Value = value
                    };

                    categoryPreferenceList.Add(categoryPreference);
                }
            }
            else if(!string.IsNullOrEmpty(appId) && !string.IsNullOrWhiteSpace(appId))
            {
                // The app id fills the {0} slot, so "Foo" reads
                // HKEY_LOCAL_MACHINE\Software\Policies\Evritra\Foo\Messaging.
                var registryKey = string.Format(PrivacyPolicyRegistryKey, appId);
                IContainer messagingRegistryKey = _registryAgent.LoadContainer(registryKey);

                // Unlike the commercial branch, a missing key returns an empty list rather than
                // Showing entries.
                if (messagingRegistryKey == null) return categoryPreferenceList;

                MessagingConfiguration configuration = await _configAgent.GetConfigurationAsync();
                if (configuration?.CategoryList == null || !configuration.CategoryList.Any()) return categoryPreferenceList;

                var categories = configuration.CategoryList.ToList();

                int? DisableAllValue = messagingRegistryKey.GetValue(DisableAllValueName)?.GetValueAsInt();

                // A disable-all value of 1 wins over any per-category values, and IsManaged stays
                // unset.
                if (DisableAllValue == 1)
                {
                    foreach (var category in categories)
                    {
                        CategoryGetPreference categoryPreference = new CategoryGetPreference
                        {
                            CategoryId = category.CategoryId,
                            Value = Preference.Disabled,
                        };

                        categoryPreferenceList.Add(categoryPreference);
                    }
                }
                else
                {
                    foreach (var category in categories)
                    {
                        CategoryGetPreference categoryPreference = new CategoryGetPreference
                        {
                            CategoryId = category.CategoryId,
                            Value = default(Preference),
                        };
                        // The category id itself is the registry value name, so a category "X" is
                        // read from value "X" under the app's key.
                        var value = messagingRegistryKey.GetValue(category.CategoryId);
                        // Categories with no value keep default(Preference) and an unset
                        // IsManaged. With a value, 1 gives Disabled and anything else gives
                        // Showing; for example, 0 gives Showing with IsManaged true.
                        if (value != null)
                        {
                            categoryPreference.Value = value.GetValueAsInt() == 1
                                ? Preference.Disabled
                                : Preference.Showing;
                            categoryPreference.IsManaged = true;
                        }

                        categoryPreferenceList.Add(categoryPreference);
                    }
                }
            }

            return categoryPreferenceList;
        }
    }
}
