/*
 * Gives config entries an optional JSON-logic filter that decides whether they apply on this
 * device. The filter is kept as text in Filter. It is exposed as a parsed token for JSON and as a
 * CDATA element for XML. Applicable evaluates it with one LogicProcessor, shared by all entries,
 * against DefaultFilterData.
 */
using System;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using System.Xml.Serialization;
using System.Xml;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class FilterAble
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();
        private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();

        [JsonIgnore]
        [XmlIgnore]
        public string Filter { get; set; }

        [JsonProperty("filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            // Parsing on every get means malformed filter text throws during JSON serialization,
            // not when it is assigned.
            get => string.IsNullOrWhiteSpace(this.Filter) ? null : JToken.Parse(this.Filter);
            set => this.Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        [JsonIgnore]
        [XmlElement("Filter")]
        public XmlCDataSection FilterXmlCData
        {
            get => this.Filter == null ? null : new XmlDocument().CreateCDataSection(this.Filter);
            set => this.Filter = value?.Value;
        }

        public static bool EvaluateFilter(string filter)
        {
            // No filter means the entry applies everywhere.
            if (string.IsNullOrWhiteSpace(filter))
            {
                return true;
            }

            try
            {
                return Processor.Evaluate(JToken.Parse(filter), DataSource).IsTruthy();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to evaluate filter:{filter}, exception:{e.Message}");
                // An unparseable or failing filter counts as not applicable, so a bad rule hides
                // its entry.
                return false;
            }
        }

        public bool Applicable(string extraFilter = null)
        {
            // Both filters must pass. The extra filter is not evaluated when the entry's own
            // filter fails, and a null extra filter passes.
            return EvaluateFilter(this.Filter) && EvaluateFilter(extraFilter);
        }
    }
}
