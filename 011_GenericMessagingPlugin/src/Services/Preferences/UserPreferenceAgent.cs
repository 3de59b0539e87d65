/*
 * Turns an application's stored preference items into category-level preference entries. The
 * preference agent passed to the constructor supplies the items. GetAppCategoryPreferences maps
 * each item's type to a category id and its enabled value to Enabled or Disabled.
 */
using GenericMessagingPlugin.Services.Repositories.Preference;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using System.Collections.Generic;
using System.Linq;

namespace GenericMessagingPlugin.Services.Preferences
{
    class UserPreferenceAgent : IUserPreferenceAgent
    {
        IMessagePreferenceAgent _messagePrefAgent;
        /// <summary>
        /// Stores the agent that GetAppCategoryPreferences reads from; the constructor does not
        /// check it for null.
        /// </summary>
        public UserPreferenceAgent(IMessagePreferenceAgent messagePreferenceAgent)
        {
            _messagePrefAgent = messagePreferenceAgent;
        }

        /// <summary>
        /// Returns a list of CategoryGetPreference for the given appId
        /// </summary>
        /// <param name="appId">AppId of the application for which to get the preferences</param>
        /// <returns>List of the category level preferences for the application</returns>
        public List<CategoryGetPreference> GetAppCategoryPreferences(string appId)
        {
            // A new list is returned in every case. It is empty for a null, empty or whitespace
            // appId, and when the agent returns null or no items.
            List<CategoryGetPreference> preferences = new List<CategoryGetPreference>();
            if (!string.IsNullOrWhiteSpace(appId))
            {
                var listOfPreferences = _messagePrefAgent.GetPreferencesByApp(appId);
                if (listOfPreferences != null && listOfPreferences.Any())
                {
                    foreach (PreferenceItem prefItem in listOfPreferences)
                    {
                        // CategoryId is the item's Type as text. An IsEnabled of 0 maps to
                        // Disabled, and any other value, such as 1, maps to Enabled.
                        preferences.Add(new CategoryGetPreference()
                        {
                            CategoryId = prefItem.Type.ToString(),
                            Value = prefItem.IsEnabled == 0 ? Preference.Disabled : Preference.Enabled
                        });
                    }
                }
            }

            return preferences;
        }
    }
}
