/*
 * Response envelope that Authorization deserializes; data is dynamic, holding a token string or a
 * dictionary read by GetDynamicProp.
 */
using System;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;



namespace VPPComponent
{
    public class returns
    {
        public dynamic data { get; set; }
        public bool success { get; set; }
        public Object errors { get; set; }
    }
}
