/*
 * Talks to the AppProvisioningPlugin over UDC. Connection settings are fixed, and each request
 * opens a fresh notification wrapper, sends one notification, waits for the reply and turns it
 * into a sanitized synchronous Response. IsPluginUdcRunning reads the plugin's registry status as
 * a precheck. CheckHttpResult maps an invoke result either to a 404 Response or to null.
 */
using GarneVel.ModernPreloadAddin.Extensions;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// UdcHandler class
    /// </summary>
    public partial class UdcHandler : IUdcHandler
    {
        /// <summary>
        /// Returns a connection with the fixed parameters.
        /// </summary>
        /// <returns>A connection with the fixed parameters.</returns>
        public Udc.ClientBroker.Dotnet.ConnectionDetails GetConnectionDetails()
        {
            // Every call gets the same settings: public API method, plugin extension type,
            // administrator elevation and a fixed extension id.
            return new Udc.ClientBroker.Dotnet.ConnectionDetails()
            {
                method = Udc.ClientBroker.Dotnet.ConnectionMethod.PublicApi,
                type = Udc.ClientBroker.Dotnet.ExtensionType.Plugin,
                elevation = Udc.ClientBroker.Dotnet.Elevation.Administrator,
                extensionId = @"GarneVel.ModernPreloadAddin.App"
            };
        }

        /// <summary>
        /// Send command to Plugin and return it in Addin.Response object.
        /// </summary>
        /// <param name="command">Command to be sent to Plugin.</param>
        /// <param name="data">Data to be sent together with the request.</param>
        /// <returns>Response from the request.</returns>
        [ExcludeFromCodeCoverage]
        public Response SendPluginRequest(string command, string data)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Sending UDC Command: {" + command + "} with data: " + data);
            // Each request gets a new wrapper; it is started before sending and stopped on both
            // the success path and the failure path below.
            var requestUdcNotificationWrapper = new Udc.ClientBroker.Dotnet.NotificationBaseWrapper("Client");

            var connectionDetails = this.GetConnectionDetails();
            requestUdcNotificationWrapper.Start(connectionDetails);

            // The notification carries the command and its data to a fixed plugin identifier and
            // name.
            var commandNotification = new Udc.ClientBroker.Dotnet.Notification(command, data, "618bf3cf-e6b6-4f49-a338-d564c832d07f", "AppProvisioningPlugin");

            // Blocks until a reply arrives; a null result is treated as a failed exchange.
            var result = requestUdcNotificationWrapper.SendAndWait(commandNotification);

            if (result != null)
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Response received: " + JsonConvert.SerializeObject(result));
                var response = new Response { Type = ResponseType.Sync, Payload = JsonConvert.SerializeObject(result) };
                // Serializing the result escapes nested JSON strings. SanitizePayload strips the
                // escapes, longest runs first, and then the quotes around braces, so
                // "data":"{\"a\":1}" becomes "data":{"a":1}.
                response.SanitizePayload();

                requestUdcNotificationWrapper.Stop();
                return response;
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Error("Could not communicate with Plugin {AppProvisioningPlugin (Plugin GUID: 618bf3cf-e6b6-4f49-a338-d564c832d07f)}.");
            requestUdcNotificationWrapper.Stop();

            // The failure reply sets no ErrorCode; only Payload holds the message.
            return new Response { Type = ResponseType.Sync, Payload = "Could not communicate with Plugin" };
        }

        /// <summary>
        /// Check if Plugin UDC is running.
        /// </summary>
        /// <returns>Returns true if Plugin UDC is running.</returns>
        [ExcludeFromCodeCoverage]
        public bool IsPluginUdcRunning()
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Validating plugin UDC registry.");
            var pluginUdcStatus = VantageService.Utilities.DeviceInformation.Device.Registry.QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\UDC\UdcPlugins\AppProvisioningPlugin", "Status", true);

            // Any status other than a missing value or "0" counts as running.
            if (pluginUdcStatus == null || pluginUdcStatus == "0")
            {
                Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Plugin UDC is not running.");
                return false;
            }

            Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Plugin UDC is running.");
            return true;
        }

        /// <summary>
        /// Check success of httpResult.
        /// </summary>
        /// <param name="invokeHttpResult"> The result.</param>
        /// <returns>Response if an error was found.</returns>
        public Response CheckHttpResult(JObject invokeHttpResult)
        {
            // Both tokens are read as raw JSON text, so a JSON true becomes the string true, while
            // a quoted value keeps its quotes.
            string errorCode = invokeHttpResult.SelectToken("cppCliMessage.errorCode.errorCode")?.ToString(Formatting.None);
            string isSuccess = invokeHttpResult.SelectToken("isSuccess")?.ToString(Formatting.None);
            Evritra.VantageService.Utilities.LogUtil.Logger.Debug("Error code = " + errorCode + ", isSuccess = " + isSuccess + ".");

            bool success;
            // A missing isSuccess (null) or any value that does not parse as true gives 404, for
            // example false or a quoted "true".
            if (!bool.TryParse(isSuccess, out success) || !success)
            {
                return new Response()
                {
                    ErrorDesc = $"udc return isSuccess = {isSuccess}, will return 404.",
                    ErrorCode = 404,
                    Type = ResponseType.Sync,
                };
            }

            int error;
            // Reached only when isSuccess is true. Error code 17003 still maps to 404, and a
            // missing or non-numeric code is ignored.
            if (int.TryParse(errorCode, out error) && error == 17003)
            {
                // Component not running
                return new Response()
                {
                    ErrorDesc = "AppProvisioningPlugin is not running, will return 404.",
                    ErrorCode = 404,
                    Type = ResponseType.Sync,
                };
            }

            // Null means no error was found.
            return null;
        }
    }
}
