/*
 * Turns a name-keyed dictionary of rollout components into what the service consumes: one
 * descriptor for the service itself and an array of add-in manifests. Both methods accept a null
 * dictionary and then return null or an empty array. Add-ins are chosen by a name suffix and then
 * dropped if the policy setting for disabled add-ins names them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using PreloadAddins.ADPolicy;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService.Algorithm
{
    public static class AbComponentExtensions
    {
        /// <summary>
        /// Returns null when the dictionary is null or has no entry under exactly "Evritra Vantage
        /// Service".
        /// </summary>
        public static UpdateComponent GetService(this Dictionary<string, AbRollOutComponent> subscriptions)
        {
            if(subscriptions == null) return null;
            if(!subscriptions.TryGetValue("Evritra Vantage Service", out var abService))
                return null;
            return new UpdateComponent
            {
                Name = "Evritra Vantage Service",
                File = abService.File,
                Hash = abService.Hash,
                Version = abService.Version,
                IsRollback = abService.IsRollback,
                LicenseHash = abService.LicenseHash
            };
        }

        /// <summary>
        /// Only components whose Name ends with "Addin" (case-sensitive) are kept. For example,
        /// "DeviceAddin" passes and "DeviceAddins" does not. Policy is checked for each of them,
        /// and order follows the dictionary's Values.
        /// </summary>
        public static AddinManifest[] GetAddins(this Dictionary<string, AbRollOutComponent> subscriptions)
        {
            if(subscriptions == null) return Array.Empty<AddinManifest>();
            return subscriptions.Values
                .Where(component => component.Name.EndsWith("Addin"))
                .Where(component => !AddinIsDisabled(component.Name))
                .Select(component =>
                    new AddinManifest
                    {
                        Name = component.Name,
                        File = component.File,
                        Hash = component.Hash,
                        ManifestHash = component.ManifestHash,
                        Version = component.Version,
                        RunAs = component.RunAs,
                        IsRollback = component.IsRollback,
                        LicenseHash = component.LicenseHash
                    })
                .ToArray();
        }
        
        /// <summary>
        /// A missing policy setting (null) means no add-in is disabled. The setting is read again
        /// for every candidate component.
        /// </summary>
        private static bool AddinIsDisabled(string name)
        {
            var setting = PolicyAgent.GetSetting("disabledAddins");
            return setting?.Contains(name) ?? false;
        } 
    }
}
