/*
 * Collects hardware and software facts about the local Windows machine and exchanges them as JSON
 * with a remote machines API. The collectors query WMI classes named "win32_" plus a Win32Table
 * member, or read the registry, and map the results into the bios, operatingSystem and drivers
 * classes; any exception makes them return null. Each HTTP method first awaits Authorization with
 * the static authToken to get a bearer token, then sends or fetches JSON keyed by a serial number
 * and hands back the raw response text. authToken is static, so every instance shares it, and
 * within this class only Authorization assigns it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace VPPComponent
{
    public class functions
    {
        /// <summary>
        /// Each member's name is appended to "win32_" to form the WMI class name, so renaming a
        /// member changes the table that is queried.
        /// </summary>
        public enum Win32Table
        {
            BIOS,
            PnPSignedDriver,
            ComputerSystem,
            ComputerSystemProduct
        }

        /// <summary>
        /// Each collector reassigns its working field at the start of a call and returns that same
        /// object, so calls on one instance should not overlap.
        /// </summary>
        List<string> propertyList;
        List<drivers> collectedInfo;
        drivers drivers;
        operatingSystem operatingSystem;
        bios bios;
        /// <summary>
        /// Latest bearer token, shared by all instances, which is set on a 200 from Authorization
        /// and passed back in as the code for the next authorization.
        /// </summary>
        public static string authToken;
        returns returns;
        JavaScriptSerializer javaScriptSerializer;
        /// <summary>
        /// Base address for machine resources; the serial-number, urls and drivers routes are
        /// appended to it.
        /// </summary>
        public static string urlMachine = "https://api-beta.example/machines";
        /// <summary>
        /// Base address of the one-time authentication service; Authorization appends
        /// /authenticate.
        /// </summary>
        public static string urlAuth = "https://api-beta.example/one-time-authentication";


        /// <summary>
        /// Exchanges a code for a token by sending the code both as the
        /// One-Time-Authentication-Token header and as the request body. On 200 the body is
        /// deserialized into returns and its data becomes the new authToken. On 404 the earlier
        /// authToken is returned unchanged, and any other status or an exception yields null.
        /// </summary>
        public async Task<string> Authorization(string code)
        {
            try
            {

                using (HttpClient _client = new HttpClient())
                {
                    javaScriptSerializer = new JavaScriptSerializer();
                    this.returns = new returns();

                    // SecurityProtocol is process-wide, so this also covers the requests of the
                    // other HTTP methods, each of which awaits this method before sending.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    _client.DefaultRequestHeaders.Add("One-Time-Authentication-Token", code);
                   
                    HttpContent content = new StringContent(code, Encoding.UTF8, "application/json");
                    HttpResponseMessage retClient = await _client.PostAsync(new Uri(urlAuth + "/authenticate"), content);
                    
                    int statusCode = (int) retClient.StatusCode;                    
                    if (statusCode == 200)
                    {
                        // data has to be a JSON string, because a dictionary or other type fails
                        // the dynamic conversion to the string authToken and the catch then
                        // returns null.
                        this.returns = javaScriptSerializer.Deserialize<returns>(retClient.Content.ReadAsStringAsync().Result);
                        authToken = this.returns.data;
                        return this.returns.data;

                    }
                    else if (statusCode == 404)
                    {
                        // A 404 falls back to the token from an earlier success, which is null if
                        // none has been stored yet.
                        return authToken;
                    }
                    return null;
                }

            }
            catch (Exception)
            {

                return null;
            }

        }

        /// <summary>
        /// Returns every non-null value of the requested properties across all instances of one WMI
        /// class, flattened in instance order and then property order. For example, properties
        /// {"Manufacturer","Model"} on one instance give [manufacturer, model], but a null Model
        /// leaves only [manufacturer], so list positions do not identify properties. An exception
        /// yields null rather than a partial list.
        /// </summary>
        public async Task<List<string>> GetWin32Property(Enum win32Table, string[] property)
        {
            propertyList = new List<string>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                // Any enum can be passed because only its name is used;
                // Win32Table.ComputerSystemProduct queries win32_ComputerSystemProduct.
                searcher.Query = new ObjectQuery("select * from win32_" + win32Table.ToString());

                foreach (ManagementObject share in searcher.Get())
                {
                    for (int i = 0; i < property.Length; i++)
                    {
                        if (share.GetPropertyValue(property[i]) != null)
                        {

                            propertyList.Add(share.GetPropertyValue(property[i]).ToString());
                        }
                    }
                }
                searcher.Dispose();
                return propertyList;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Fills bios from win32_BIOS using SMBIOSBIOSVersion and Name and never sets id. If
        /// several instances come back, the last non-null value of each property wins; any
        /// exception gives null.
        /// </summary>
        public async Task<bios> GetBios()
        {

            this.bios = new bios();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                searcher.Query = new ObjectQuery("select * from win32_" + Win32Table.BIOS.ToString());

                foreach (ManagementObject share in searcher.Get())
                {
                    if (share.GetPropertyValue("smbiosbiosversion") != null)
                    {
                        this.bios.version = share.GetPropertyValue("smbiosbiosversion").ToString();
                    }
                    if (share.GetPropertyValue("name") != null)
                    {
                        this.bios.name = share.GetPropertyValue("name").ToString();
                    }
                }
                searcher.Dispose();
                return this.bios;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Reads ProductName and BuildLab from the registry key under WOW6432Node.
        /// Registry.GetValue gives null when the key or value is absent, so either field can be
        /// null. A value that is not a string fails the cast, and the whole result becomes null.
        /// </summary>
        public async Task<operatingSystem> GetOperatingSystem()
        {

            this.operatingSystem = new operatingSystem();
            try
            {
                this.operatingSystem.name = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion", "ProductName", null);
                this.operatingSystem.version = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion", "BuildLab", null);
                return this.operatingSystem;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Builds one drivers entry for each win32_PnPSignedDriver row that has a DeviceName and
        /// skips rows without it. A missing FriendlyName, DriverVersion, HardWareID or DeviceID
        /// becomes null. A missing or too-short DriverDate becomes 1900-01-01, so date is never
        /// null.
        /// </summary>
        public async Task<List<drivers>> GetAllDrivers()
        {

            collectedInfo = new List<drivers>();
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                searcher.Query = new ObjectQuery("select * from win32_" + Win32Table.PnPSignedDriver.ToString());

                foreach (ManagementObject share in searcher.Get())
                {
                    if (share.GetPropertyValue("devicename") != null)
                    {
                        // A fresh object for each row is required; reusing one would make every
                        // list entry the same reference holding the last row's values.
                        this.drivers = new drivers();


                        this.drivers.name = share.GetPropertyValue("devicename").ToString();

                        if (share.GetPropertyValue("FriendlyName") != null)
                        {
                            this.drivers.friendlyName = share.GetPropertyValue("FriendlyName").ToString();
                        }
                        else
                        {
                            this.drivers.friendlyName = null;
                        }
                        if (share.GetPropertyValue("DriverDate") != null)
                        {
                            // DriverDate arrives as a WMI datetime string, and ConvertToDate keeps
                            // only its leading year, month and day digits.
                            this.drivers.date = ConvertToDate(share.GetPropertyValue("DriverDate").ToString());
                        }
                        else
                        {
                            this.drivers.date = "1900-01-01";
                        }
                        if (share.GetPropertyValue("DriverVersion") != null)
                        {
                            this.drivers.version = share.GetPropertyValue("DriverVersion").ToString();
                        }
                        else
                        {
                            this.drivers.version = null;
                        }
                        if (share.GetPropertyValue("HardWareID") != null)
                        {
                            this.drivers.hardwareId = share.GetPropertyValue("HardWareID").ToString();
                        }
                        else
                        {
                            this.drivers.hardwareId = null;
                        }
                        if (share.GetPropertyValue("DeviceID") != null)
                        {
                            this.drivers.deviceId = share.GetPropertyValue("DeviceID").ToString();
                        }
                        else
                        {
                            this.drivers.deviceId = null;
                        }

                        collectedInfo.Add(this.drivers);

                    }
                }
                searcher.Dispose();
                return collectedInfo;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Fetches a machine record by serial number after refreshing the bearer token. A 200
        /// returns the body as-is, while any other status returns a fixed JSON envelope with
        /// success false, so callers can parse both the same way. An exception returns a plain
        /// message that is not JSON.
        /// </summary>
        public async Task<string> GetMachineBySerialNumberAsync(string serialNumber)
        {
            try
            {
                using (HttpClient _client = new HttpClient())
                {
                    // Authorization receives the stored token as its code, so each request relies
                    // on that token being accepted or on the 404 fallback keeping it.
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Authorization(authToken));

                    HttpResponseMessage retClient = await _client.GetAsync(new Uri(urlMachine + "/serial-number/" + serialNumber));
                    int statusCode = (int) retClient.StatusCode;
                    
                    if (statusCode == 200)
                    {
                        
                        return retClient.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        return "{\"data\":{ },\"errors\": [\"string\"],\"success\": false }";
                    }

                }
            }
            catch (Exception)
            {

                return "The connection to the API failed.";
            }

        }
        /// <summary>
        /// Gets the urls resource for a serial number and returns the response body whatever the
        /// status code, so callers must inspect the body; null comes back only on an exception.
        /// </summary>
        public async Task<string> GetUrl(string serialNumber)
        {
            try
            {
                using (HttpClient _client = new HttpClient())
                {
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Authorization(authToken));
                    HttpResponseMessage retClient = await _client.GetAsync(new Uri(urlMachine + "/" + serialNumber + "/urls"));
                    int statusCode = (int) retClient.StatusCode;
                    return retClient.Content.ReadAsStringAsync().Result;
                
                }
            }
            catch (Exception)
            {

                return null;
            }


        }

        /// <summary>
        /// POSTs a caller-built JSON string to the machines base address. Like PostAllDrivers and
        /// PutAllInformationAsync, it returns the body for any status and null on an exception.
        /// </summary>
        public async Task<string> PostAllInformationAsync(string allInformation)
        {
            try
            {
                using (HttpClient _client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Authorization(authToken));

                    HttpContent content = new StringContent(allInformation, Encoding.UTF8, "application/json");
                    HttpResponseMessage retClient = await _client.PostAsync(new Uri(urlMachine), content);
                   
                    int statusCode = (int) retClient.StatusCode;
                    return retClient.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception)
            {

                return null;
            }
        }
        /// <summary>
        /// Posts the given JSON to the drivers route under the given serial number.
        /// </summary>
        public async Task<string> PostAllDrivers(string allInformation, string serialNumber)
        {
            try
            {
                using (HttpClient _client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Authorization(authToken));

                    HttpContent content = new StringContent(allInformation, Encoding.UTF8, "application/json");
                    HttpResponseMessage retClient = await _client.PostAsync(new Uri(urlMachine + "/" + serialNumber + "/drivers"), content);
                    int statusCode = (int) retClient.StatusCode;
                    return retClient.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Sends the JSON with PUT to the same base address PostAllInformationAsync posts to; no
        /// serial number or id goes into the address, so anything that identifies the record has to
        /// be in the body.
        /// </summary>
        public async Task<string> PutAllInformationAsync(string allInformation)
        {
            try
            {
                using (HttpClient _client = new HttpClient())
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await Authorization(authToken));
                    HttpContent content = new StringContent(allInformation, Encoding.UTF8, "application/json");
                    HttpResponseMessage retClient = await _client.PutAsync(new Uri(urlMachine), content);
                    
                    int statusCode = (int) retClient.StatusCode;
                    return retClient.Content.ReadAsStringAsync().Result;
                    
                    
                }
            }
            catch (Exception)
            {

                return null;
            }
        }

        /// <summary>
        /// Walks returns.data, which JavaScriptSerializer builds as a dictionary for a JSON object,
        /// and returns the value of the first entry whose key equals prop, or null if none does.
        /// The comparison is ordinal, so case must match.
        /// </summary>
        public dynamic GetDynamicProp(string prop, dynamic returns)
        {

            foreach (dynamic d in returns.data)
            {
               
                object key = d.Key;
                if (key.ToString() == prop.ToString())
                {

                    dynamic value = d.Value;

                    return value;

                }

            }
            return null;
        }

        /// <summary>
        /// Turns a WMI datetime into yyyy-MM-dd by slicing its first eight characters, without
        /// checking that they are digits. For example, "AAAABBCC…" gives "AAAA-BB-CC", while a
        /// string of seven characters or fewer gives 1900-01-01.
        /// </summary>
        public string ConvertToDate(string date)
        {
            if (date.Length > 7)
            {
                string year = date.Substring(0, 4);
                string month = date.Substring(4, 2);
                string day = date.Substring(6, 2);

                return year + "-" + month + "-" + day;
            }
            else
            {
                return "1900-01-01";
            }

        }
    }

    /// <summary>
    /// Same fields as machineInformation, except that a numeric id takes the place of serialNumber.
    /// </summary>
    public class machineInformationPut
    {
        public string biosName { get; set; }
        public string biosVersion { get; set; }
        public int id { get; set; }
        public string machineTypeModel { get; set; }
        public string modelName { get; set; }
        public string operatingSystemName { get; set; }
        public string operatingSystemVersion { get; set; }
    }
}
