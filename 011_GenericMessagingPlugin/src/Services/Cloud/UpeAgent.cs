/*
 * Fetches the raw campaign digest JSON from the cloud messaging service through one shared, lazily
 * created instance. GetCampaignMessageResponseAsync first resolves the service address from
 * configuration, gated by the machine's country. It then registers the device, builds a JSON
 * request body from the user identity, machine information and two registry values, and posts it
 * after the configured public keys are registered on the HTTP agent. A 401 answer triggers a
 * forced re-registration and a second attempt; any other outcome, including a send that threw,
 * ends the loop. Every failure path returns an empty string rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.UPE;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Repositories.Config;
using GenericMessagingPlugin.Shared;
using Evritra.Modern.Utilities.Patterns.Ioc;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using EvritraAppsApi.Models.Identity;
using EvritraAppsApi.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.RegistryUtil;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingPlugin.Services.Cloud
{
    public class UpeAgent
    {
        private const string VantageSvcRegKeyPath = @"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService";
        /// <summary>
        /// Counts attempts that ended in 401; with a value of 2, at most two requests are sent per
        /// call.
        /// </summary>
        private const int MaxRetryCount = 2;
        private readonly IHttpRequestAgent _httpRequestAgent;
        private readonly IRegistrar _upeRegistrar;
        private readonly IConfigAgent _configAgent;
        private readonly IMachineInformationAgent _machineInfoAgent;
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory is thread-safe by default, so concurrent first
        /// callers share a single instance.
        /// </summary>
        private static readonly Lazy<UpeAgent> Instance =
         new Lazy<UpeAgent>(() => new UpeAgent());

        public static UpeAgent GetInstance() => Instance.Value;

        private UpeAgent()
        {
            var containerInstance = InstanceContainer.GetInstance();
            _httpRequestAgent = new HttpRequestAgent();
            _upeRegistrar = new UpeRegistrar();
            _configAgent = containerInstance.Resolve<IConfigAgent>();
            _machineInfoAgent = containerInstance.Resolve<IMachineInformationAgent>();
        }
        
        /// <summary>
        /// This API call is used to get the Campaign Message
        /// </summary>
        /// <returns>campaign message response in String type.</returns>
        public async Task<string> GetCampaignMessageResponseAsync()
        {
            // Stays empty unless a non-401 response arrives, so running out of retries or an
            // exception both return an empty string.
            var result = string.Empty;
            try
            {
                var retryTimes = 0;
                var forceRegister = false;
                var baseUrl = await GetBaseUrlAsync();
                // GetBaseUrlAsync returns null when the machine's country is not in the configured
                // list or the configuration cannot be read; in that case no registration or
                // request happens.
                if (baseUrl == null)
                {
                    Logger.Log(Logger.LogSeverity.Warning, "Skip getting campaign message since base url is null.");
                    return string.Empty;
                }
                
                do
                {
                    // Fetched fresh on every attempt, and the same identity is used for both the
                    // registration and the request body.
                    var identity = await GetUserIdentityAsync();
                    // On the first pass forceRegister is false; after a 401 it is passed as true
                    // for the retry.
                    if (!await _upeRegistrar.RegisterAsync(identity, baseUrl, forceRegister, await GetPublicKeys()))
                    {
                        Logger.Log(Logger.LogSeverity.Error, "TrySendUpeRequestAsync: Skip send request since register device failed.");
                        return string.Empty;
                    }

                    var url = new Uri(baseUrl, "upe/recommendation/v1/campaigns");
                    var body = await CreateGetCampaignMessageBodyAsync(identity);
                    // A send that throws comes back with status -1, which is not 401, so it takes
                    // the else branch and ends the loop with an empty body.
                    var respondData = await TrySendUpeRequestAsync(url, @"POST", body);

                    if (401 == respondData.Item1)
                    {
                        // Need retry
                        Logger.Log(Logger.LogSeverity.Info, "Failed to GetCampaignMessageResponseAsync due to 401 error. Try register device and get message again.");
                        forceRegister = true;
                        // Trace: a 401 on the first attempt makes retryTimes 1 and the loop runs
                        // again; a second 401 makes it 2, the while condition fails, and result
                        // stays empty.
                        retryTimes++;
                    }
                    else
                    {
                        result = respondData.Item2;
                        break;
                    }
                } while (retryTimes < MaxRetryCount); // Allow max 1 retries on error
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetCampaignMessageResponseAsync. ErrMsg: " + e.Message);
            }

            return result;
        }

        private async Task<UserIdentity> GetUserIdentityAsync()
        {
            var userIdentity = await UserIdentityWrapper.GetInstance().GetUserIdentityAsync();
            // Every identity sent carries the same fixed ClientAgentId, overwriting whatever the
            // wrapper returned.
            userIdentity.ClientAgentId = "CLIENT_AGENT_ID_PLACEHOLDER";

            return userIdentity;
        }

        private async Task<Uri> GetBaseUrlAsync()
        {
            try
            {
                var machineInfo = await _machineInfoAgent.GetSystemInformationAsync();
                var upeUrl = (await _configAgent.GetConfigurationAsync()).CloudConfiguration.UpeUrl;
                // An empty country list means the configured location is used on every machine.
                if (string.IsNullOrEmpty(upeUrl.Country))
                {
                    return upeUrl.UpeLocation;
                }

                // Entries are trimmed and compared case-insensitively, e.g. a list of "US, ca"
                // matches a machine country code of "CA". A null machine info or country code
                // matches nothing, so null is returned.
                var countries = upeUrl.Country.Split(',').ToList();
                if (countries.Any(country => country.Trim().Equals(machineInfo?.CountryCode, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return upeUrl.UpeLocation;
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while GetBaseUrlAsync. ErrMsg: " + e.Message);
            }

           return null;
        }

        private async Task<string> CreateGetCampaignMessageBodyAsync(UserIdentity identity)
        {
            var machineInfo = await _machineInfoAgent.GetSystemInformationAsync();
            var registryHelper = new RegistryHelper();
            // The context mixes machine information with the Segment and SMBRole values read from
            // the service's registry key, and the whole request is serialized to JSON.
            return new CampaignRequest()
            {
                Identity = identity,
                Channel = "GMP",
                Context = new CampaignContext()
                {
                    Language = machineInfo.Locale,
                    Brand = machineInfo.Brand.ToString(),
                    GEO = machineInfo.CountryCode,
                    Family = machineInfo.Family,
                    MTM = machineInfo.MTM,
                    OEM = machineInfo.Manufacturer,
                    Segment = registryHelper.QueryValue(VantageSvcRegKeyPath, @"Segment", false),
                    SmbRole = registryHelper.QueryValue(VantageSvcRegKeyPath, @"SMBRole", false),
                    EnclosureType = machineInfo.Enclosure.ToString()
                }
            }.ToJson();
        }
        
        /// <summary>
        /// Try to send http request to UPE, and return a tuple specifying http code and content.
        /// </summary>
        /// <param name="url"> URL of upe url</param>
        /// <param name="method"> type of http method</param>
        /// <param name="body"> post body in string</param>
        /// <returns> A tuple describing the http code and content</returns>
        private async Task<Tuple<int, string>> TrySendUpeRequestAsync(
            Uri url,
            string method,
            string body,
            Dictionary<string, string> headers = null)
        {
            // Status -1 with empty content marks a send that threw instead of returning a
            // response.
            var errResponse = new Tuple<int, string>(-1, string.Empty);
            try
            {
                // Keys are re-read from configuration and handed to the HTTP agent before every
                // send.
                _httpRequestAgent.RegisterPublicKeys(await GetPublicKeys());
                var response = await _httpRequestAgent.SecureSendHttpRequestAsync(method, url, body, headers, $"GenericMessagingPlugin/{Constants.PluginVersion}");
                // Item1 of the agent's reply is the body and Item2 supplies the status code.
                return new Tuple<int, string>((int)response.Item2.StatusCode, response.Item1);
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception while TrySendUpeRequestAsync. ErrMsg: " + e.Message);
            }
            
            return errResponse;
        }

        private async Task<IEnumerable<string>> GetPublicKeys()
        {
            var publicKeys = new List<string>();
            // A null configuration, cloud configuration or key list yields an empty list instead
            // of null.
            var publicKeyList = (await _configAgent.GetConfigurationAsync())?.CloudConfiguration?.PublicKeyList;
            if (publicKeyList != null && publicKeyList.Any())
            {
                foreach (var publicKey in publicKeyList)
                {
                    publicKeys.Add(publicKey.KeyValue);
                }
            }

            return publicKeys;
        }
    }
}
