/*
 * Drives the messaging plug-in through the plug-in host while a separate add-in host holds the
 * messaging add-in and the core add-in. Tests raise timer, login, session and power events, or
 * send preference, forwarding and queueing requests. They then check the XML answers, the log
 * lines written since a snapshot, or the notification center's list. WaitForLog polls every log
 * file for text added after a Logs() snapshot taken just before the action. Each test builds its
 * own hosts and disposes the add-in host at its end. Registry and cloud-setting changes are undone
 * inside the test that makes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GenericMessagingPlugin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ServiceHost;
using Xunit;

namespace Tests
{
    /// <summary>The messaging plug-in's handlers, through the plug-in host and the real PluginEntry;
    /// the add-ins beside it (010, 007) serve what it sends over RPC. The config is the add-in tests'.</summary>
    public class GenericMessagingPluginTests
    {
        /// <summary>
        /// Contract that every SendRequest here addresses; the command name picks the handler
        /// inside it.
        /// </summary>
        private const string Contract = "SystemManagement.Messaging";
        /// <summary>
        /// Shared with the add-in tests, so preferences, policy keys and queued messages here name
        /// the same app as the message files those tests write.
        /// </summary>
        private const string AppId = GenericMessagingAddinTests.AppId;

        /// <summary>
        /// A static constructor runs before any test in this class touches a member, so reading
        /// Server here makes the add-in tests' server exist first; a null fails type initialisation
        /// and with it every test here.
        /// </summary>
        static GenericMessagingPluginTests()
        {
            Assert.NotNull(GenericMessagingAddinTests.Server);
        }

        /// <summary>
        /// Returns a new host per call; callers dispose it with using, which ends both add-ins
        /// before the next test builds its own.
        /// </summary>
        private static AddinHost Host()
        {
            var host = TestEnvironment.HostOf(typeof(GenericMessagingAddin.Entry.AddinEntry).Assembly);
            host.Load(typeof(GarneVel.CoreAddin.Entry.AddinEntry).Assembly.Location);
            return host;
        }

        /// <summary>
        /// A new plug-in host per call, so a test that changes policy or settings first and then
        /// calls this gets a plug-in that sees the change.
        /// </summary>
        private static PluginHost Plugin() => TestEnvironment.PluginOf(typeof(PluginEntry).Assembly);

        /// <summary>The answer's data, or its error when it has none.</summary>
        private static string Data(string answer)
        {
            // Callers parse the returned Data text again as XML, so Data carries an XML document
            // as its text.
            var xml = XElement.Parse(answer);
            // Single throws when the answer has no ResultCode or several, so an answer with
            // neither element fails the test here. For example, an answer holding only ResultCode
            // "Fail" returns "Fail".
            return (string)xml.Descendants("Data").FirstOrDefault() ?? (string)xml.Descendants("ResultCode").Single();
        }

        private static JArray Notifications(AddinHost host)
        {
            // Asks for every category of content notifications and parses the payload as a JSON
            // array of objects, each with an "id" field.
            return JArray.Parse(host.Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"All\"}").Payload);
        }

        /// <summary>The text of each log file (the plug-in SDK's logger writes to the file of the plug-in set up last; its
        /// lines say "[Info]", the add-in SDK's "[INFO]").</summary>
        private static Dictionary<string, string> Logs()
        {
            // Keyed by full path, so WaitForLog can match each file against its own earlier
            // length.
            return Directory.GetFiles(Path.Combine(TestEnvironment.Root, "Logs")).ToDictionary(f => f, f => TestEnvironment.ReadLog(f));
        }

        /// <summary>Waits until the logs, after what they held <paramref name="before"/>, hold every line part.</summary>
        private static string WaitForLog(Dictionary<string, string> before, params string[] parts)
        {
            // Starts empty, so the loop sleeps at least once unless no parts are given (All over
            // an empty array is true and "" is returned at once).
            var added = "";
            // Gives up after 150 rounds of 200 ms, about 30 seconds, and returns what it
            // collected, so the caller's Contains assertion reports the failure.
            for (var i = 0; i < 150 && !parts.All(added.Contains); i++)
            {
                Thread.Sleep(200);
                // A file absent from the snapshot counts from its start. Math.Min keeps Substring
                // in range when a file got shorter: a file that shrank from 500 to 300 characters
                // starts at 300 and adds nothing.
                added = string.Concat(Logs().Select(f => f.Value.Substring(before.TryGetValue(f.Key, out var old) ? Math.Min(old.Length, f.Value.Length) : 0)));
            }
            return added;
        }

        /// <summary>
        /// Uses the default cloud settings, with no hypothesis group, so per the ownership theory
        /// below the plug-in owns the schedule and must not log the hand-off line.
        /// </summary>
        [Fact]
        public void TheDailyEventRunsTheCollectionWhenThePluginOwnsTheSchedule()
        {
            using (Host())
            {
                var from = Logs();
                // The event is sent as monitor, trigger and payload; the XML answer carries the
                // result in Data and a keep-alive of 5 minutes.
                var answer = XElement.Parse(Plugin().RaiseEvent("TimeBased", "TimeBaseChange", "RunDailyEvent"));
                Assert.Equal("Success", (string)answer.Element("Data"));
                Assert.Equal("5", (string)answer.Element("KeepAliveMinutes"));
                var log = WaitForLog(from, "Daily event received.", "[Info] This schedule task message statistic");
                Assert.Contains("[Info] This schedule task message statistic", log);
                Assert.DoesNotContain("not need GMP to handle schedule task", log);
            }
        }

        /// <summary>
        /// No group gives "{}", so the filter names no value and the plug-in owns the schedule.
        /// "GMP" puts the device in the filter, but that group keeps the plug-in in charge. Only
        /// "GMA" hands the schedule to the add-in.
        /// </summary>
        [Theory]
        [InlineData(null, true)]
        [InlineData("GMP", true)]
        [InlineData("GMA", false)]
        public void TheAddinOwnsTheScheduleOnlyWhenTheDeviceIsInTheFilterAndItsGroupIsNotGMP(string group, bool pluginOwns)
        {
            // Set before Host() and the controller are built, because the decision is taken at
            // construction.
            AddinEnvironment.CloudSettings["HypothesisGroups"] = group == null ? "{}" : "{\"MessagingDailySchedulerHandler\":\"" + group + "\"}";
            try
            {
                using (Host())
                {
                    // the controller decides once per process, when it is built; each case builds one
                    var controller = Activator.CreateInstance(typeof(RequestResponder).Assembly.GetType("GenericMessagingPlugin.Utilities.MigratingFromGMPtoGMAController", true), true);
                    Assert.Equal(pluginOwns, (bool)controller.GetType().GetProperty("NeedGMPHandleScheduleTask").GetValue(controller));
                }
            }
            finally
            {
                // Removed in finally so later tests, such as the daily event test, see the default
                // settings even when this case fails.
                AddinEnvironment.CloudSettings.Remove("HypothesisGroups");
            }
        }

        [Fact]
        public void TheHourlyEventReplaysTheScheduleTableOnly()
        {
            using (Host())
            {
                var from = Logs();
                var answer = XElement.Parse(Plugin().RaiseEvent("TimeBased", "TimeBaseChange", "RunUnhandledScheduleToastHourlyEvent"));
                // The hourly path answers "Fail" yet still asks for a 5-minute keep-alive; the
                // test pins both values.
                Assert.Equal("Fail", (string)answer.Element("Data"));
                Assert.Equal("5", (string)answer.Element("KeepAliveMinutes"));
                var log = WaitForLog(from, "[Info] Pull Cms and Upe message count");
                Assert.Contains("[Info] Pull Cms and Upe message count", log);
                // Absence of the daily receipt line shows the hourly event does not fall into the
                // daily path.
                Assert.DoesNotContain("Daily event received.", log);
            }
        }

        [Theory]
        [InlineData("SystemEvent", "UserLogin")]
        [InlineData("WindowMessage", "Session")]
        [InlineData("WindowMessage", "Power")]
        public void LoginSessionAndPowerEventsRunSLRecsThenTheScheduleReplay(string monitor, string trigger)
        {
            using (Host())
            {
                var from = Logs();
                // The same power-broadcast payload goes with all three triggers; for login and
                // session it is just a body the handler receives.
                var answer = XElement.Parse(Plugin().RaiseEvent(monitor, trigger, "<PowerBroadcastEventReaction><PbtValue>18</PbtValue></PowerBroadcastEventReaction>"));
                Assert.Equal("Success", (string)answer.Element("Data"));
                Assert.Equal("5", (string)answer.Element("KeepAliveMinutes"));
                var log = WaitForLog(from, "IsPromotionsEnabledByAD", "[Info] Pull Cms and Upe message count");
                // Order check: the SLRecs marker must appear before the replay's pull-count line
                // in the collected text; the log is the failure message.
                Assert.True(log.IndexOf("IsPromotionsEnabledByAD") < log.IndexOf("[Info] Pull Cms and Upe message count"), log);
            }
        }

        [Fact]
        public void PreferencesAreSetAndReadBack()
        {
            var plugin = Plugin();
            // One request sets two categories at once; the result attribute sits on the XML
            // carried inside Data.
            var set = plugin.SendRequest(Contract, "Set-MessagingPreference", "<MessagingPreferenceSetRequest><AppPreference appId=\"" + AppId + "\"><CategoryList>" +
                "<Category categoryId=\"Services\" value=\"Disabled\" /><Category categoryId=\"Marketing\" value=\"Enabled\" /></CategoryList></AppPreference></MessagingPreferenceSetRequest>");
            Assert.Equal("success", (string)XElement.Parse(Data(set)).Attribute("result"));
            var get = XElement.Parse(Data(plugin.SendRequest(Contract, "Get-MessagingPreference", "<MessagingPreferenceGetRequest appId=\"" + AppId + "\" />")));
            var categories = get.Descendants("Category").ToDictionary(c => (string)c.Attribute("categoryId"), c => (string)c.Attribute("value"));
            Assert.Equal("Disabled", categories["Services"]);
            Assert.Equal("Enabled", categories["Marketing"]);

            // A category named in other letter case replaces the stored value.
            Func<string, string, string> setMarketing = (category, value) => (string)XElement.Parse(Data(plugin.SendRequest(Contract, "Set-MessagingPreference",
                "<MessagingPreferenceSetRequest><AppPreference appId=\"" + AppId + "\"><CategoryList><Category categoryId=\"" + category + "\" value=\"" + value +
                "\" /></CategoryList></AppPreference></MessagingPreferenceSetRequest>"))).Attribute("result");
            Assert.Equal("success", setMarketing("MARKETING", "Disabled"));
            get = XElement.Parse(Data(plugin.SendRequest(Contract, "Get-MessagingPreference", "<MessagingPreferenceGetRequest appId=\"" + AppId + "\" />")));
            // Restores Marketing before the assertion, so the stored value returns to Enabled even
            // when the check fails; get was captured before the restore.
            setMarketing("Marketing", "Enabled");
            Assert.Equal("Disabled", (string)get.Descendants("Category").Single(c => (string)c.Attribute("categoryId") == "Marketing").Attribute("value"));
        }

        [Theory]
        [InlineData("Services", 0, "Showing", "true")]
        [InlineData("DisableAll", 1, "Disabled", "false")]
        public void APolicyManagedCategoryIsReportedWithThePolicyValueAndCannotBeSet(string valueName, int data, string value, string managed)
        {
            // Written under HKLM policies before the plug-in is built. Row one (Services = 0) must
            // report Showing as managed. Row two (DisableAll = 1) must report Services as Disabled
            // but not managed. In both rows a set of Services must fail.
            using (var policy = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Evritra\" + AppId + @"\Messaging"))
            {
                policy.SetValue(valueName, data, RegistryValueKind.DWord);
                var plugin = Plugin();
                var get = XElement.Parse(Data(plugin.SendRequest(Contract, "Get-MessagingPreference", "<MessagingPreferenceGetRequest appId=\"" + AppId + "\" />")));
                var services = get.Descendants("Category").Single(c => (string)c.Attribute("categoryId") == "Services");
                Assert.Equal(managed, (string)services.Attribute("isManaged"));
                Assert.Equal(value, (string)services.Attribute("value"));
                var set = plugin.SendRequest(Contract, "Set-MessagingPreference",
                    "<MessagingPreferenceSetRequest><AppPreference appId=\"" + AppId + "\"><CategoryList><Category categoryId=\"Services\" value=\"Disabled\" /></CategoryList></AppPreference></MessagingPreferenceSetRequest>");
                Assert.Equal("failure", (string)XElement.Parse(Data(set)).Attribute("result"));
            }
            // Runs after the using has closed the key and removes the whole AppId policy branch,
            // Messaging included.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Evritra\" + AppId);
        }

        /// <summary>
        /// Both spellings of the command reach the same handler. The third row adds a "closed"
        /// argument with no "=" to show it does not stop the forward.
        /// </summary>
        [Theory]
        [InlineData("Forward-MessageInvocation", "")]
        [InlineData("ForwardMessageInvocation", "")]
        [InlineData("Forward-MessageInvocation", "&amp;closed")]
        public void AClickIsForwardedToTheNamedPluginAndFiredAsItsMessagingEvent(string command, string argumentWithoutValue)
        {
            var events = new List<Event>();
            var id = Guid.NewGuid();
            // Subscribed before the host is built so no event is missed; the handler is removed
            // after the host is gone.
            EventHelper.CustomEventFired += events.Add;
            using (Host())
            {
                var answer = Plugin().SendRequest(Contract, command,
                    "<NotificationInvokedDetails arguments=\"notificationId=" + id + "&amp;plugin=DemoPlugin&amp;buttonClicked=ok" + argumentWithoutValue + "\" />");
                Assert.Equal("success", (string)XElement.Parse(Data(answer)).Attribute("result"));
            }
            EventHelper.CustomEventFired -= events.Add;
            // Single requires exactly one event named "<plugin>_MessagingNotification"; its JSON
            // args carry the parsed notificationId and plugin.
            var fired = events.Single(e => e.Name == "DemoPlugin_MessagingNotification");
            Assert.Equal(id.ToString(), (string)JObject.Parse(fired.EventArgs)["notificationId"]);
            Assert.Equal("DemoPlugin", (string)JObject.Parse(fired.EventArgs)["plugin"]);
        }

        [Fact]
        public void AQueuedToastThatEndsUnclickedGoesToTheNotificationCenter()
        {
            using (var host = Host())
            {
                // the notification center takes notifications once the app has asked for them
                Notifications(host);
                var id = Guid.NewGuid();
                var file = GenericMessagingAddinTests.MessageFile(id);
                var answer = Plugin().SendRequest(Contract, "Queue-Message",
                    new JObject { ["Id"] = id.ToString(), ["AssociatedApp"] = AppId, ["FileLocation"] = file }.ToString());
                var result = XElement.Parse(Data(answer));
                Assert.Equal("success", (string)result.Attribute("result"));
                Assert.Equal("Message successfully added to queue", (string)result.Attribute("description"));
                JToken stored = null;
                // Polls up to 100 times at 200 ms, about 20 seconds, for the id to show up as the
                // toast ends unclicked.
                for (var i = 0; i < 100 && stored == null; i++)
                {
                    Thread.Sleep(200);
                    stored = Notifications(host).FirstOrDefault(n => (Guid)n["id"] == id);
                }
                Assert.NotNull(stored);
                // Title and action param are the values the add-in tests' message file carries for
                // this id.
                Assert.Equal("Offer", (string)stored["title"]);
                Assert.Equal("https://example.com/offer", (string)stored["actions"]["action"]["param"]);
            }
        }

        [Fact]
        public void AToastRefusedWhileItsAppsToastsAreOffGoesToTheNotificationCenter()
        {
            // The package family name plus "!App"; the message file names this AUMID so the toast
            // targets this app.
            const string commercial = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8!App";
            // Registers the AUMID under HKCR so the app counts as known while its toasts are off.
            Registry.ClassesRoot.CreateSubKey(@"AppUserModelId\" + commercial).Dispose();
            using (var settings = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\" + commercial))
            using (var host = Host())
            {
                // Set after Host() but before queueing; the toast notifier reads this Enabled
                // value of 0 and reports the app's toasts as disabled.
                settings.SetValue("Enabled", 0, RegistryValueKind.DWord);
                Notifications(host);
                var id = Guid.NewGuid();
                var file = GenericMessagingAddinTests.MessageFile(id, "\"Aumid\":\"" + commercial + "\",\"Pfn\":\"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8\"");
                Plugin().SendRequest(Contract, "Queue-Message", new JObject { ["Id"] = id.ToString(), ["AssociatedApp"] = AppId, ["FileLocation"] = file }.ToString());
                var stored = false;
                for (var i = 0; i < 100 && !stored; i++)
                {
                    Thread.Sleep(200);
                    stored = Notifications(host).Any(n => (Guid)n["id"] == id);
                }
                // Turned back on before the assertion so a failure does not leave the app's toasts
                // off for later tests.
                settings.SetValue("Enabled", 1, RegistryValueKind.DWord);
                Assert.True(stored);
            }
        }

        /// <summary>
        /// As a regular-expression replacement, "$0" would insert the whole match and "$$" a single
        /// "$". The test requires the value to be inserted exactly as written.
        /// </summary>
        [Fact]
        public void ASubstitutionValueWithDollarSignsIsInsertedAsWritten()
        {
            var message = new GenericMessagingPlugin.Model.Message { TemplateData = "Save %Price% today" };
            var resources = new[] { new GenericMessagingPlugin.Services.Repositories.Resources.ResourceItem(Guid.Empty,
                GenericMessagingAddin.Services.Repositories.Resources.ResourceType.Substitution, "Price", "$0 or $$5") };
            // ResolveResource must return true, and the %Price% placeholder must be replaced in
            // place in TemplateData.
            Assert.True(GenericMessagingPlugin.Services.Transform.MessageResourceModifier.ResolveResource(resources, message,
                new Evritra.Modern.CoreTypes.Contracts.SystemInformation.MachineInformation()));
            Assert.Equal("Save $0 or $$5 today", message.TemplateData);
        }
    }

    internal static class MessagingPluginManifest
    {
        /// <summary>The plug-in's manifest, read once a process, so written before anything reads it (by the test
        /// framework, after it has saved the machine's state): the add-in may take the daily schedule on devices in a
        /// hypothesis group.</summary>
        internal static void Write()
        {
            // Under ProgramData, beside the plug-in controller's other files; the directory is
            // created first because File.WriteAllText does not create one.
            var manifest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "ImControllerSubscription.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(manifest));
            // Overwrites any existing manifest. After XML unescaping, the setting value is the
            // JSON {"!!":[{"var":"HypothesisGroups.MessagingDailySchedulerHandler"}]}, the filter
            // the ownership theory drives through the cloud setting of that name.
            File.WriteAllText(manifest, "<ImControllerSubscription><Package><PackageInformation name=\"GenericMessagingPlugin\" /><SettingList>" +
                "<Setting key=\"Migration.SupportedGMAFilter\" value=\"{&quot;!!&quot;:[{&quot;var&quot;:&quot;HypothesisGroups.MessagingDailySchedulerHandler&quot;}]}\" />" +
                "</SettingList></Package></ImControllerSubscription>");
        }
    }
}
