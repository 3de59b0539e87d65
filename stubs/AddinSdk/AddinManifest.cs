// Stand-in for the add-in SDK's add-in manifest (Evritra.VantageService.Utilities.Addin.AddinManifest):
// the AddinManifest.xml that lies beside each installed add-in.
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Evritra.VantageService.Utilities.Addin
{
    [XmlRoot("Addin")]
    public class AddinManifest : Serialization<AddinManifest>
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string File { get; set; }
        public string Hash { get; set; }
        public string ManifestHash { get; set; }
        public RunAs RunAs { get; set; }
        public bool IsRollback { get; set; }
        public string LicenseHash { get; set; }
    }
}
