/*
 * One URL record with a numeric id and an expiry timestamp held as a DateTime.
 */
using System;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;

namespace VPPComponent
{
    public class machineURL
    {
        public int id { get; set; }
        public DateTime expiryDate { get; set; }
        public string url { get; set; }
    }
}
