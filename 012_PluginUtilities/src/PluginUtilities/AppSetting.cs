/*
 * Plain data classes that Newtonsoft.Json maps to and from JSON, with each JsonProperty naming the
 * key used in the JSON. AppSetting nests Settings, which holds a General section with a list of
 * Triggers and an AppPolicy with reporting options. Each Trigger pairs its parameters with an
 * action that carries a command. Separate classes describe a report of installed applications, an
 * HTTP call and a sync timestamp, and AppDetailsComparer orders application entries by name.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace PluginUtilities
{
    public class AppSetting
    {
        [JsonProperty("application_id")]
        public string ApplicationId { get; set; }
        [JsonProperty("settings")]
        public Settings Settings { get; set; }
    }

    public class Settings
    {
        [JsonProperty("general")]
        public General General { get; set; }
        /// <summary>
        /// The lower-camel property names here and in AppReporting are bound through JsonProperty,
        /// so renaming a property does not change its JSON key.
        /// </summary>
        [JsonProperty("app_policy")]
        public AppPolicy appPolicy { get; set; }
    }
    public class General
    {
        [JsonProperty("triggers")]
        public List<Trigger> Triggers { get; set; }
    }
    public class AppPolicy
    {
        [JsonProperty("app_reporting")]
        public AppReporting appReporting { get; set; }
    }
    public class AppReporting
    {
        [JsonProperty("frequency")]
       public string frequency { get; set; }
        [JsonProperty("packageTypes")]
        public List<string> packageTypes { get; set; }
    }
    public class Trigger
    {
        [JsonProperty("trigger_type")]
        public string TriggerType { get; set; }
        [JsonProperty("trigger_param")]
        public TriggerParam TriggerParam { get; set; }
        [JsonProperty("trigger_action")]
        public TriggerAction TriggerAction { get; set; }
    }

    /// <summary>
    /// Every parameter, delay included, is kept as a string, so callers must parse numbers
    /// themselves; a key missing from the JSON leaves its property null.
    /// </summary>
    public class TriggerParam
    {
        [JsonProperty("oobeproximity")]
        public string Oobeproximity { get; set; }
        [JsonProperty("delay")]
        public string Delay { get; set; }
        [JsonProperty("dataset_id")]
        public string DatasetId { get; set; }
        [JsonProperty("dbType")]
        public string DbType { get; set; }
        [JsonProperty("attribute")]
        public string Attribute { get; set; }  
        [JsonProperty("operator")]
        public string Operator { get; set; }   
        [JsonProperty("value")]
        public string Value { get; set; } 
    }

    public class TriggerAction
    {
        [JsonProperty("cmd")]
        public string Cmd { get; set; }
        [JsonProperty("cmd_type")]
        public string CmdType { get; set; }
        [JsonProperty("cmd_param")]
        public CmdParam CmdParam { get; set; }
    }

    /// <summary>
    /// The target id, the target name, the command and its data together describe one command sent
    /// to a target.
    /// </summary>
    public class CmdParam
    {
        [JsonProperty("targetId")]
        public string TargetId { get; set; }
        [JsonProperty("targetName")]
        public string TargetName { get; set; }
        [JsonProperty("command")]
        public string Command { get; set; }
        [JsonProperty("data")]
        public Data Data { get; set; }
    }

    public class Data
    {
        [JsonProperty("message_id")]
        public string MessageId { get; set; }
    }

    public class AppDetails
    {
        /// <summary>
        /// The JSON keys are capitalized words such as Name and Size and do not follow the property
        /// names; size and install date are kept as strings.
        /// </summary>
        [JsonProperty("Name")]
        public string displayName { get; set; }
        [JsonProperty("Size")]
        public string estimatedSize { get; set; }
        [JsonProperty("Type")]
        public string applicationType { get; set; }
        [JsonProperty("Version")]
        public string displayVersion { get; set; }
        [JsonProperty("Publisher")]
        public string publisher { get; set; }
        [JsonProperty("InstallAt")]
        public string installDate { get; set; }

    }

    public class ApplicatinDetailsList
    {
        [JsonProperty("DateTime")]
        public string dateTime { get; set; }
        [JsonProperty("Applications")]
        public List<AppDetails> AppDetailsList { get; set; } 
    }

    public class AppDetailsComparer : IComparer<AppDetails>
    {
        /// <summary>
        /// Orders by displayName with String.Compare, which is culture-sensitive and sorts a null
        /// name before any other name; x and y themselves must not be null.
        /// </summary>
        public int Compare(AppDetails x, AppDetails y)
        {
            return String.Compare(x.displayName, y.displayName);
        }
    }

    public class InvokeHttpData
    {
        [JsonProperty("relativeUrl")]
        public string relativeUrl { get; set; }
        [JsonProperty("httpMethod")]
        public string httpMethod { get; set; }
        /// <summary>
        /// Maps header names to values; if the headers key is missing, this stays null rather than
        /// empty.
        /// </summary>
        [JsonProperty("headers")]
        public Dictionary<string,string> headers { get; set; }
        [JsonProperty("payload")]
        public string payload { get; set; }
    }

    public class AppSyncTime
    {
        /// <summary>
        /// Newtonsoft parses synctime into a DateTime; if the key is missing, the property keeps
        /// the default DateTime.
        /// </summary>
        [JsonProperty("synctime")]
        public DateTime dateTime { get; set; }
    }
}
