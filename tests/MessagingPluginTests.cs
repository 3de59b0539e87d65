/*
 * Drives the messaging plug-in through UdcHost inside the test process, passing each (command,
 * payload) notification in order and collecting the answers the host hands back. Console.Error is
 * redirected for the run, so the plug-in's diagnostic lines can be asserted on. Run rewrites the
 * default config before every host, so each test starts from the same status settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using ServiceHost;
using Xunit;

namespace Tests
{
    /// <summary>008 through the device-connector host stand-in, in this process.</summary>
    public class MessagingPluginTests
    {
        private static readonly string Plugin = typeof(Evritra.MessagingPlugin.MessagingPlugin).Assembly.Location;

        /// <summary>
        /// Returns the answers in the order the notifications were handled, and everything written
        /// to standard error while the host existed.
        /// </summary>
        private static (List<string> answers, string log) Run(params (string, string)[] notifications)
        {
            Directory.CreateDirectory(TestEnvironment.Root);
            File.WriteAllText(UdcHost.DefaultConfigPath, new JObject { ["status"] = new JObject { ["apiBaseUri"] = "http://127.0.0.1:9/", ["tenantName"] = "" } }.ToString());
            var answers = new List<string>();
            var log = new StringWriter();
            // The previous error writer is kept so the finally block can restore it; otherwise a
            // throwing run would leave later tests writing into this StringWriter.
            var error = Console.Error;
            Console.SetError(log);
            try
            {
                // The host is disposed inside the try, so anything it writes while shutting down
                // still lands in the captured log.
                using (var host = new UdcHost(UdcHost.DefaultConfigPath))
                {
                    host.Run(Plugin, notifications, answers.Add);
                }
            }
            finally
            {
                Console.SetError(error);
            }
            return (answers, log.ToString());
        }

        [Fact]
        public void ShowMessageProcessesTheRulesOfTheMessagesTemplate()
        {
            var (answers, log) = Run(("showmessage", "{\"message_id\":\"udc-welcome\"}"));

            Assert.Equal(new[] { "Handling showmessage command for {\"message_id\":\"udc-welcome\"}" }, answers);
            Assert.Contains("DisplayNotification: ready", log);
            // no task scheduler here: the first rule's task fails as on a system without one
            Assert.Contains("Exception: The Windows task scheduler is not on this system", log);
            Assert.Contains("DisplayNotification: stopped", log);
        }

        [Fact]
        public void AnUnknownMessageOrCommandIsNotHandled()
        {
            var (answers, _) = Run(("showmessage", "{\"message_id\":\"none\"}"), ("hidemessage", "{\"message_id\":\"udc-welcome\"}"));

            // One answer per notification, in order: an unknown message id answers the not-found
            // text, and an unknown command answers an empty string.
            Assert.Equal(new[] { "Action template not found for id : {\"message_id\":\"none\"}", "" }, answers);
        }
    }
}
