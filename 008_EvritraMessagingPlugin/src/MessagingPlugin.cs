/*
 * Handles host commands for a messaging plugin: for the "showmessage" command it resolves a
 * message id from the payload, looks up an action template in a JSON digest shipped beside the
 * assembly, and passes it to the notification component. The constructor loads the digest and
 * builds the reader, task scheduler and notification around one host invoker, so they all talk to
 * the same host. Init reads the API base URI from the host's status reply and then initializes the
 * notification. Stop forwards to the notification.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Evritra.PluginUtilities;
using Evritra.Udc.ClientBroker.Dotnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;

namespace Evritra.MessagingPlugin
{
    public class MessagingPlugin : IPluginV1
    {
        public static readonly string MessagePluginGuid = "46C44A27-EAAD-4593-9AA0-8FA0F87BF955";
        private PluginHostInvokerV1 _pluginHost;
        private readonly string ShowMessage = "showmessage";

        private readonly string MessageDigest = "message_digest.en.json";
        private MessageDigestReader _messageDigestReader;
        private DisplayNotification _notification;

        private string _apiBaseUri;

        private readonly string TaskCreationPath = @"Evritra\UDC\MessagingPlugin";

        private readonly string _digestPath;
        private SysTaskScheduler _sysTaskScheduler;

        public MessagingPlugin(object pluginHost)
        {
            _pluginHost = new PluginHostInvokerV1(pluginHost);
            // The digest is read from the folder holding the executing assembly, and ReadAllText
            // throws if it is absent, so the plugin cannot be constructed without the file.
            _digestPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), MessageDigest);
            _messageDigestReader = new MessageDigestReader(_pluginHost, File.ReadAllText(_digestPath));
            _sysTaskScheduler = new SysTaskScheduler(_pluginHost, TaskCreationPath);
            _notification = new DisplayNotification(_pluginHost, _sysTaskScheduler, _messageDigestReader);
        }

        public void Init()
        {
            // The reply is parsed twice: first into Result, then its nested data string as JSON.
            // Any failure, such as a missing apiBaseUri key, is only logged, and the notification
            // is still initialized.
            var res = _pluginHost.Send("Get-UdcStatus", "dummy-data");
            try
            {
                Result result = JsonConvert.DeserializeObject<Result>(res);
                JObject parsedData = JObject.Parse(result.cppCliMessage.response.data);
                _apiBaseUri = parsedData["apiBaseUri"].ToString();
            }
            catch (Exception e)
            {
                _pluginHost.LogMessage((int) PluginLogLevel.Error,
                    MethodInfo.GetCurrentMethod().Name + "::exception thrown while parsing  : " + e.Message);
            }

            _notification.Init();
        }

        public string OnNotification(string command, string data)
        {
            var result = "";
            if (_pluginHost == null)
            {
                return "_pluginHost is null";
            }

            var maxLength = 32;
            // Keeps trace logs short. A 40-character payload logs its first 32 characters followed
            // by "...".
            string trimmedData = (data.Length <= maxLength) ? data : data.Substring(0, maxLength) + "...";
            _pluginHost.LogMessage((int)PluginLogLevel.Trace, "Received Command: " + command +" Data: "+trimmedData);
            if (command == ShowMessage)
            {
                // A null template means the digest has no entry for the id taken from the payload.
                var template = _messageDigestReader.GetActionTemplateForId(MessageDigestReader.GetMessageId(data));
                if (template != null)
                {
                    _pluginHost.LogMessage((int)PluginLogLevel.Trace, "template not null");
                    try
                    {
                        // Exceptions from rule processing are logged at trace level, and the
                        // command is still reported as handled.
                        _notification.ProcessRules(template);
                    }
                    catch (Exception e)
                    {
                        _pluginHost.LogMessage((int)PluginLogLevel.Trace, " Exception: " + e.Message);
                    }

                    result = "Handling " + command + " command for " + data;
                }
                else
                {
                    result = "Action template not found for id : " + data;
                    _pluginHost.LogMessage((int)PluginLogLevel.Trace, "Action template not found");
                }
            }
            // Commands other than showmessage return an empty string.
            return result;
        }

        public void Stop()
        {
            _pluginHost.LogMessage((int)PluginLogLevel.Trace,
                "Stop message received by MessagingPlugin");
            _notification.Stop();
        }
    }
}
