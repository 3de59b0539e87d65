using System.Collections.Generic;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;

namespace GenericMessagingPlugin.Services.Preferences
{
	/// <summary>
	/// Gets either local policies or preferences from UPE.
	/// </summary>
	internal interface IPreferencesManager
	{
		/// <summary>
		/// Gets a list of policy values of app categories as key-value pairs.
		/// These are 2-way policies (app can set).
		/// </summary>
		/// <param name="appId">The application id.</param>
		/// <returns>Task with list of policy values of app categories.</returns>
		Task<List<CategoryGetPreference>> GetAppCategoryValuesAsync(string appId);
	}
}
