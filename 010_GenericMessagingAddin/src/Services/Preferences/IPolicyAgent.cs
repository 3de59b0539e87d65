using GenericMessagingAddin.PayloadTypes.Messaging;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GenericMessagingAddin.Services.Preferences
{
    /// <summary>
    /// Agent that gets policy-related information.
    /// </summary>
    public interface IPolicyAgent
    {
        /// <summary>
        /// Retrieves IT Admin-level app and category preference values from OneSetting Policies.
        /// </summary>
        /// <param name="appId">Id of the application to check.</param>
        /// <returns>A list of categories with status.</returns>
        Task<List<CategoryGetPreference>> GetAppCategoryPoliciesAsync(string appId);
    }
}
