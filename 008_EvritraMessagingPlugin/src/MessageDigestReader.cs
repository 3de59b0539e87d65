using System.Linq;
using Evritra.PluginUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PluginUtilities;

namespace Evritra.MessagingPlugin
{
    /// <summary>
    /// The message catalogue (message_digest.en.json): messages[] of {id, actionTemplate}, where the
    /// action template holds the task name, title, text and the display rules.
    /// </summary>
    public class MessageDigestReader
    {
        private readonly PluginHostInvokerV1 _pluginHost;
        private readonly JArray _messages;

        public MessageDigestReader(PluginHostInvokerV1 pluginHost, string digestJson)
        {
            _pluginHost = pluginHost;
            _messages = (JArray)JObject.Parse(digestJson)["messages"];
        }

        /// <summary>The action template of the message with that id, or null when there is none.</summary>
        public JObject GetActionTemplateForId(string id)
        {
            var message = _messages.FirstOrDefault(m => (string)m["id"] == id);
            _pluginHost.LogMessage((int)PluginLogLevel.Trace, "MessageDigestReader: message " + id + (message == null ? " not found" : " found"));
            return message?["actionTemplate"] as JObject;
        }

        /// <summary>The message id named by a showmessage command's data, {"message_id": "..."}.</summary>
        public static string GetMessageId(string data)
        {
            return JsonConvert.DeserializeObject<Data>(data)?.MessageId;
        }
    }
}
