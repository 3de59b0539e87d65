/*
 * Contract for obtaining the addin's settings as AppSetting entries.
 */
using System.Collections.Generic;
using Evritra.Modern.CoreTypes.Models.Subscription;

namespace SLRecs
{
	public interface IAddinManifestAgent
	{
		IEnumerable<AppSetting> GetAddinSettings();
	}
}
