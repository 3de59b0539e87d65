/*
 * Flat machine summary of BIOS, model and operating-system strings plus a serial number, matching
 * machineInformationPut except that serialNumber replaces the numeric id.
 */
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace VPPComponent
{
    public class machineInformation
    {
        public string biosName { get; set; }
        public string biosVersion { get; set; }
        public string machineTypeModel { get; set; }
        public string modelName { get; set; }
        public string operatingSystemName { get; set; }
        public string operatingSystemVersion { get; set; }
        public string serialNumber { get; set; }
    }
}
