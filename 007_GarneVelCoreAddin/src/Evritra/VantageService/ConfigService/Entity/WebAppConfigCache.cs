/*
 * Serializable pair of an ETag string and the cached content it labels.
 */
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class WebAppConfigCache : Serialization<WebAppConfigCache>
    {
        public string ETag { get; set; }
        public string Cache { get; set; }
    }
}
