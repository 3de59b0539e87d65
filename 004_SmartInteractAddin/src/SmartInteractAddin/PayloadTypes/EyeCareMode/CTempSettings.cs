/*
 * JSON shapes for eye-care settings: a wrapper under "ctempSettings" holding a list under
 * "settings" of key, preview and value string triples. CTempSettings gets serialization helpers
 * from its base. CTempSettingsRequest and CTempSettingsResponse use the same JSON layout without
 * that base.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SmartInteractAddin.PayloadTypes.EyeCareMode
{
    //all setting and get should be in the SettingList
    public class CTempSettings: Serialization<CTempSettings>
    {
        /// <summary>
        /// No constructor sets this property, so a new CTempSettings holds null here until a list
        /// is assigned or deserialized.
        /// </summary>
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }
    public sealed class SettingList
    {
        /// <summary>
        /// The list starts empty, so a new SettingList serializes as an empty array.
        /// </summary>
        public SettingList()
        {
            this.Items = new List<Setting>();
        }
        [JsonProperty("settings")]
        public List<Setting> Items { get; set; }
    }
    public sealed class Setting
    {
        /// <summary>
        /// The strings start empty rather than null, so an unfilled Setting serializes with ""
        /// values.
        /// </summary>
        public Setting()
        {
            this.Key = string.Empty;
            this.Preview = string.Empty;
            this.Value = string.Empty;
        }

        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("preview")]
        public string Preview { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }
    public class CTempSettingsRequest
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }

    public class CTempSettingsResponse
    {
        [JsonProperty("ctempSettings")]
        public SettingList List { get; set; }
    }
}
