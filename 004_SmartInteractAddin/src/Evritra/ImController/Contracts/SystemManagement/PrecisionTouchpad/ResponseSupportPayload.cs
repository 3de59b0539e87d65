/*
 * Reads the support reply as a list of string key/value pairs and reduces it to one yes/no answer.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    [JsonObject]
    public class ResponseSupportPayload : Serialization<ResponseSupportPayload>
    {
        public ResponseSupportPayload()
        {
            // The list starts empty, so Support works on an unfilled object and returns false.
            SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }

        /// <summary>
        /// The comparison is exact and case-sensitive. For example, {Key "Supported", Value "1"}
        /// gives true, while "supported", a Value of "true", or no matching entry gives false.
        /// </summary>
        public bool Support()
        {
            bool support = false;
            if (SettingList.Find(setting => setting.Key == "Supported" && setting.Value == "1") != null)
            {
                support = true;
            }
            return support;
        }
    }

    public class Setting
    {
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
        
    }
}
