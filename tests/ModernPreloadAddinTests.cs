/*
 * Exercises the preload add-in through an AddinHost built by TestEnvironment. Host first seeds the
 * registry values the add-in reads (the device id and the AppProvisioning plug-in status) and an
 * EntitledApps.json listing two apps. Tests send contract commands and check JSON payloads, error
 * codes and the settings cache the add-in writes. Redemption-code and install requests are always
 * preceded by Get-EntitledApps in the same host, so they run against the app list it fetched.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using ModernPreloadAddin.Entry;
using Newtonsoft.Json.Linq;
using ServiceHost;
using Xunit;

namespace Tests
{
    public class ModernPreloadAddinTests
    {
        private const string Contract = "ImController";
        /// <summary>
        /// 64 hex characters; the validator tests use a 12-character id and an empty one against
        /// it.
        /// </summary>
        private const string DeviceId = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        /// <summary>
        /// The two app part numbers are 32 characters long and differ only in their last character.
        /// </summary>
        private const string App1 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa1";
        private const string App2 = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa2";
        private const string Udc = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\UDC";

        /// <summary>
        /// The host with the add-in, on a device with the given id whose AppProvisioning plug-in has
        /// the given status, entitled (in the plug-in's data file) to two apps.
        /// </summary>
        private static AddinHost Host(string deviceId = DeviceId, string pluginStatus = "1")
        {
            // Registry.SetValue with a full path creates the key if it is missing, so no setup of
            // the UDC key is needed.
            Registry.SetValue(Udc, "device_id", deviceId);
            Registry.SetValue(Udc + @"\UdcPlugins\AppProvisioningPlugin", "Status", pluginStatus);
            // Every field of an app's single module is derived from its id, so assertions can
            // rebuild the expected values: App2 gives moduleFruPn "b" plus App2 without its first
            // character, and licenseKey "key-" plus App2.
            var apps = new[] { App1, App2 }.Select(app => new JObject
            {
                ["l1FruPn"] = app,
                ["moduleList"] = new JArray(new JObject
                {
                    ["moduleFruPn"] = "b" + app.Substring(1),
                    ["size"] = "2048",
                    ["version"] = "1.0",
                    ["licenseKey"] = "key-" + app,
                    ["redemptionUrl"] = "https://redeem.example/" + app,
                    ["licenseAgreementUrl"] = "https://eula.example/" + app,
                    ["swHomePageUrl"] = "https://home.example/" + app,
                }),
            });
            Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "Udc"));
            // The file is keyed by the DeviceId constant whatever deviceId is passed, so a host
            // built with another id finds no entry under its own id.
            File.WriteAllText(Path.Combine(TestEnvironment.Root, "Udc", "EntitledApps.json"), new JObject { [DeviceId] = new JArray(apps) }.ToString());
            return TestEnvironment.HostOf(typeof(AddinEntry).Assembly);
        }

        /// <summary>
        /// For example AppList("x", "y") gives {"appList":[{"appId":"x"},{"appId":"y"}]}.
        /// </summary>
        private static string AppList(params string[] appIds) => new JObject { ["appList"] = new JArray(appIds.Select(id => new JObject { ["appId"] = id })) }.ToString();

        /// <summary>
        /// A refused request carries a JSON array of error objects as its payload; this yields
        /// their ErrorMessage values in order.
        /// </summary>
        private static IEnumerable<string> Refusals(Response response) => JArray.Parse(response.Payload).Select(error => (string)error["ErrorMessage"]);

        [Fact]
        public void IsEntitledAnswersWhetherTheDeviceHasEntitledApps()
        {
            using (var host = Host())
            {
                // Compared as an exact string, so key casing and the absence of whitespace matter.
                Assert.Equal("{\"isEntitled\":true}", host.Send(Contract, "Is-Entitled", "{}").Payload);
            }
        }

        [Fact]
        public void GetEntitledAppsAnswersTheFlattenedAppListAndCachesIt()
        {
            using (var host = Host())
            {
                var apps = JObject.Parse(host.Send(Contract, "Get-EntitledApps", "{\"appName\":\"Vantage\",\"appVersion\":\"10.1\"}").Payload)["appList"];

                // The answer renames fields: the stored l1FruPn comes back as appID, licenseKey as
                // activationCode and licenseAgreementUrl as licAgreementURL.
                Assert.Equal(new[] { App1, App2 }, apps.Select(app => (string)app["appID"]));
                Assert.Equal("b" + App2.Substring(1), (string)apps[1]["moduleFruPn"]);
                Assert.Equal("key-" + App2, (string)apps[1]["activationCode"]);
                Assert.Equal("https://eula.example/" + App2, (string)apps[1]["licAgreementURL"]);
                var cache = JObject.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Root, "AddinSettings", "LocalMachine", "017_GarneVelModernPreloadAddin.json")));
                // The cache holds the list as a compact JSON string, so it must match the answer
                // serialized with Formatting.None, element order and spacing included.
                Assert.Equal(apps.ToString(Newtonsoft.Json.Formatting.None), (string)cache["ModernPreloadApps"]);
            }
        }

        [Fact]
        public void GetAppsRedemptionCodesAnswersTheLicenseKeyAndUrlsOfTheFirstApp()
        {
            using (var host = Host())
            {
                host.Send(Contract, "Get-EntitledApps", "{}");
                // Two ids are requested, but Single requires exactly one entry back, and it must
                // be the first requested, App2.
                var codes = JObject.Parse(host.Send(Contract, "Get-AppsRedemptionCodes", AppList(App2, App1)).Payload)["appList"].Single();

                Assert.Equal(App2, (string)codes["l1FruPn"]);
                Assert.Equal("key-" + App2, (string)codes["activationCode"]);
                Assert.Equal("https://redeem.example/" + App2, (string)codes["redemptionURL"]);
                Assert.Equal("https://home.example/" + App2, (string)codes["swHomePageURL"]);
            }
        }

        [Fact]
        public void InstallEntitledAppsReportsProgressUntilTheAppIsInstalled()
        {
            using (var host = Host())
            {
                host.Send(Contract, "Get-EntitledApps", "{}");
                var progress = new List<string>();
                // The progress callback records the showStatus of the first app in each report.
                var result = host.HandleRequest(new Request { Contract = Contract, Command = "Install-EntitledApps", Payload = AppList(App1) },
                    p => progress.Add((string)JObject.Parse(p.Payload)["appList"][0]["showStatus"]));

                // The exact sequence is checked, including the two downloading reports.
                Assert.Equal(new[] { "downloading", "downloading", "downloaded", "installing", "installed" }, progress);
                Assert.Equal(0, result.ErrorCode);
                // DeepEquals requires exactly these properties and values in the final entry; an
                // extra property fails the test.
                Assert.Equal(JObject.Parse("{\"appID\":\"" + App1 + "\",\"l1FruPn\":\"" + App1 + "\",\"moduleFruPn\":\"b" + App1.Substring(1) + "\",\"progress\":100,\"showStatus\":\"installed\"}"),
                    JObject.Parse(result.Payload)["appList"][0]);
            }
        }

        [Fact]
        public async Task APowerOrLogoffEventCancelsTheInstallInProgress()
        {
            using (var host = Host())
            {
                host.Send(Contract, "Get-EntitledApps", "{}");
                // Both triggers are raised on the same host, each against a fresh install request.
                foreach (var hostEvent in new[] { ("OnPowerEvent", "{\"Trigger\":\"Suspend\"}"), ("OnSessionChange", "{\"Trigger\":\"Logoff\"}") })
                {
                    var started = new ManualResetEventSlim();
                    // The install runs on a pool thread; started is set by its first progress
                    // report, so the event is raised only once the install is under way.
                    var install = Task.Run(() => host.HandleRequest(new Request { Contract = Contract, Command = "Install-EntitledApps", Payload = AppList(App1) }, p => started.Set()));
                    // Bounded wait, so an install that never reports fails the test instead of
                    // hanging it.
                    Assert.True(started.Wait(5000));
                    host.RaiseEvent(hostEvent.Item1, hostEvent.Item2);

                    var result = await install;
                    // Checked for both triggers: the cancelled install ends with this error code
                    // and a failed status.
                    Assert.Equal(1066, result.ErrorCode);
                    Assert.Equal("install failed", (string)JObject.Parse(result.Payload)["appList"][0]["showStatus"]);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int unshare(int flags);

        [Fact]
        public void WithoutNetworkARequestAnswers503()
        {
            using (var host = Host())
            {
                Response response = null;
                var unshared = -1;
                // a thread in a network namespace of its own sees only a loopback adapter that is down
                var offline = new Thread(() =>
                {
                    // unshare acts on the calling thread only, so the rest of the test process
                    // keeps its network.
                    unshared = unshare(0x40000000);
                    response = host.Send(Contract, "Is-Entitled", "{}");
                });
                offline.Start();
                // Join makes sure response has been assigned before the asserts read it.
                offline.Join();

                // A nonzero result means the namespace could not be created; the test then fails
                // here instead of on the 503.
                Assert.Equal(0, unshared);
                Assert.Equal(503, response.ErrorCode);
                Assert.Equal("No internet detected.", response.ErrorDesc);
            }
        }

        [Fact]
        public void WhenThePluginIsNotRunningARequestAnswers404()
        {
            // Status "0" in place of the default "1".
            using (var host = Host(pluginStatus: "0"))
            {
                var response = host.Send(Contract, "Is-Entitled", "{}");

                Assert.Equal(404, response.ErrorCode);
                Assert.Equal("Plugin UDC is not running", response.ErrorDesc);
            }
        }

        [Fact]
        public void EachValidatorRefusesABadDeviceIdOrPartNumber()
        {
            using (var host = Host("02FC00000001"))
            {
                Assert.Equal(new[] { "Invalid Device ID" }, Refusals(host.Send(Contract, "Is-Entitled", "{}")));
                Assert.Equal(new[] { "Invalid Device ID" }, Refusals(host.Send(Contract, "Get-EntitledApps", "{}")));
            }

            // Contains, because the empty id may come with other refusals as well.
            using (var host = Host(""))
            {
                Assert.Contains("The deviceId parameter is empty.", Refusals(host.Send(Contract, "Is-Entitled", "{}")));
            }

            using (var host = Host())
            {
                host.Send(Contract, "Get-EntitledApps", "{}");
                // An id of the wrong form gets two refusals, in this order.
                Assert.Equal(new[] { "The l1FruPn parameter is invalid.", "The moduleFruPn parameter is empty." },
                    Refusals(host.Send(Contract, "Get-AppsRedemptionCodes", AppList("XYZ"))));
                // A 32-character id that is not among the entitled apps gets only the moduleFruPn
                // refusal.
                Assert.Equal(new[] { "The moduleFruPn parameter is empty." },
                    Refusals(host.Send(Contract, "Install-EntitledApps", AppList("cccccccccccccccccccccccccccccccc"))));
            }
        }
    }
}
