/*
 * Maps the update configuration XML. A WebAppConfig root with a revision attribute holds
 * DeployZone entries. Each entry has an Apps group whose level attribute and App elements become
 * an AppGroup. FromXml and ToXml convert whole documents through the shared serializer helpers.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;


namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    [XmlRoot("Apps")]
    public class AppGroup
    {
        /// <summary>
        /// The values of the level attribute; the scheduled update takes only High groups.
        /// </summary>
        public static class UpdateLevel
        {
            public const int Low = 0;
            public const int Normal = 1;
            public const int High = 2;
        }

        /// <summary>
        /// An absent level attribute leaves 0, which equals UpdateLevel.Low.
        /// </summary>
        [XmlAttribute("level")]
        public int Level { get; set; }

        [XmlElement("App")]
        public List<AppComponent> Apps { get; set; }
    }

    [XmlRoot("WebAppConfig")]
    public class WebAppConfig
    {
        [XmlAttribute("revision")]
        public string Revision { get; set; }

        [XmlElement("DeployZone")]
        public List<UpdateSubscription> Subscriptions { get; set; }

        public static WebAppConfig FromXml(string payload)
        {
            return Serialization<WebAppConfig>.FromXml(payload);
        }

        public string ToXml()
        {
            return XmlStringSerializer.Serialize(this);
        }
    }
}
