/*
 * Exercises the messaging add-in through an AddinHost, sending requests by contract and command
 * and reading their JSON payloads. The static constructor prepares state shared by every test.
 * That state is the temp variable and cloud settings that point the engine at a local server
 * answering 404. It also includes a signed config.xml for both the add-in and the plugin, defining
 * two categories and one revoked id, plus an AppUserModelId key. Messages are written as JSON
 * files under TestEnvironment.Root and queued by path, notifications are read back with
 * Get-Notifications, and events are caught by subscribing to EventHelper.CustomEventFired around
 * the calls. Work that finishes later is awaited by polling the logs or the events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GenericMessagingAddin.Entry;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class GenericMessagingAddinTests
    {
        /// <summary>
        /// Used as each message's Association and Pfn and as each category's AppId, so queued
        /// messages fall in the configured categories.
        /// </summary>
        internal const string AppId = "E046963F.TestApp_k1h2ywk1493x8";
        private const string Aumid = "E046963F.TestApp_k1h2ywk1493x8!App";
        /// <summary>
        /// A fresh id each run, listed in RevokedItemList, so queueing a message with it is refused
        /// as Revoked.
        /// </summary>
        private static readonly Guid RevokedId = Guid.NewGuid();

        // The engine's web addresses point at this server, which has nothing to serve.
        internal static readonly LocalHttpServer Server = new LocalHttpServer((path, body) => (404, ""));

        static GenericMessagingAddinTests()
        {
            Directory.CreateDirectory(TestEnvironment.Root);
            // the engine's temporary folder is %temp%, which only Windows sets
            Environment.SetEnvironmentVariable("temp", Path.GetTempPath());
            // Set before any config or host exists, so the engine reads the local server address
            // and a filter whose allowed initiatives hold only Test.
            AddinEnvironment.CloudSettings["MessagingServer"] = Server.BaseUri;
            AddinEnvironment.CloudSettings["NotificationCenterFilter"] =
                "{\"MessageIdsNotAllowed\":[],\"InitivativeAllowed\":[\"Test\"],\"Applicability\":\"true\"}";
            // The add-in and the plugin each read config.xml from their own path, so both get the
            // same signed document.
            WriteSignedConfig(GenericMessagingAddin.Services.Repositories.Config.ConfigAgent.GetPathToConfigFile());
            WriteSignedConfig(GenericMessagingPlugin.Services.Repositories.Config.ConfigAgent.GetPathToConfigFile());
            // Creates the key that the messages' Aumid refers to; Dispose only closes the handle,
            // and the key stays.
            Registry.ClassesRoot.CreateSubKey(@"AppUserModelId\" + Aumid).Dispose();
        }

        private static ServiceHost.AddinHost Host() => TestEnvironment.HostOf(typeof(AddinEntry).Assembly);

        private static Response Send(ServiceHost.AddinHost host, string contract, string command, string payload, string clientId = null)
        {
            return host.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, ClientId = clientId }, null);
        }

        /// <summary>The config.xml of the engine, signed by a certificate of the user's trusted roots.</summary>
        private static void WriteSignedConfig(string path)
        {
            // PreserveWhitespace keeps the text unchanged between signing and Save, since
            // reformatting would alter the signed content.
            var doc = new XmlDocument { PreserveWhitespace = true };
            // Each category allows 100 messages per session, and a session lasts one day because
            // 1:0:00:00 parses as one day; spacing and both paddings are zero.
            doc.LoadXml("<MessagingConfiguration>" +
                "<CategoryList><Category CategoryId=\"Marketing\" AppId=\"" + AppId + "\" SessionDuration=\"1:0:00:00\" SessionSpacing=\"0:0:00:00\" PerSession=\"100\" />" +
                "<Category CategoryId=\"Services\" AppId=\"" + AppId + "\" SessionDuration=\"1:0:00:00\" SessionSpacing=\"0:0:00:00\" PerSession=\"100\" /></CategoryList>" +
                "<RevokedItemList><Item ItemId=\"" + RevokedId + "\" /></RevokedItemList>" +
                "<CloudConfiguration><CmsDigests /></CloudConfiguration>" +
                "<Configuration QueuePaddingTimespan=\"0:0:00:00\" ScheduleMessagePaddingTimeSpan=\"0:0:00:00\" />" +
                "</MessagingConfiguration>");
            var certificate = TestEnvironment.SignWithNewCertificate(doc, "Messaging Config Signer");
            // Adding the signing certificate to the current user's root store lets the signature
            // chain to a trusted root.
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(certificate);
            root.Close();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }

        /// <summary>A message file as the web app hands it to Queue-Message; the fields given replace the defaults.</summary>
        internal static string MessageFile(Guid id, string fields = "")
        {
            // These defaults pass every evaluation rule: Marketing is configured, format 1.0 is
            // accepted, RequestRequired is true and the filter allows the Test initiative.
            var message = JObject.Parse("{\"Title\":\"Offer\",\"Category\":\"Marketing\",\"FormatVersion\":\"1.0\",\"RequestRequired\":\"true\"," +
                "\"MessageType\":\"WindowsToastMessage\",\"Initiative\":\"Test\",\"TemplateName\":\"toast\"}");
            message["Id"] = id.ToString();
            message["Association"] = AppId;
            message["Pfn"] = AppId;
            message["Aumid"] = Aumid;
            // The toast's launch and activationType become the stored notification's action param
            // and type, as the preferences test checks.
            message["TemplateData"] = "<toast launch=\"https://example.com/offer\" activationType=\"protocol\"><visual><binding template=\"ToastGeneric\"><text>Offer</text><text>Details</text></binding></visual></toast>";
            // fields is a list of JSON properties without braces; wrapping and merging it replaces
            // same-named defaults, so a Category of Unknown replaces Marketing, and an empty
            // string changes nothing.
            message.Merge(JObject.Parse("{" + fields + "}"));
            // Each file is named by its id, so messages from separate calls never share a file.
            var path = Path.Combine(TestEnvironment.Root, id + ".json");
            Directory.CreateDirectory(TestEnvironment.Root);
            File.WriteAllText(path, message.ToString());
            return path;
        }

        private static JObject Queue(ServiceHost.AddinHost host, Guid id, string fields = "")
        {
            // Queue-Message takes the id, the app and the file path rather than the message
            // itself; the reply payload carries result and description.
            var payload = new JObject { ["id"] = id.ToString(), ["associatedApp"] = AppId, ["fileLocation"] = MessageFile(id, fields) };
            return JObject.Parse(Send(host, "SystemManagement.Messaging", "Queue-Message", payload.ToString()).Payload);
        }

        private static JArray Notifications(ServiceHost.AddinHost host)
        {
            // Type Content returns the stored notifications as an array, each with id, read and
            // actions.
            return JArray.Parse(Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"All\"}").Payload);
        }

        [Fact]
        public void QueueMessageQueuesAnApplicableMessage()
        {
            using (var host = Host())
            {
                var result = Queue(host, Guid.NewGuid());
                Assert.Equal("Success", (string)result["result"]);
                Assert.Equal("Message successfully added to queue", (string)result["description"]);
                // The end date is a whole day: a message shown only today is queued.
                var today = DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                Assert.Equal("Success", (string)Queue(host, Guid.NewGuid(), "\"DisplayStartDate\":\"" + today + "\",\"DisplayEndDate\":\"" + today + "\"")["result"]);
            }
        }

        [Fact]
        public void ACancelledQueueMessageDoesNotFreeASecondSlot()
        {
            // The responder is configured and called directly, with no host.
            GenericMessagingAddin.AddinConfiguration.EnsureConfigured();
            var payload = new JObject { ["id"] = Guid.NewGuid().ToString(), ["associatedApp"] = AppId }.ToString();
            // The token is already cancelled, so the call returns null.
            Assert.Null(GenericMessagingAddin.RequestResponder.GetInstance().QueueMessageAsync(payload, null, new System.Threading.CancellationToken(true)).Result);
            // The semaphore is private and static, so it is read by reflection; a count of 1 after
            // the cancelled call shows it released no extra slot.
            var semaphore = (System.Threading.SemaphoreSlim)typeof(GenericMessagingAddin.RequestResponder)
                .GetField("RespondToEventSemaphore", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Assert.Equal(1, semaphore.CurrentCount);
        }

        /// <summary>
        /// Each case breaks one rule, and the description names it: an unsupported format version,
        /// a display window long past, a category absent from config.xml, and RequestRequired
        /// false.
        /// </summary>
        [Theory]
        [InlineData("\"FormatVersion\":\"9.0\"", "IncompatibleFormatVersion")]
        [InlineData("\"DisplayStartDate\":\"01/01/2000\",\"DisplayEndDate\":\"01/02/2000\"", "DisplayDate")]
        [InlineData("\"Category\":\"Unknown\"", "Category")]
        [InlineData("\"RequestRequired\":\"false\"", "RequestRequired")]
        public void QueueMessageFiltersByTheEvaluationRules(string fields, string reason)
        {
            using (var host = Host())
            {
                var result = Queue(host, Guid.NewGuid(), fields);
                Assert.Equal("Fail", (string)result["result"]);
                Assert.Equal("Result: Fail, Description: " + reason, (string)result["description"]);
            }
        }

        [Fact]
        public void QueueMessageFiltersARevokedMessage()
        {
            using (var host = Host())
            {
                Assert.Equal("Result: Fail, Description: Revoked", (string)Queue(host, RevokedId)["description"]);
            }
        }

        [Fact]
        public void PreferencesRoundTripAndAMessageOfADisabledCategoryGoesToTheNotificationCenter()
        {
            using (var host = Host())
            {
                Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}");
                // DisallowAlways on Services is reported back as 2, while Marketing, never set,
                // reports 1.
                var set = Send(host, "SystemManagement.Messaging", "Set-MessagingPreference",
                    "{\"appPreference\":{\"appId\":\"" + AppId + "\",\"categoryList\":[{\"categoryId\":\"Services\",\"value\":\"DisallowAlways\"}]}}");
                Assert.Equal("Success", (string)JObject.Parse(set.Payload)["result"]);
                var get = JObject.Parse(Send(host, "SystemManagement.Messaging", "Get-MessagingPreference", "{\"appId\":\"" + AppId + "\",\"Lang\":\"en\"}").Payload);
                var categories = get["appPreference"]["categoryList"].ToDictionary(c => (string)c["categoryId"], c => (int)c["value"]);
                Assert.Equal(2, categories["Services"]);
                Assert.Equal(1, categories["Marketing"]);

                var id = Guid.NewGuid();
                // The disallowed category fails evaluation, yet the message is still stored in the
                // notification center, with the toast's launch address and protocol activation as
                // its action.
                Assert.Equal("Result: Fail, Description: Category", (string)Queue(host, id, "\"Category\":\"Services\"")["description"]);
                var stored = Notifications(host).Single(n => (Guid)n["id"] == id);
                Assert.Equal("protocol", (string)stored["actions"]["action"]["type"]);
                Assert.Equal("https://example.com/offer", (string)stored["actions"]["action"]["param"]);
            }
        }

        [Theory]
        [InlineData("Marketing", true)]
        [InlineData("DisableAll", false)]
        public void APolicyManagedCategoryIsReportedAndCannotBeSet(string valueName, bool managed)
        {
            // A policy DWORD under HKLM overrides the user: a value named Marketing marks that
            // category managed, while DisableAll leaves it unmanaged; both force value 2 and make
            // a Set of value 1 fail.
            using (var policy = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Evritra\" + AppId + @"\Messaging"))
            using (var host = Host())
            {
                policy.SetValue(valueName, 1, RegistryValueKind.DWord);
                var get = JObject.Parse(Send(host, "SystemManagement.Messaging", "Get-MessagingPreference", "{\"appId\":\"" + AppId + "\",\"Lang\":\"en\"}").Payload);
                var marketing = get["appPreference"]["categoryList"].Single(c => (string)c["categoryId"] == "Marketing");
                Assert.Equal(managed, (bool)marketing["isManaged"]);
                Assert.Equal(2, (int)marketing["value"]);
                var set = Send(host, "SystemManagement.Messaging", "Set-MessagingPreference",
                    "{\"appPreference\":{\"appId\":\"" + AppId + "\",\"categoryList\":[{\"categoryId\":\"Marketing\",\"value\":1}]}}");
                Assert.Equal("Fail", (string)JObject.Parse(set.Payload)["result"]);
            }
            // The whole app policy tree is deleted after both usings close, so the policy does not
            // reach later tests.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Evritra\" + AppId);
        }

        [Fact]
        public void ForwardMessageInvocationTellsThePluginNamedInTheClick()
        {
            var events = new List<Event>();
            // Subscribing before the host starts and unsubscribing after it is disposed catches
            // every event the request raises.
            EventHelper.CustomEventFired += events.Add;
            using (var host = Host())
            {
                var response = Send(host, "SystemManagement.Messaging", "Forward-MessageInvocation",
                    "{\"arguments\":\"param?notificationId=" + Guid.NewGuid() + "&plugin=DemoPlugin&buttonclicked=ok\"}");
                Assert.Equal("Success", (string)JObject.Parse(response.Payload)["result"]);
            }
            EventHelper.CustomEventFired -= events.Add;
            var fired = events.Single(e => e.Name == "DemoPlugin_MessagingNotification");
            Assert.Equal("DemoPlugin", (string)JObject.Parse(fired.EventArgs)["pluginName"]);
        }

        [Fact]
        public void PopupMessageRefusesACallerThatIsNotSignedByTheMaker()
        {
            using (var host = Host())
            {
                // The caller is identified only by CallerPid; the process with id 1 fails the
                // signer check, so the request gets ErrorCode -1 with the reason as payload.
                var response = host.HandleRequest(new Request { Contract = "SystemManagement.Messaging", Command = "Popup-Message", Payload = File.ReadAllText(MessageFile(Guid.NewGuid())), CallerPid = 1 }, null);
                Assert.Equal(-1, response.ErrorCode);
                Assert.Equal("caller exe must be signed by Evritra", response.Payload);
            }
        }

        [Fact]
        public void NotificationsAreAddedReadAndDeleted()
        {
            using (var host = Host())
            {
                var id = Guid.NewGuid();
                Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}");
                // The second count is the baseline, so notifications left by other tests do not
                // matter; after the add it must be exactly one higher.
                var all = int.Parse(Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}").Payload);
                Assert.Equal(0, Send(host, "NotificationCenter", "Add-Notification",
                    "{\"id\":\"" + id + "\",\"title\":\"Hello\",\"content\":\"World\",\"initiative\":\"Test\",\"actions\":{\"action\":{\"type\":\"protocol\",\"param\":\"https://example.com\"}}}").ErrorCode);
                Assert.Equal(all + 1, int.Parse(Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}").Payload));
                // A new notification starts unread; Read-Notifications marks it read and
                // Delete-Notifications removes it.
                Assert.False((bool)Notifications(host).Single(n => (Guid)n["id"] == id)["read"]);

                Send(host, "NotificationCenter", "Read-Notifications", "{\"MessageIds\":[\"" + id + "\"]}");
                Assert.True((bool)Notifications(host).Single(n => (Guid)n["id"] == id)["read"]);

                Send(host, "NotificationCenter", "Delete-Notifications", "{\"MessageIds\":[\"" + id + "\"]}");
                Assert.DoesNotContain(Notifications(host), n => (Guid)n["id"] == id);
                // Adding the same id with initiative Other, which the filter's allowed list
                // doesn't hold, is refused with -1.
                Assert.Equal(-1, Send(host, "NotificationCenter", "Add-Notification", "{\"id\":\"" + id + "\",\"title\":\"t\",\"initiative\":\"Other\"}").ErrorCode);
            }
        }

        [Fact]
        public void TheBadgeStateIsSetAndReported()
        {
            var events = new List<Event>();
            EventHelper.CustomEventFired += events.Add;
            using (var host = Host())
            {
                // Set-State answers with the new state as True or False, and setting it fires
                // NotificationCenter_StateChanged with that text.
                Assert.Equal("False", Send(host, "NotificationCenter", "Set-State", "false").Payload);
                Assert.Equal("False", Send(host, "NotificationCenter", "Get-State", "").Payload);
                Assert.Equal("True", Send(host, "NotificationCenter", "Set-State", "true").Payload);
            }
            EventHelper.CustomEventFired -= events.Add;
            Assert.Contains(events, e => e.Name == "NotificationCenter_StateChanged" && e.EventArgs == "False");
        }

        [Fact]
        public void TheSystemToastSettingIsReadAndEnabled()
        {
            const string settings = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\E046963F.EvritraCompanion_k1h2ywk1493x8!App";
            using (var key = Registry.CurrentUser.CreateSubKey(settings))
            using (var host = Host())
            {
                // Enabled 0 in the app's notification settings reads as DisabledForApplication;
                // Enable-SystemState answers true, and the next read is Enabled, all for client id
                // Consumer.
                key.SetValue("Enabled", 0, RegistryValueKind.DWord);
                Assert.Equal("DisabledForApplication", Send(host, "NotificationCenter", "Get-SystemState", "", "Consumer").Payload);
                Assert.Equal("true", Send(host, "NotificationCenter", "Enable-SystemState", "", "Consumer").Payload);
                Assert.Equal("Enabled", Send(host, "NotificationCenter", "Get-SystemState", "", "Consumer").Payload);
            }
        }

        [Theory]
        [InlineData("OnPowerEvent", "{\"Trigger\":\"Resume\"}")]
        [InlineData("OnSessionChange", "{\"Trigger\":\"Logon\"}")]
        [InlineData("OnSessionChange", "{\"Trigger\":\"Unlock\"}")]
        public void ResumeLogonAndUnlockUpdateTheBadge(string callback, string args)
        {
            var events = new List<Event>();
            EventHelper.CustomEventFired += events.Add;
            using (var host = Host())
            {
                // Each trigger, delivered through the named callback, must fire
                // NotificationCenter_Badge while the host runs.
                host.RaiseEvent(callback, args);
            }
            EventHelper.CustomEventFired -= events.Add;
            Assert.Contains(events, e => e.Name == "NotificationCenter_Badge");
        }

        /// <summary>How often the add-in's log holds the text, once it holds it more often than before.</summary>
        private static int LogCount(string text, int before = -1)
        {
            var count = 0;
            // The first pass always reads because of the i == 0 term; further passes, 200 ms apart
            // and at most 99, repeat while the count is at or below before. With before left at -1
            // it returns after one read, and with before 3 it waits for a fourth occurrence or
            // about 20 seconds.
            for (var i = 0; i < 100 && count <= before || i == 0; i++)
            {
                System.Threading.Thread.Sleep(i == 0 ? 0 : 200);
                // Only the add-in's logs are searched; GenericMessagingPlugin.log is skipped.
                var logs = string.Concat(Directory.GetFiles(Path.Combine(TestEnvironment.Root, "Logs")).Where(f => !f.EndsWith("GenericMessagingPlugin.log")).Select(f => TestEnvironment.ReadLog(f)));
                // Occurrences are counted by removal: a 10-character text found twice shortens the
                // logs by 20, giving 2.
                count = (logs.Length - logs.Replace(text, "").Length) / text.Length;
            }
            return count;
        }

        [Fact]
        public void TheDailyEventAsksTheCoreAddinForTheQuietPeriodAndEvaluatesTheScheduledMessages()
        {
            using (var host = Host())
            {
                // The core add-in is loaded into the same host so the quiet-period request reaches
                // it.
                host.Load(typeof(GarneVel.CoreAddin.Entry.AddinEntry).Assembly.Location);
                // The count before the event is the baseline the second LogCount must exceed.
                var runs = LogCount("This schedule task message statistic: Pull");
                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"GenericMessagingAddin\"}");
                Assert.True(LogCount("This schedule task message statistic: Pull", runs) > runs);
            }
        }

        [Fact]
        public void TheAddinLeavesTheScheduleToAnInstalledPlugin()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra");
            // existed decides cleanup: if the root was already there only the plugin folder is
            // removed, otherwise the whole root this test created.
            var existed = Directory.Exists(root);
            var plugin = Path.Combine(root, "ImController", "Plugins", "GenericMessagingPlugin");
            Directory.CreateDirectory(plugin);
            // An empty GenericMessagingPlugin.dll in the plugins folder is enough for the add-in
            // to leave the scheduled task to the plugin.
            File.WriteAllText(Path.Combine(plugin, "GenericMessagingPlugin.dll"), "");
            try
            {
                using (var host = Host())
                {
                    var skips = LogCount("Skip OnSchedulerEvent since MessagingPlugin will handle schedule task.");
                    host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"GenericMessagingAddin\"}");
                    Assert.True(LogCount("Skip OnSchedulerEvent since MessagingPlugin will handle schedule task.", skips) > skips);
                }
            }
            finally
            {
                Directory.Delete(existed ? plugin : root, true);
            }
        }

        [Fact]
        public void TheDailyEventRemovesNotificationsOlderThanThirtyDays()
        {
            var events = new List<Event>();
            var id = Guid.NewGuid();
            using (var host = Host())
            {
                Send(host, "NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}");
                Send(host, "NotificationCenter", "Add-Notification", "{\"id\":\"" + id + "\",\"title\":\"Old\",\"initiative\":\"Test\"}");
                // The timestamp is rewritten in Unix seconds to 31 days ago, directly in the
                // plugin's SQLite history, so the daily run treats the notification as older than
                // thirty days.
                using (var command = new System.Data.SQLite.SQLiteCommand("UPDATE WebAppNotification SET TimeStamp = @old WHERE MessageID = @id"))
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "ImController", "PluginData", "GenericMessagingPlugin", "db", "MessagingHistory.sqlite")))
                {
                    connection.Open();
                    command.Connection = connection;
                    command.Parameters.AddWithValue("@old", DateTimeOffset.UtcNow.AddDays(-31).ToUnixTimeSeconds());
                    command.Parameters.AddWithValue("@id", id.ToString());
                    command.ExecuteNonQuery();
                }
                // Subscribing only now leaves out the add's events and catches those of the
                // scheduled run.
                EventHelper.CustomEventFired += events.Add;
                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"GenericMessagingAddin\"}");
                // Polls for up to about 20 seconds until a NotificationCenter event names the id.
                for (var i = 0; i < 100 && !events.Any(e => e.Name == "NotificationCenter" && e.EventArgs.Contains(id.ToString())); i++)
                {
                    System.Threading.Thread.Sleep(200);
                }
                EventHelper.CustomEventFired -= events.Add;
                Assert.DoesNotContain(Notifications(host), n => (Guid)n["id"] == id);
            }
            // The removal is reported with eventType outOfDate.
            Assert.Equal("outOfDate", (string)JObject.Parse(events.First(e => e.Name == "NotificationCenter" && e.EventArgs.Contains(id.ToString())).EventArgs)["eventType"]);
        }
    }
}
