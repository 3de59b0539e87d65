/*
 * JSON payload that says which updates an auto-update should consider. It is built from the parsed
 * command-line Options, and SUAgent.ComposeRequest serializes it into the request's Payload
 * string.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace SUHelper.Contract
{
    public class AutoUpdateOptions
    {
        [JsonProperty(PropertyName = "allowDefer")]
        public bool AllowDefer { get; set; }

        [JsonProperty(PropertyName = "include")]
        public string[] Include { get; set; } = new string[0];

        [JsonProperty(PropertyName = "exclude")]
        public string[] Exclude { get; set; }

        [JsonProperty(PropertyName = "rebootType")]
        public int[] RebootType { get; set; }

        [JsonProperty(PropertyName = "packageType")]
        public int[] PackageType { get; set; }

        /// <summary>
        /// Null option lists become empty arrays, so the payload never carries JSON null for them.
        /// Reboot and package types are deduplicated through a HashSet, e.g. 2,3,2 gives two
        /// entries, in an order HashSet does not specify. Include and exclude IDs are copied as
        /// given.
        /// </summary>
        public AutoUpdateOptions(Options options)
        {
            Include = options.Include == null ? new string[0] : options.Include.ToArray();
            Exclude = options.Exclude == null ? new string[0] : options.Exclude.ToArray();
            RebootType = options.Reboottype == null ? new int[0] : new HashSet<int>(options.Reboottype).ToArray();
            PackageType = options.Packagetype == null ? new int[0] : new HashSet<int>(options.Packagetype).ToArray();
            AllowDefer = options.AllowDefer;
        }
    }
}
