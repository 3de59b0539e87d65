/*
 * A named deploy zone: a filter-gated group of apps read from its Apps element.
 */
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class UpdateSubscription : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlElement("Apps")]
        public AppGroup AppGroup { get; set; }
    }
}
