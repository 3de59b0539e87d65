/*
 * Turns client commands into requests to the app provisioning plugin through a shared IUdcHandler,
 * then shapes the plugin's JSON replies into client responses. Each Handle method follows the same
 * path. It deserializes the payload, converts it with the shared app cache and validates it. It
 * then sends the named plugin command, returns early on an HTTP error and reads fields from the
 * nested result. Get-EntitledApps also saves the returned list into the cache.
 * Install-EntitledApps polls the plugin for progress every half second and reports each step
 * through the progress callback, until the install finishes or CancelInstallApp sets the shared
 * cancel flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using FluentValidation.Results;
using GarneVel.ModernPreloadAddin.ParametersTypes;
using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;
using GarneVel.ModernPreloadAddin.Utils;
using GarneVel.ModernPreloadAddin.Validations;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.ModernPreloadAddin.ContractHandlers
{
    /// <summary>
    /// Handler class for ModernPreload commands
    /// </summary>
    public static class ModernPreloadHandlers
    {
        /// <summary>
        /// One handler instance shared by every command in this class, so all plugin requests here
        /// go through it.
        /// </summary>
        private static IUdcHandler udcHandler = new UdcHandler();
        /// <summary>
        /// Shared across commands: HandleGetEntitledApps fills it with each app's
        /// l1FruPn-to-moduleFruPn pair, and every handler passes it to ToUdcParameter.
        /// </summary>
        private static IAppCache appCache = new AppCache();
        /// <summary>
        /// Static cancel flag that InstallAppCallbackLoop reads before each poll; CancelInstallApp
        /// sets it, and it is cleared each time a new install loop starts.
        /// </summary>
        private static bool shouldCancelAppInstall = false;

        /// <summary>
        /// Command to cancel installation of the apps
        /// </summary>
        public static void CancelInstallApp()
        {
            // Setting the flag makes the next pass of a running install loop return an "install
            // failed" report instead of querying progress again.
            shouldCancelAppInstall = true;
            // Also tells the plugin to stop its download, so cancelling does not rely only on the
            // polling loop noticing the flag.
            udcHandler.SendPluginRequest("CancelDownload", "power-event");
        }

        /// <summary>
        /// Command to validate if the device is entitled
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progressCallback"></param>
        /// <returns>Response containing the information about entitlement</returns>
        public static Response HandleIsEntitled(string data, System.Action<Response> progressCallback = null)
        {
            Logger.Debug("Validating Is-Entitled command payload.");
            // The raw payload is mapped to the plugin's parameter type with the app cache before
            // validation, so the validator checks the object that will be sent.
            var commandObject = JsonConvert.DeserializeObject<IsEntitledParameters>(data).ToUdcParameter(appCache);
            ValidationResult validationResult = new IsEntitledParametersValidator().Validate(commandObject);

            // Validation errors come back as an ordinary data response carrying the serialized
            // error list; no ErrorCode is set and the plugin is not called.
            if (!validationResult.IsValid)
            {
                Logger.Debug($"Payload validation failed. Errors: {JsonConvert.SerializeObject(validationResult.Errors)}");
                return new Response { Type = ResponseType.Data, Payload = JsonConvert.SerializeObject(validationResult.Errors) };
            }

            // The plugin reply's Payload is itself JSON; parsing it lets CheckHttpResult and the
            // token paths below read it as a JObject.
            var udcResult = JsonConvert.DeserializeObject(udcHandler.SendPluginRequest("Is-Entitled", commandObject.ToString()).Payload);

            // CheckHttpResult yields a Response only when the plugin's HTTP result is an error,
            // and that response is passed straight back to the client.
            if (udcHandler.CheckHttpResult((JObject)udcResult) is Response errorResponse)
            {
                return errorResponse;
            }

            // The result sits under cppCliMessage.response.data twice over. A JSON boolean renders
            // as true or false here; if parsing fails, hasEntitlement stays false and the client
            // sees isEntitled false.
            bool.TryParse(((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.hasEntitlement").ToString(Formatting.None), out bool hasEntitlement);
            var dataPayload = new
            {
                isEntitled = hasEntitlement
            };

            var response = new Response
            {
                Type = ResponseType.Data,
                Payload = JsonConvert.SerializeObject(dataPayload),
            };

            return response;
        }

        /// <summary>
        /// Command to get the app list for a entitled device.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progressCallback"></param>
        /// <returns>Response containing the information about entitled apps.</returns>
        public static Response HandleGetEntitledApps(string data, System.Action<Response> progressCallback = null)
        {
            Logger.Debug("Validating Get-EntitledApps command payload.");
            var commandObject = JsonConvert.DeserializeObject<GetEntitledAppsParameters>(data).ToUdcParameter(appCache);
            ValidationResult validationResult = new GetEntitledAppsParametersValidator().Validate(commandObject);

            if (!validationResult.IsValid)
            {
                Logger.Debug($"Payload validation failed. Errors: {JsonConvert.SerializeObject(validationResult.Errors)}");
                return new Response { Type = ResponseType.Data, Payload = JsonConvert.SerializeObject(validationResult.Errors) };
            }

            var udcResult = JsonConvert.DeserializeObject(udcHandler.SendPluginRequest("Get-EntitledApps", commandObject.ToString()).Payload);

            if (udcHandler.CheckHttpResult((JObject)udcResult) is Response errorResponse)
            {
                return errorResponse;
            }

            // appList is the swList token inside the parsed reply rather than a new object, so the
            // edits in the loop below change what is both cached and serialized.
            var dataPayload = new
            {
                appList = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.swList"),
            };

            // Each app gets flat top-level fields copied from its first module; for example,
            // moduleList[0].licenseKey becomes activationCode and l1FruPn becomes appID. Fields of
            // any later modules are not lifted.
            foreach (var appInfo in dataPayload.appList)
            {
                appInfo["appID"] = appInfo.SelectToken("l1FruPn");
                appInfo["moduleFruPn"] = appInfo.SelectToken("moduleList[0].moduleFruPn");
                appInfo["size"] = appInfo.SelectToken("moduleList[0].size");
                appInfo["activationCode"] = appInfo.SelectToken("moduleList[0].licenseKey");
                appInfo["redemptionURL"] = appInfo.SelectToken("moduleList[0].redemptionUrl");
                appInfo["licAgreementURL"] = appInfo.SelectToken("moduleList[0].licenseAgreementUrl");
                appInfo["swHomePageURL"] = appInfo.SelectToken("moduleList[0].swHomePageUrl");
                appInfo["version"] = appInfo.SelectToken("moduleList[0].version");
            }

            // Fills the map that AppCache.GetModuleFrunPn reads, keyed by l1FruPn with the first
            // module's moduleFruPn; an existing key is overwritten, and a null list is only
            // logged.
            appCache.SaveAppList(dataPayload.appList);

            var response = new Response
            {
                Type = ResponseType.Data,
                Payload = JsonConvert.SerializeObject(dataPayload),
            };

            return response;
        }

        /// <summary>
        /// Command to get the app redemption codes
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progressCallback"></param>
        /// <returns>Response containing the information about app redemption codes.</returns>
        public static Response HandleGetAppsRedemptionCodes(string data, System.Action<Response> progressCallback = null)
        {
            Logger.Debug("Validating Get-AppsRedemptionCodes command payload.");
            var commandObject = JsonConvert.DeserializeObject<GetAppsRedemptionCodesParameters>(data).ToUdcParameter(appCache);
            ValidationResult validationResult = new GetAppsRedemptionCodesParametersValidator().Validate(commandObject);

            if (!validationResult.IsValid)
            {
                Logger.Debug($"Payload validation failed. Errors: {JsonConvert.SerializeObject(validationResult.Errors)}");
                return new Response { Type = ResponseType.Data, Payload = JsonConvert.SerializeObject(validationResult.Errors) };
            }

            var udcResult = JsonConvert.DeserializeObject(udcHandler.SendPluginRequest("Get-AppsRedemptionCodes", commandObject.ToString()).Payload);

            if (udcHandler.CheckHttpResult((JObject)udcResult) is Response errorResponse)
            {
                return errorResponse;
            }

            // ToString(Formatting.None) keeps the quotes around string tokens, so only a numeric
            // code of 1 matches the comparison below.
            string resultCode = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.code").ToString(Formatting.None);
            // With code 1 the client receives the plugin's whole result object unchanged instead
            // of the redemption fields.
            if (resultCode == "1")
            {
                return new Response { Type = ResponseType.Data, Payload = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result").ToString(Formatting.None) };
            }

            // Otherwise the reply is reshaped into a one-element appList so that it has the same
            // list shape as Get-EntitledApps; l1FruPn comes from the request and the rest from
            // result.redemptionInfo.
            var dataPayload = new
            {
                appList = new[]
                {
                    new
                    {
                        l1FruPn = commandObject.L1FruPn,
                        activationCode = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.redemptionInfo.licenseKey"),
                        redemptionURL = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.redemptionInfo.redemptionUrl"),
                        licAgreementURL = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.redemptionInfo.licenseAgreementUrl"),
                        swHomePageURL = ((JObject)udcResult).SelectToken("cppCliMessage.response.data.cppCliMessage.response.data.responseBody.result.redemptionInfo.swHomePageUrl"),
                    },
                },
            };

            var response = new Response
            {
                Type = ResponseType.Data,
                Payload = JsonConvert.SerializeObject(dataPayload),
            };

            return response;
        }

        /// <summary>
        /// Command to trigger installation of the selected Entitled apps. 
        /// The installation progress is reported back to the invoking client
        /// using the progressCallBack function.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="progressCallback"></param>
        /// <returns>Response containing the information about install app response.</returns>
        public static Response HandleInstallEntitledApps(string data, System.Action<Response> progressCallback = null)
        {
            Logger.Debug("Validating Install-EntitledApps command payload.");
            var commandObject = JsonConvert.DeserializeObject<InstallEntitledAppsParameters>(data).ToUdcParameter(appCache);
            ValidationResult validationResult = new InstallEntitledAppsParametersValidator().Validate(commandObject);

            if (!validationResult.IsValid)
            {
                Logger.Debug($"Payload validation failed. Errors: {JsonConvert.SerializeObject(validationResult.Errors)}");
                return new Response { Type = ResponseType.Data, Payload = JsonConvert.SerializeObject(validationResult.Errors) };
            }

            var udcResult = JsonConvert.DeserializeObject(udcHandler.SendPluginRequest("Install-EntitledApps", commandObject.ToString()).Payload);

            if (udcHandler.CheckHttpResult((JObject)udcResult) is Response errorResponse)
            {
                return errorResponse;
            }

            // Polling starts only after the plugin accepts the install. The caller's thread blocks
            // on Wait, so the returned response is whatever the loop ends with.
            var task = InstallAppCallbackLoop(progressCallback, commandObject);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// Gets the download and install progress status and either resolves or keeps polling until the download and install process is complete.
        /// </summary>
        /// <param name="progressCallback"></param>
        /// <param name="payload"></param>
        /// <returns>Response containing the install progress status and HTTP response of Installer.</returns>
        [ExcludeFromCodeCoverage]
        private static async Task<Response> InstallAppCallbackLoop(System.Action<Response> progressCallback, InstallEntitledAppsUdcParameters payload)
        {
            bool installProcessFinished = false;
            // Cleared at the start of each install so a cancel from an earlier run does not stop
            // this one; a cancel therefore only affects a loop that is already running.
            shouldCancelAppInstall = false;
            var response = new Response();

            do
            {
                // Checked before every poll. A cancel reports progress 0 with "install failed" and
                // ErrorCode 1066 through the callback, then ends the loop.
                if (shouldCancelAppInstall)
                {
                    return SendProgressCallback(progressCallback, payload, 0, "install failed", true);
                }

                // Asks the plugin for progress of this app's l1FruPn and moduleFruPn. A null reply
                // is not reported, and the loop polls again.
                var getAppDownloadAndInstallProgressResult = CheckForProgress(payload);

                if (getAppDownloadAndInstallProgressResult != null)
                {
                    // Quotes are stripped because string tokens render with them, so a code sent
                    // as "0" or as 0 both parse. A nonzero code reports nothing, and the loop
                    // waits and polls again.
                    if (int.Parse(getAppDownloadAndInstallProgressResult.SelectToken("cppCliMessage.response.data.code").ToString(Formatting.None).Replace("\"", string.Empty)) == 0)
                    {
                        var progressResult = getAppDownloadAndInstallProgressResult.SelectToken("cppCliMessage.response.data.payload");
                        var progress = int.Parse(progressResult.SelectToken("progress").ToString(Formatting.None).Replace("\"", string.Empty));
                        var operation = int.Parse(progressResult.SelectToken("status").ToString(Formatting.None).Replace("\"", string.Empty));
                        string showStatus;

                        // With step 0 the status maps to download labels: 4 gives "downloaded",
                        // and any other value of 0 or more except 1 gives "downloading". A status
                        // of 1 or a negative value ends the loop with "not installed".
                        var step = int.Parse(progressResult.SelectToken("step").ToString(Formatting.None).Replace("\"", string.Empty));
                        if (step == 0)
                        {
                            if (operation >= 0 && operation != 1)
                            {
                                showStatus = operation == 4 ? "downloaded" : "downloading";
                            }
                            else
                            {
                                // Something went wrong. 
                                showStatus = "not installed";
                                installProcessFinished = true;
                            }
                        }
                        else
                        {
                            // For any other step, -1 ends with "install failed" and 2 ends with
                            // "installed". Other values of 0 or more except 1 report "installing",
                            // and 1 or another negative value ends with "not installed". For
                            // example, step 1 with status 3 at progress 40 reports "installing" 40
                            // and keeps polling, while step 1 with status 2 finishes.
                            if (operation == -1)
                            {
                                // Download and install failed
                                showStatus = "install failed";
                                installProcessFinished = true;
                            }
                            else
                            {
                                if (operation >= 0 && operation != 1)
                                {
                                    showStatus = operation == 2 ? "installed" : "installing";
                                    if (operation == 2)
                                    {
                                        installProcessFinished = true;
                                    }
                                }
                                else
                                {
                                    // Something went wrong
                                    showStatus = "not installed";
                                    installProcessFinished = true;
                                }
                            }
                        }

                        // Any exception while building or delivering the report, including one
                        // thrown by the client's callback, stops polling; the plugin is told to
                        // cancel the download and its reply becomes the result.
                        try
                        {
                            // isError depends only on status -1, so a step 0 status of -1 is
                            // reported as "not installed" with ErrorCode 1066.
                            bool isError = (operation == -1);
                            response = SendProgressCallback(progressCallback, payload, progress, showStatus, isError);
                        }
                        catch
                        {
                            Logger.Debug("The download was cancelled.");
                            return udcHandler.SendPluginRequest("CancelDownload", "dummy-data");
                        }
                    }

                    // Half-second pause between polls once a reply has been received.
                    await Task.Delay(500);
                }
            }
            while (!installProcessFinished);

            // The last progress report sent; its showStatus and ErrorCode tell the caller how the
            // install ended.
            return response;
        }

        /// <summary>
        /// Builds the one-app progress payload, with appID and l1FruPn both set to the request's
        /// L1FruPn. It wraps the payload in a Response whose ErrorCode is 1066 when isError is set
        /// and 0 otherwise. It then invokes the callback if one was given and returns the same
        /// response, so the final report reaches both the callback and the caller.
        /// </summary>
        public static Response SendProgressCallback(System.Action<Response> progressCallback, InstallEntitledAppsUdcParameters payload, int progress, string showStatus, bool isError)
        {
            Response appInstallResponse;
            var appListPayload = new
            {
                appList = new[]
                {
                    new
                    {
                        appID = payload.L1FruPn,
                        l1FruPn = payload.L1FruPn,
                        moduleFruPn = payload.ModuleFruPn,
                        progress = progress,
                        showStatus = showStatus,
                    },
                },
            };

            string appListPayLoadSerialized = JsonConvert.SerializeObject(appListPayload);
            Logger.Debug($"Progress Payload JSON = {appListPayLoadSerialized}");

            appInstallResponse = new Response
            {
                Payload = appListPayLoadSerialized,
                ErrorCode = isError ? 1066 : 0,
            };

            progressCallback?.Invoke(appInstallResponse);
            return appInstallResponse;
        }

        /// <summary>
        /// Sends Get-DownloadAndInstallProgress with only the app's l1FruPn and moduleFruPn, then
        /// parses the reply Payload to a JObject; a JSON null payload yields null, which the loop
        /// treats as no reply.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private static JObject CheckForProgress(InstallEntitledAppsUdcParameters payload)
        {
            var getProgressPayload = new
            {
                l1FruPn = payload.L1FruPn,
                moduleFruPn = payload.ModuleFruPn,
            };
            return (JObject)JsonConvert.DeserializeObject(udcHandler.SendPluginRequest("Get-DownloadAndInstallProgress", JsonConvert.SerializeObject(getProgressPayload)).Payload);
        }
    }
}
