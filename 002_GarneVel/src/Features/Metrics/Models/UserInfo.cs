/*
 * User section of a LudpEvent; both keys are optional to Json.NET, but LudpEvent.IsValid requires
 * a non-blank UserID.
 */
using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    class UserInfo
    {
        public UserInfo()
        {

        }

        public UserInfo(string userId)
        {
            this.UserID = userId;
        }

        [JsonProperty(PropertyName = "u_uid")]
        public string UserID { get; set; }

        [JsonProperty(PropertyName = "u_lid")]
        public string EvritraID { get; set; }
    }
}
