/*
 * Request body for smart-gesture settings: a list of key/integer pairs that the constructor starts
 * empty.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Evritra.ImController.Contracts.SystemManagement.SmartGesture
{
    public class SGSettingsRequest : Serialization<SGSettingsRequest>
    {
        public SGSettingsRequest()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("settingList")]
        public List<Setting> SettingList { get; set; }
    }
    /// <summary>
    /// Unlike the precision-touchpad Setting, this one holds an integer Value and uses the
    /// capitalized JSON names "Key" and "Value".
    /// </summary>
    public class Setting
    {
        [JsonProperty("Key")]
        public string Key { get; set; }

        [JsonProperty("Value")]
        public int Value { get; set; }
        
    }
}
