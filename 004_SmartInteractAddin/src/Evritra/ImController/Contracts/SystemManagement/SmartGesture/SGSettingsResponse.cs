/*
 * Reply body for smart-gesture settings, reusing this namespace's Setting with integer values.
 * Because the list starts empty, an unfilled response serializes as [] rather than null.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts.SystemManagement.SmartGesture
{
    [JsonObject]
    public class SGSettingsResponse : Serialization<SGSettingsResponse>
    {
        public SGSettingsResponse()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }
    }
}
