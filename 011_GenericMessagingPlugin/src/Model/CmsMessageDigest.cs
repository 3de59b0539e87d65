using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Model class represents results of /digest API
	/// Syntax:
	/// {
  	///	   "Header":{...},
   	///	   "Payload":{...},
   	///	   "Signature":{...}
	/// }
	/// where "Header" and "Payload" are "jwt" format base64url encoded json object.
	/// "Signature" is a base64url encoded opaque string returned in ConnectedServices.CmsVerification header
	/// </summary>
	public class CmsMessageDigest : Serialization<CmsMessageDigest>
	{ 
		/// <summary>
		/// Only Header and Payload are bound; Json.NET skips other top-level keys by default, so
		/// Signature is not read here.
		/// </summary>
		[JsonProperty("Header")]
        public CmsDigestHeader Header { get; set; }
        
        [JsonProperty("Payload")]
        public CmsDigestPayload Payload { get; set; }
	}
}
