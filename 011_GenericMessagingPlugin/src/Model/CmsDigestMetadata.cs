/*
 * Metadata inside a CMS digest payload: a Token string, an integer Count and a HashOfRevisions
 * string, read from keys of the same names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	public class CmsDigestMetadata : Serialization<CmsDigestMetadata>
	{ 
		[JsonProperty("Token")]
        public string Token { get; set; }
	        
        [JsonProperty("Count")]
        public int Count { get; set; }
	        
        [JsonProperty("HashOfRevisions")]
        public string HashOfRevisions { get; set; }
    }
}
