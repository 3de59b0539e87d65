/*
 * Describes one downloadable app read from an XML App element, with name, version, hash and
 * file-name attributes plus the filter it inherits from FilterAble. Also defines a small
 * serializable argument type that carries a preload folder path.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using System.Xml.Serialization;
using System.Xml;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity
{
    public class AppComponent : FilterAble
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("hash")]
        public string Hash { get; set; }

        [XmlAttribute("fileName")]
        public string FileName { get; set; }
    }

    class NotifyWebAppStatusArgs : Serialization<NotifyWebAppStatusArgs>
    {
        public string LatestPreloadFolder { get; set; }
    }
}
