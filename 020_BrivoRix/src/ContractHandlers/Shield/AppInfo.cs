/*
 * Defines the JSON shapes for installed-app data: AppInfo holds one app's installed path, name, id
 * and icon, and AppList wraps a list of them under "appList". Both get their serialization helpers
 * from Serialization<T>.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

using Newtonsoft.Json;

using System.Collections.Generic;

namespace BrivoRix.ContractHandlers.Shield
{
    public class AppInfo : Serialization<AppInfo>
    {
        /// <summary>
        /// Null values are left out of the JSON instead of being written as null.
        /// </summary>
        [JsonProperty("installedPath", NullValueHandling = NullValueHandling.Ignore)]
        public string InstalledPath { get; set; }
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string Name { get; set; }
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }
        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public string Icon { get; set; }
    }

    public class AppList : Serialization<AppList>
    {
        /// <summary>
        /// The list starts out empty, so a new AppList serializes an empty array rather than
        /// omitting the field.
        /// </summary>
        [JsonProperty("appList", NullValueHandling = NullValueHandling.Ignore)]
        public List<AppInfo> AppInfos = new List<AppInfo>();
    }
}
