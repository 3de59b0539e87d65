using GenericMessagingAddin.PayloadTypes.Messaging;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Preferences
{
    /// <summary>
    /// Synchronous, unlike IPolicyAgent. User values come from local storage, while admin policies
    /// are fetched asynchronously.
    /// </summary>
    public interface IUserPreferenceAgent
    {
        /// <summary>
        /// Retrieves User-level app and category preference values from local storage.
        /// </summary>
        /// <param name="appId">Id of the application to check.</param>
        /// <returns>A list of categories with status.</returns>
        List<CategoryGetPreference> GetAppCategoryPreferences(string appId);
    }

}
