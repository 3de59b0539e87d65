// Stand-in for the plug-in SDK's messaging contract types (Evritra.Modern.CoreTypes.Contracts.Messaging.v2
// and its Commands, Preferences, Delivery and UPE namespaces; MessageQueueRequest is in ../MessagingContracts), the machine information contract and
// the subscription setting: plain data types as the messaging plug-in and add-in exchange them.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2
{
    /// <summary>The contract and command names of the messaging plug-in.</summary>
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();

        public string ContractName => "SystemManagement.Messaging";
        public string CommandNameGetMessagingPreference => "Get-MessagingPreference";
        public string CommandNameSetMessagingPreference => "Set-MessagingPreference";
        public string CommandNameForwardMessageInvocation => "Forward-MessageInvocation";
        public string CommandNameQueueMessageAction => "Queue-Message";
        public string CommandNameReceiveMessageAction => "Receive-MessageAction";
    }

    /// <summary>What a clicked notification hands to the plug-in that queued it.</summary>
    [XmlRoot("NotificationAction")]
    public class NotificationAction
    {
        [JsonProperty("notificationArguments")]
        public string NotificationArguments { get; set; }

        [JsonProperty("notificationId")]
        public string NotificationID { get; set; }

        [JsonProperty("pluginName")]
        public string PluginName { get; set; }

        public string ToXml() => Evritra.Modern.Utilities.Services.Serializer.Serialize(this);

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands
{
    using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences;

    [XmlRoot("MessagingPreferenceGetRequest")]
    public class MessagingPreferenceGetRequest
    {
        [XmlAttribute("appId")] [JsonProperty("appId")]
        public string AppId { get; set; }

        [XmlAttribute("Lang")] [JsonProperty("Lang")]
        public string Lang { get; set; }
    }

    [XmlRoot("MessagingPreferenceGetResponse")]
    public class MessagingPreferenceGetResponse
    {
        [XmlElement("AppPreference")] [JsonProperty("appPreference")]
        public ApplicationPreference AppPreference { get; set; }
    }

    [XmlRoot("MessagingPreferenceSetRequest")]
    public class MessagingPreferenceSetRequest
    {
        [XmlElement("AppPreference")] [JsonProperty("appPreference")]
        public ApplicationSetPreference AppPreference { get; set; }
    }
    public enum Result
    {
        [XmlEnum("success")] Success,
        [XmlEnum("failure")] Failure,
        [XmlEnum("exceptionOccured")] ExceptionOccured
    }

    [XmlRoot("MessageRequestResult")]
    public class MessageRequestResult
    {
        [XmlAttribute("result")] [JsonProperty("result")]
        public Result Result { get; set; }

        [XmlAttribute("description")] [JsonProperty("description")]
        public string Description { get; set; }
    }

    [XmlRoot("NotificationInvokedDetails")]
    public class NotificationInvokedDetailsRequest
    {
        [XmlAttribute("arguments")] [JsonProperty("arguments")]
        public string arguments { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Preferences
{
    public enum Preference
    {
        NotSet,
        Enabled,
        Disabled,
        DisallowAlways,
        Showing
    }

    public class CategoryGetPreference
    {
        [XmlAttribute("categoryId")] [JsonProperty("categoryId")]
        public string CategoryId { get; set; }

        [XmlAttribute("value")] [JsonProperty("value")]
        public Preference Value { get; set; }

        [XmlAttribute("isManaged")] [JsonProperty("isManaged")]
        public bool IsManaged { get; set; }
    }

    public class CategorySetPreference
    {
        [XmlAttribute("categoryId")] [JsonProperty("categoryId")]
        public string CategoryId { get; set; }

        [XmlAttribute("value")] [JsonProperty("value")]
        public Preference Value { get; set; }
    }

    public class ApplicationPreference
    {
        [XmlAttribute("appId")] [JsonProperty("appId")]
        public string AppId { get; set; }

        [XmlArray("CategoryList")] [XmlArrayItem("Category")] [JsonProperty("categoryList")]
        public CategoryGetPreference[] CategoryList { get; set; }
    }

    public class ApplicationSetPreference
    {
        [XmlAttribute("appId")] [JsonProperty("appId")]
        public string AppId { get; set; }

        [XmlArray("CategoryList")] [XmlArrayItem("Category")] [JsonProperty("categoryList")]
        public CategorySetPreference[] CategoryList { get; set; }
    }

}

namespace Evritra.Modern.CoreTypes.Contracts.SystemInformation
{
    public class MachineInformation
    {
        public string Locale { get; set; }
        public string CountryCode { get; set; }
        public string Brand { get; set; }
        public string Family { get; set; }
        public string MTM { get; set; }
        public string Manufacturer { get; set; }
        public string Enclosure { get; set; }
        public string SerialNumber { get; set; }
        public DateTime FirstRunDate { get; set; }
        public string OperatingSystemVerion { get; set; }
        public string SubBrand { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Models.Subscription
{
    public class AppSetting
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
