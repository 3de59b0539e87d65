using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Preference
{
    /// <summary>
    /// A repository agents that stores the useres prefences.
    /// </summary>
    public interface IMessagePreferenceAgent
    {
        /// <summary>
        /// Adds will add a preference to the collection but will not overwrite if the ability already exists. To overwrite first remove the old. 
        /// </summary>
        /// <param name="item">The preference to add, must be of type <see cref="PreferenceItem"/></param>
        /// <returns>True if the preference was added sucessfully</returns>
        bool AddToPreference(PreferenceItem item);

        /// <summary>
        /// Retrieves all of the preferences.
        /// </summary>
        /// <returns>An enumerable collection of all the preferences</returns>
        IEnumerable<PreferenceItem> GetAllPreferences();

        /// <summary>
        /// Retrieves all of the preferences asociated with a given app.
        /// </summary>
        /// <param name="appID">The id of the app to get preferences from</param>
        /// <returns>An enumerable collection of the preferences with a matching input appId</returns>
        IEnumerable<PreferenceItem> GetPreferencesByApp(string appID);

        /// <summary>
        /// Retrieves all of the preferences asociated with a given type.
        /// </summary>
        /// <param name="type">The type of preference to get</param>
        /// <returns>An enumerable collection of the preferences with a matching type</returns>
        IEnumerable<PreferenceItem> GetPreferencesByType(string type);

        /// <summary>
        /// Removes all preferences associated with a given app.
        /// </summary>
        /// <param name="appID">The ID of the app to remove preferences from</param>
        /// <returns>True if the removal is successful</returns>
        bool RemoveFromPreferenceByApp(string appID);

        /// <summary>
        /// Removes all preferences associated with a given type.
        /// </summary>
        /// <param name="type">The type of preference to remove</param>
        /// <returns>True if the removal is successful</returns>
        bool RemoveFromPreferenceByType(string type);
    }
}
