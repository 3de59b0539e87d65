using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Preferences
{
    /// <summary>
    /// Declared without an access modifier, so this interface is internal to its assembly.
    /// </summary>
    interface IPreferencesManager
    {
        /// <summary>
        /// Returns a list of categories and their statuses for the given application.
        /// </summary>
        Task<List<CategoryGetPreference>> GetAppCategoryValuesAsync(string appId);
    }
}
