/*
 * Gathers hardware, operating-system and driver details of the local machine and posts them as
 * JSON to a backend whose base address is given at construction. CollectDataAsync sends the
 * machine record first and, only if that is accepted, the driver list under the machine's serial
 * number. Any rejected request or exception yields false. IsEvritraDevice separately reads the
 * reported manufacturer and checks it for a fixed text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using VPPComponent;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http.Headers;
using Evritra.VantageService.Utilities.DeviceInformation;
using Newtonsoft.Json;

namespace VPPWrapper
{
    public class VPPService
    {
        private const string VppMachineDataUri = "machines";
        /// <summary>
        /// One client per service instance, reused across calls; its Authorization header is
        /// replaced on every CollectDataAsync call.
        /// </summary>
        private readonly HttpClient _client;
        private readonly string bffBaseUri;

        public VPPService(string bffBaseUri)
        {
            this.bffBaseUri = bffBaseUri;

            // Relative paths such as "machines" resolve against this base address by Uri rules, so
            // a base without a trailing slash has its last segment replaced.
            _client = new HttpClient
            {
                BaseAddress = new Uri(this.bffBaseUri),
            };
           _client.DefaultRequestHeaders.Accept.Clear();
            _client.Timeout = TimeSpan.FromSeconds(60);
        }


        /// <summary>
        ///  This method is to get OS Name characters length no greater than 50.
        /// </summary>
        private static string SanitizeOSName(string osName)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(osName)) return osName;

            // Remove characters that are NOT alphanumeric or space
            string sanitized = System.Text.RegularExpressions.Regex.Replace(osName, "[^a-zA-Z0-9 ]", "")
                          .Trim();

            // Restrict to 50 characters as per backend validation
            if (sanitized.Length > 50)
            {
                // Example: "Windows 11 Pro (x64)" becomes "Windows 11 Pro x64"; only results
                // longer than 50 characters are cut to their first 50.
                sanitized = sanitized.Substring(0, 50);
            }

            return sanitized;
        }

        public async Task<bool> IsEvritraDevice()
        {
            functions func = new functions();
            string[] properties = new string[1];
            properties[0] = "manufacturer";

            List<string> manufacturer = await Task<List<string>>.Run(() =>
            {
                return func.GetWin32Property(functions.Win32Table.ComputerSystem, properties);
            });

            // ToUpper makes the match case-insensitive; an empty result or a manufacturer without
            // the text counts as false.
            if (!manufacturer.Any() || (manufacturer[0]).ToUpper().IndexOf("EVRITRA") <= -1)
                return false;
            else
                return true;
        }

        public async Task<bool> CollectDataAsync(string accessToken)
        {
            try
            {
                // Set before any request so both posts below carry the bearer token.
                _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                functions func = new functions();
                // ******** METHOD 1: Direct Machine Information API Call *************

                // Get information about the system
                string[] properties = new string[1];
                properties[0] = "manufacturer";
                await Task<List<string>>.Run(() =>
                {
                    return func.GetWin32Property(functions.Win32Table.ComputerSystem, properties);
                });
                machineInformation machineInformation = new machineInformation
                {
                    biosName = func.GetBios().Result.name,
                    biosVersion = func.GetBios().Result.version,
                    machineTypeModel = Device.Smbios.Mtm

                };
                properties[0] = "SystemFamily";
                List<string> systemFamily = func.GetWin32Property(functions.Win32Table.ComputerSystemProduct, properties).Result;
                // An empty result throws here and the catch below turns it into false.
                machineInformation.modelName = systemFamily[0];

                // Get info about the operating system
                machineInformation.operatingSystemName = SanitizeOSName(Device.Os.OsName);
                machineInformation.operatingSystemVersion = Device.Os.OsFullVersion;
                // Kept because the driver upload path is built from it.
                string serialID = Device.Smbios.EvritraSerialNumber;
                machineInformation.serialNumber = serialID;

                var sendMachineInformation = new StringContent(
                    JsonConvert.SerializeObject(machineInformation),
                    System.Text.Encoding.UTF8,
                    "application/json");

                 var response = await _client.PostAsync(VppMachineDataUri, sendMachineInformation);

                // Drivers are sent only after the machine record is accepted.
                if (!response.IsSuccessStatusCode) return false;

               // ******** METHOD 2: Direct Collect Driver Details API Call *************
                var allDrivers = new StringContent(
                   JsonConvert.SerializeObject(func.GetAllDrivers().Result),
                   System.Text.Encoding.UTF8,
                   "application/json");

                // For serial ABC123 this posts to machines/ABC123/drivers relative to the base
                // address.
                var driverResponse = await _client.PostAsync($"{VppMachineDataUri}/{serialID}/drivers", allDrivers);

                if (!driverResponse.IsSuccessStatusCode) return false;

                return true;
            }
            catch (Exception)
            {
                // Failures from property reads, serialization, the network or the 60-second
                // timeout all end here as false, with no detail kept.
                return false;
            }
        }

    }    
}
