using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GenericMessagingPlugin.Services.Preferences
{
	/// <summary>
	/// Defines an interface for a class that can get policies for an app.
	/// This class will cache policies to be served by the <see cref="IPolicyAgent"/>.
	/// </summary>
	public interface IPolicyAgent
	{
		/// <summary>
		/// Gets a list of app category policies for the given app id.
		/// These are 2-way policies (app can set).
		/// </summary>
		/// <param name="appId">The application id.</param>
		/// <returns>Task with list of app category policies for the app id.</returns>
		Task<List<CategoryGetPreference>> GetAppCategoryPoliciesAsync(string appId);
	}
}
