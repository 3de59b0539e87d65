/*
 * Holds one BIOS record; GetBios fills name and version from WMI and leaves id unset.
 */
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace VPPComponent
{
    public class bios
    {
        public string id { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }
}
