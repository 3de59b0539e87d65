using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvritraAppsApi.Models.Identity;

namespace GenericMessagingPlugin.Services.Cloud
{
	/// <summary>
	/// UpeRegistrar reuses the cached registration unless it is incomplete or forceRegister is set;
	/// on failure it returns false and leaves the key unchanged.
	/// </summary>
	public interface IRegistrar
	{
		/// <summary>
		/// Register with UPE and save API Key in IdentityContext.
		/// </summary>
		/// <param name="userIdentity">UserIdentity object, of which API Key will be updated.</param>
		/// <param name="upeBaseUrl">UPE base URL</param>
		/// <param name="forceRegister">Force a new registration request.</param>
		/// <param name="publicKeys">Public key used for validating client</param>
		/// <returns>Boolean flag value.</returns>
		Task<bool> RegisterAsync(UserIdentity userIdentity, Uri upeBaseUrl, bool forceRegister, IEnumerable<string> publicKeys);
	}
}
