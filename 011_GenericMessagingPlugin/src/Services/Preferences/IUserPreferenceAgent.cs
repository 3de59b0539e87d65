using System.Collections.Generic;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;

namespace GenericMessagingPlugin.Services.Preferences
{
	/// <summary>
	/// Agent for user preferences.
	/// </summary>
	public interface IUserPreferenceAgent
	{
		/// <summary>
		/// Get the user preferences for a specific application id.
		/// </summary>
		/// <param name="appId">Application id.</param>
		List<CategoryGetPreference> GetAppCategoryPreferences(string appId);
	}
}
