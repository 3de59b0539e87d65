/*
 * Data classes for the configuration XML and its cached JSON form, plus the filter evaluation
 * shared by several of them. FilterAble keeps a JSON-logic filter as a string and exposes it three
 * ways: as raw text, as a JToken for JSON, and as a CDATA section for XML. Applicable evaluates it
 * against one static data source. VantageConfig holds supported apps, subscriptions and settings.
 * AbRollOutComponent describes one service or add-in. VantageConfigCache is the shape written to
 * disk as JSON, with the raw configuration XML kept as a string inside it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PreloadAddins.ConfigService.Entity
{
    /// <summary>
    /// Region and Locale are getter-only and fixed to "*", so filters always see these values from
    /// this data source.
    /// </summary>
    public class PreloadFilterData : DefaultFilterData
    {
        public string Region { get; } = "*";

        public string Locale { get; } = "*";
    }

    public class FilterAble
    {
        /// <summary>
        /// Shared by every FilterAble instance and created once in the static constructor.
        /// </summary>
        static readonly LogicProcessor Processor;

        static readonly IEvritraFilterDataProvidor DataSource;

        static FilterAble()
        {
            Processor = new LogicProcessor();
            DataSource = new PreloadFilterData();
        }

        [JsonIgnore]
        [XmlIgnore]
        public string Filter { get; set; }

        /// <summary>
        /// The getter parses Filter again on each read and throws if the text is not valid JSON.
        /// Blank text yields null. The setter stores indented JSON, and null clears Filter.
        /// </summary>
        [JsonProperty("filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            get => !string.IsNullOrWhiteSpace(Filter) ? JToken.Parse(Filter) : null;
            set => Filter = value?.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Wrapping the filter in CDATA keeps characters such as &lt; and &amp; in the JSON text
        /// from being escaped in the XML.
        /// </summary>
        [JsonIgnore]
        [XmlElement("Filter")]
        public System.Xml.XmlCDataSection FilterXmlCData
        {
            get => Filter != null ? new System.Xml.XmlDocument().CreateCDataSection(Filter) : null;
            set => Filter = value != null ? value.Value : null;
        }

        /// <summary>
        /// Both the item's own filter and the optional extra filter must pass, and a blank filter
        /// counts as passing. Because of the short-circuit &amp;&amp;, the extra filter is not
        /// evaluated when the own filter fails.
        /// </summary>
        public bool Applicable(string extraFilter = null)
        {
            return EvaluateFilter(Filter) && EvaluateFilter(extraFilter);
        }

        /// <summary>
        /// Any parse or evaluation error yields false, so a malformed filter excludes the item
        /// instead of including it.
        /// </summary>
        bool EvaluateFilter(string filter)
        {
            if(string.IsNullOrWhiteSpace(filter))
                return true;
            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }

    public class ServiceSubscription : SerializeUtil.Serialization<ServiceSubscription>
    {
        [XmlAttribute("associatedApp")]
        public string AssociatedApp { get; set; }
        
        [XmlArray("Services")]
        [XmlArrayItem("Service")]
        public List<AbRollOutComponent> Services { get; set; }

        [XmlArray("Addins")]
        [XmlArrayItem("Addin")]
        public List<AbRollOutComponent> Addins { get; set; }
    }

    public class Setting : FilterAble
    {
        [XmlAttribute("key")]
        public string Key { get; set; }

        [XmlElement("Value")]
        public string Value { get; set; }
    }

    public class SettingValue : IRollAble
    {
        [XmlElement("Value")]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }
    }

    public class VantageConfig : SerializeUtil.Serialization<VantageConfig>
    {
        [XmlArray("SupportedApps")]
        [XmlArrayItem("SupportedApp")]
        public List<AssociatedApp> SupportedApps { get; set; }

        [XmlArray("Subscriptions")]
        [XmlArrayItem("Subscription")]
        public List<ServiceSubscription> Subscriptions { get; set; }

        [XmlArray("Settings")]
        [XmlArrayItem("Setting")]
        public List<Setting> Settings { get; set; }
    }

    public class AbRollOutComponent : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("runAs")]
        public RunAs RunAs { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        /// <summary>
        /// Read from the XML attribute "forceRollback".
        /// </summary>
        [XmlAttribute("forceRollback")]
        public bool IsRollback { get; set; }

        [XmlAttribute("hash")]
        public string Hash { get; set; }

        [XmlAttribute("file")]
        public string File { get; set; }

        [XmlAttribute("manifestHash")]
        public string ManifestHash { get; set; }

        [XmlAttribute("licenseHash")]
        public string LicenseHash { get; set; }

        [XmlAttribute("fromSecondaryServer")]
        public bool FromSecondaryServer { get; set; }
        
        /// <summary>
        /// A missing version is treated as 0.0.0.0. For example, "1.2" gives Version 1.2. A string
        /// that Version cannot parse throws here.
        /// </summary>
        [XmlIgnore]
        public Version VersionNum => new Version(Version ?? "0.0.0.0");
    }

    public class AssociatedApp : FilterAble
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("friendlyName")]
        public string FriendlyName { get; set; }
    }

    /// <summary>
    /// Cache holds the raw VantageConfig XML text. The dictionaries hold values already derived
    /// from it.
    /// </summary>
    public class VantageConfigCache : SerializeUtil.Serialization<VantageConfigCache>
    {
        public Dictionary<string, string> Subscription { get; set; }
        public Dictionary<string, string> MicroFrontEnd { get; set; }
        public Dictionary<string, bool> Feature { get; set; }
        public Dictionary<string, string> Settings { get; set; }
        public string ETag { get; set; }
        public string Cache { get; set; }
    }

    public class VersionChoice : IRollAble
    {
        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        [XmlAttribute(AttributeName = "percent")]
        public int Percent { get; set; }

        [XmlAttribute(AttributeName = "hash")]
        public string Hash { get; set; }

        [XmlAttribute(AttributeName = "file")]
        public string File { get; set; }

        [XmlAttribute(AttributeName = "manifestHash")]
        public string ManifestHash { get; set; }
    }
}
