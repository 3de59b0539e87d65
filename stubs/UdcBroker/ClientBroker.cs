// Stand-in for the device-connector client broker (Evritra.Udc.ClientBroker.Dotnet): the client side
// of the device-connector service's notification channel. A client starts a connection, sends a
// notification to a plug-in (by id and name) and waits for the plug-in's answer, which the broker
// hands back in its envelope: {"isSuccess", "cppCliMessage": {"errorCode": {"errorCode"},
// "response": {"data": <the plug-in's answer as a JSON string>}}}.
// The service and its plug-ins are not here: the AppProvisioning plug-in is answered by
// AppProvisioningPlugin (same folder) while its Status in the registry says it runs; a notification to
// another plug-in, or one sent without a started connection, gets no answer (null), as when the service
// cannot be reached.
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Evritra.Udc.ClientBroker.Dotnet
{
    public enum ConnectionMethod
    {
        PublicApi
    }

    public enum ExtensionType
    {
        Plugin
    }

    public enum Elevation
    {
        Administrator
    }

    public class ConnectionDetails
    {
        public ConnectionMethod method { get; set; }
        public ExtensionType type { get; set; }
        public Elevation elevation { get; set; }
        public string extensionId { get; set; }
    }

    public class Notification
    {
        public Notification(string command, string data, string targetId, string targetName)
        {
            Command = command;
            Data = data;
            TargetId = targetId;
            TargetName = targetName;
        }

        public string Command { get; }
        public string Data { get; }
        public string TargetId { get; }
        public string TargetName { get; }
    }

    public class NotificationBaseWrapper
    {
        private ConnectionDetails connection;

        /// <summary>role: the side of the channel ("Client").</summary>
        public NotificationBaseWrapper(string role)
        {
        }

        public void Start(ConnectionDetails connectionDetails)
        {
            connection = connectionDetails;
        }

        public object SendAndWait(Notification notification)
        {
            if (connection == null || notification.TargetName != AppProvisioningPlugin.Name)
            {
                return null;
            }

            // The service answers 17003 (component not running) while the plug-in's Status is missing or 0.
            var status = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\UDC\UdcPlugins\" + AppProvisioningPlugin.Name, "Status", null)?.ToString();
            if (status == null || status == "0")
            {
                return new JObject { ["isSuccess"] = true, ["cppCliMessage"] = new JObject { ["errorCode"] = new JObject { ["errorCode"] = 17003 } } };
            }

            var (success, answer) = AppProvisioningPlugin.OnNotification(notification.Command, notification.Data);
            return new JObject
            {
                ["isSuccess"] = success,
                ["cppCliMessage"] = new JObject
                {
                    ["errorCode"] = new JObject { ["errorCode"] = 0 },
                    ["response"] = new JObject { ["data"] = answer.ToString(Newtonsoft.Json.Formatting.None) },
                },
            };
        }

        public void Stop()
        {
            connection = null;
        }
    }
}
