using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Utilities.Services;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GenericMessagingPlugin;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class GenericMessagingPluginTests
    {
        private const string Contract = "SystemManagement.Messaging";

        static GenericMessagingPluginTests()
        {
            // the signed configs, the cloud settings and the local server of the add-in's tests
            RuntimeHelpers.RunClassConstructor(typeof(GenericMessagingAddinTests).TypeHandle);
        }

        private static ServiceHost.PluginHost Plugin() => TestEnvironment.PluginOf(typeof(PluginEntry).Assembly);

        private static ServiceHost.AddinHost Addin() => TestEnvironment.HostOf(typeof(GenericMessagingAddin.Entry.AddinEntry).Assembly);

        private static string Data(string brokerResponse) => Serializer.Deserialize<BrokerResponseTask>(brokerResponse).ContractResponse.Response.Data;

        private static string PluginLog(string text)
        {
            var log = Path.Combine(TestEnvironment.Root, "Logs", "GenericMessagingPlugin.log");
            for (var i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains(text)); i++)
            {
                Thread.Sleep(200);
            }
            return File.ReadAllText(log);
        }

        [Fact]
        public void TheDailyEventCollectsTheScheduledMessagesWhileThePluginOwnsTheSchedule()
        {
            using (Addin())
            {
                var response = Serializer.Deserialize<EventResponse>(Plugin().RaiseEvent("TimeBased", "TimeBaseChange", "RunDailyEvent"));
                Assert.Equal("Success", response.Data);
                Assert.Contains("This schedule task message statistic: Pull Cms and Upe message count", PluginLog("This schedule task message statistic: Pull"));
            }
        }

        [Fact]
        public void TheHourlyEventReplaysTheScheduleTable()
        {
            using (Addin())
            {
                var response = Serializer.Deserialize<EventResponse>(Plugin().RaiseEvent("TimeBased", "TimeBaseChange", "RunUnhandledScheduleToastHourlyEvent"));
                Assert.Equal("Fail", response.Data);
                Assert.Equal(5, response.KeepAliveMinutes);
                Assert.Contains("] Pull Cms and Upe message count", PluginLog("] Pull Cms and Upe message count"));
            }
        }

        [Theory]
        [InlineData("SystemEvent", "UserLogin", "")]
        [InlineData("WindowMessage", "Session", "")]
        [InlineData("WindowMessage", "Power", "<PowerBroadcastEventReaction><PbtValue>18</PbtValue></PowerBroadcastEventReaction>")]
        public void LoginSessionAndPowerEventsRunTheRecommendationsAndTheReplay(string monitor, string trigger, string parameter)
        {
            using (Addin())
            {
                var response = Serializer.Deserialize<EventResponse>(Plugin().RaiseEvent(monitor, trigger, parameter));
                Assert.Equal("Success", response.Data);
                Assert.Equal(5, response.KeepAliveMinutes);
            }
        }

        [Fact]
        public void PreferencesAreSetAndReadAndAPolicyManagedCategoryIsNotSet()
        {
            var plugin = Plugin();
            var set = Data(plugin.SendRequest(Contract, "Set-MessagingPreference",
                "<MessagingPreferenceSetRequest><AppPreference appId=\"" + GenericMessagingAddinTests.AppId + "\"><CategoryList><Category categoryId=\"Services\" value=\"Disabled\" /></CategoryList></AppPreference></MessagingPreferenceSetRequest>"));
            Assert.Contains("result=\"success\"", set);
            using (var policy = Registry.LocalMachine.CreateSubKey(@"Software\Policies\Evritra\" + GenericMessagingAddinTests.AppId + @"\Messaging"))
            {
                policy.SetValue("Marketing", 1, RegistryValueKind.DWord);
                var get = Data(plugin.SendRequest(Contract, "Get-MessagingPreference", "<MessagingPreferenceGetRequest appId=\"" + GenericMessagingAddinTests.AppId + "\" Lang=\"en\" />"));
                Assert.Contains("<Category categoryId=\"Services\" value=\"Disabled\" isManaged=\"false\" />", get);
                Assert.Contains("<Category categoryId=\"Marketing\" value=\"Disabled\" isManaged=\"true\" />", get);
                var refused = Data(plugin.SendRequest(Contract, "Set-MessagingPreference",
                    "<MessagingPreferenceSetRequest><AppPreference appId=\"" + GenericMessagingAddinTests.AppId + "\"><CategoryList><Category categoryId=\"Marketing\" value=\"Enabled\" /></CategoryList></AppPreference></MessagingPreferenceSetRequest>"));
                Assert.Contains("result=\"failure\"", refused);
            }
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies\Evritra\" + GenericMessagingAddinTests.AppId);
        }

        [Theory]
        [InlineData("Forward-MessageInvocation")]
        [InlineData("ForwardMessageInvocation")]
        public void ANotificationClickFiresTheNamedPluginsEventThroughTheService(string command)
        {
            var events = new List<Event>();
            using (Addin())
            {
                EventHelper.CustomEventFired += events.Add;
                var id = Guid.NewGuid();
                var answer = Data(Plugin().SendRequest(Contract, command, "<NotificationInvokedDetails arguments=\"notificationId=" + id + "&amp;plugin=DemoPlugin\" />"));
                EventHelper.CustomEventFired -= events.Add;
                Assert.Contains("result=\"success\"", answer);
                Assert.Equal(id.ToString(), (string)JObject.Parse(events.Single(e => e.Name == "DemoPlugin_MessagingNotification").EventArgs)["notificationId"]);
            }
        }

        [Fact]
        public void QueueMessageShowsTheToastAndTheToastLeftAloneGoesToTheAddinsNotificationCenter()
        {
            using (var addin = Addin())
            {
                addin.Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Count\",\"Category\":\"All\"}");
                var id = Guid.NewGuid();
                var request = new JObject { ["Id"] = id.ToString(), ["AssociatedApp"] = GenericMessagingAddinTests.AppId, ["FileLocation"] = GenericMessagingAddinTests.MessageFile(id) };
                var answer = Data(Plugin().SendRequest(Contract, "Queue-Message", request.ToString()));
                Assert.Contains("result=\"success\"", answer);
                JArray notifications = null;
                for (var i = 0; i < 100 && !(notifications?.Any(n => (Guid)n["id"] == id) ?? false); i++)
                {
                    Thread.Sleep(200);
                    notifications = JArray.Parse(addin.Send("NotificationCenter", "Get-Notifications", "{\"Type\":\"Content\",\"Category\":\"All\"}").Payload);
                }
                Assert.Equal("https://example.com/offer", (string)notifications.Single(n => (Guid)n["id"] == id)["actions"]["action"]["param"]);
            }
        }
    }
}
