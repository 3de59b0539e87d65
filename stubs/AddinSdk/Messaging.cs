// Stand-in for the add-in SDK's messaging helper (Evritra.VantageService.Utilities.Messaging): queues a
// message (by its id) for the companion app to show as a toast. The stand-in keeps the queue as one
// JSON file per message under <VantageConfigUtil.VantageRoot>/MessageQueue.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.Messaging
{
    public static class MessagingHelper
    {
        public static string QueueFolder => Path.Combine(VantageConfigUtil.VantageRoot, "MessageQueue");

        public static bool QueueMessage(string messageId, IDictionary<string, string> substitutions, string associatedApp)
        {
            if (string.IsNullOrEmpty(messageId))
            {
                return false;
            }
            try
            {
                Directory.CreateDirectory(QueueFolder);
                var message = new { Id = messageId, Substitutions = substitutions, AssociatedApp = associatedApp, Queued = DateTime.UtcNow };
                File.WriteAllText(Path.Combine(QueueFolder, messageId + ".json"), JsonConvert.SerializeObject(message));
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
