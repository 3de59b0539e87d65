/*
 * One signed-driver entry as filled by GetAllDrivers, with date in yyyy-MM-dd form and 1900-01-01
 * when the date is unknown.
 */
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace VPPComponent
{
    public class drivers
    {
        public string date { get; set; }
        public string deviceId { get; set; }
        public string friendlyName { get; set; }
        public string hardwareId { get; set; }
        public string name { get; set; }
        public string version { get; set; }
    }
}
