/*
 * Drives the adaptive-modes add-in through an in-process AddinHost and checks its effects:
 * response payloads, events captured from EventHelper.CustomEventFired, the per-user settings
 * JSON, the store folder, the newest log file and registry values. xUnit builds a new instance for
 * each test, so the constructor and Dispose run the same cleanup of settings files, store folder,
 * start-menu shortcuts, overlay file and registry keys around every test. Events can arrive after
 * a command returns, so Fired polls for them. The settings file can be rewritten in the
 * background, so Stored retries its reads. Camera-effects calls reach FakeLvfService, which
 * AttachLvfService installs on the LvfPropertyAPI singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BrivoRix.Entry;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ObmeRio.Interfaces;
using ObmeRio.Models;
using ObmeRio.RpcClient;
using ServiceHost;
using Xunit;

namespace Tests
{
    public class BrivoRixTests : IDisposable
    {
        /// <summary>
        /// Name of the event that carries mode states, PowerMode and DispatcherMode; most
        /// assertions look for it.
        /// </summary>
        private const string UpdateModesStateEvent = "Evritra.AdaptiveModes.UpdateModesStateEvent";
        /// <summary>
        /// The add-in's per-user settings file under the test root; Dispose also derives its
        /// LocalMachine twin from this path.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(TestEnvironment.Root, "AddinSettings", "CurrentUser", Environment.UserName, "020_BrivoRix.json");
        private static readonly string StoreFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra", "Vantage", "AddinData", "BrivoRix");
        /// <summary>
        /// A folder inside the user's start-menu Programs folder, which the Apps known-folder
        /// enumeration scans recursively for .lnk and .url files, so shortcuts written here are
        /// listed as apps.
        /// </summary>
        private static readonly string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "BrivoRixTests");
        /// <summary>
        /// The dispatcher key path without its hive prefix, so it can be passed as a subkey path to
        /// Registry.LocalMachine.
        /// </summary>
        private static readonly string PowerSlider = BrivoRix.ContractHandlers.Eco.Dispatcher.DispatcherPath.Substring(@"HKEY_LOCAL_MACHINE\".Length);
        private const string Webcam = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam";

        /// <summary>
        /// Every event fired since the host was created; Record adds to it and Fired reads it, both
        /// under a lock on the list.
        /// </summary>
        private readonly List<Event> events = new List<Event>();
        private readonly AddinHost host;

        public BrivoRixTests()
        {
            // Clears leftovers of an earlier run before the add-in loads; host is still null here,
            // so Dispose does only the file and registry cleanup.
            Dispose();
            // the add-in is installed with its model folders beside it
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location), "LLNet"));
            Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(typeof(AddinEntry).Assembly.Location), "Aware"));
            // Set before HostOf so the value is already in the cloud settings when the add-in
            // starts.
            Evritra.VantageService.Utilities.Addin.AddinEnvironment.CloudSettings["blockUrl"] = "http://127.0.0.1/blocked";
            // Loads the add-in into a fresh host for this test.
            host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly);
            // Subscribed after the host is created, so events fired while it loads are not
            // recorded.
            EventHelper.CustomEventFired += Record;
        }

        /// <summary>
        /// Every step here tolerates an absent target: directories are checked first, and
        /// DeleteSubKeyTree with false does not throw for a missing key. The constructor relies on
        /// this when it runs the method on a clean machine.
        /// </summary>
        public void Dispose()
        {
            EventHelper.CustomEventFired -= Record;
            host?.Dispose();
            // Path example: ...\AddinSettings\CurrentUser\<user>\020_BrivoRix.json becomes
            // ...\AddinSettings\LocalMachine\020_BrivoRix.json after the replacement.
            foreach (var file in new[] { SettingsFile, SettingsFile.Replace(Path.Combine("CurrentUser", Environment.UserName), "LocalMachine") })
            {
                File.Delete(file);
            }
            if (Directory.Exists(StoreFolder)) Directory.Delete(StoreFolder, true);
            if (Directory.Exists(StartMenu)) Directory.Delete(StartMenu, true);
            // The overlay file holds the power mode set by Set-PowerMode; deleting it keeps one
            // test's power mode from carrying into the next.
            File.Delete(Path.Combine(TestEnvironment.Root, "PowerOverlay"));
            Registry.CurrentUser.DeleteSubKeyTree(Webcam, false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evritra\CompanionApp", false);
            Registry.LocalMachine.DeleteSubKeyTree(PowerSlider, false);
        }

        private void Record(Event e)
        {
            // The lock is needed because events may be raised on threads other than the test's.
            lock (events) events.Add(e);
        }

        /// <summary>The arguments of the events of that name fired so far, waiting up to 5 s for the first.</summary>
        private List<JObject> Fired(string name)
        {
            // Polls 50 times with 100 ms sleeps, about 5 s in all. It returns as soon as one
            // matching event exists, so events of that name that arrive later are not in the list.
            // After the timeout it returns an empty list, and callers such as First() then fail.
            for (var i = 0; i < 50; i++)
            {
                lock (events)
                {
                    // Builds the list inside the lock so Record cannot change the collection while
                    // it is enumerated; each EventArgs is parsed as a JSON object.
                    var fired = events.Where(e => e.Name == name).Select(e => JObject.Parse(e.EventArgs)).ToList();
                    if (fired.Count > 0) return fired;
                }
                Thread.Sleep(100);
            }
            return new List<JObject>();
        }

        /// <summary>
        /// Fails the test on any nonzero ErrorCode. It returns null for an empty payload, so
        /// commands that answer nothing can be checked with Assert.Null.
        /// </summary>
        private JObject Send(string contract, string command, string payload = "")
        {
            var response = host.Send(contract, command, payload);
            Assert.Equal(0, response.ErrorCode);
            return string.IsNullOrEmpty(response.Payload) ? null : JObject.Parse(response.Payload);
        }

        /// <summary>The add-in's user settings; the background feature scan may be rewriting the file.</summary>
        private static JObject Stored()
        {
            // The loop has no exit condition; the exception filter ends it. Parse failures are
            // retried only while i < 20, so at most 20 waits of 50 ms pass before the 21st failure
            // propagates. Other exceptions, such as a missing file, are never retried.
            for (var i = 0; ; i++)
            {
                try
                {
                    return JObject.Parse(File.ReadAllText(SettingsFile));
                }
                catch (Newtonsoft.Json.JsonReaderException) when (i < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static FakeLvfService AttachLvfService()
        {
            var service = new FakeLvfService();
            // Later LvfPropertyAPI calls in the process, including the add-in's own calls, go to
            // this fake.
            LvfPropertyAPI.Instance().RPCClient = service;
            return service;
        }

        [Fact]
        public void GetStatesAnswersTheStoredModeStatesAndThePowerModeWhenAsked()
        {
            // Sets up one stored state (Wellness on) and one power mode (0) so both parts of
            // Get-States can be checked.
            Send("AdaptiveModes.Wellness", "Toggle", "{\"Enable\":true}");
            Send("AdaptiveModes.Eco", "Set-PowerMode", "{\"PowerMode\":0}");

            // Eco's state is the stored one, whatever the power mode
            var states = Send("AdaptiveModes.All", "Get-States", "{\"Modes\":[\"Eco\",\"Focus\",\"Wellness\"]}");
            // State keys come back as lowercase mode names.
            Assert.Equal("{\"eco\":false,\"focus\":false,\"wellness\":true}", states["States"].ToString(Newtonsoft.Json.Formatting.None));
            // PowerMode is null unless IncludePowerMode is requested.
            Assert.Equal(JTokenType.Null, states["PowerMode"].Type);

            // no process-management service here: the power overlay answers the mode that was set
            var withPower = Send("AdaptiveModes.All", "Get-States", "{\"Modes\":[],\"IncludePowerMode\":true}");
            // With IncludePowerMode true and an empty Modes list, the answer still carries
            // PowerMode 0 from the earlier Set-PowerMode, and DispatcherMode is null because none
            // was set.
            Assert.Equal(0, (int)withPower["PowerMode"]);
            Assert.Equal(JTokenType.Null, withPower["DispatcherMode"].Type);
        }

        [Fact]
        public void RefreshStatesRunsTheFeatureStatusScan()
        {
            // Refresh-States answers with an empty payload; the scan's results arrive later as an
            // event.
            Assert.Null(Send("AdaptiveModes.All", "Refresh-States"));

            // The status scan reports per-feature results in the ErrorEvent, with entries for at
            // least Shield and Wellness.
            var status = Fired("Evritra.AdaptiveModes.ErrorEvent").First();
            Assert.NotNull(status["Shield"]);
            Assert.NotNull(status["Wellness"]);
        }

        [Fact]
        public void UnknownContractsAndCommandsAnswer404()
        {
            Assert.Equal(404, host.Send("AdaptiveModes.Nope", "Get-States", "").ErrorCode);
            Assert.Equal(404, host.Send("AdaptiveModes.All", "Get-Nope", "").ErrorCode);
            // A Set-PowerMode payload with neither PowerMode nor DispatcherMode is answered like
            // an unknown command.
            Assert.Equal(404, host.Send("AdaptiveModes.Eco", "Set-PowerMode", "{}").ErrorCode);
        }

        [Fact]
        public void SetPowerModeFiresTheModesStateEventForPowerAndDispatcherMode()
        {
            Send("AdaptiveModes.Eco", "Set-PowerMode", "{\"PowerMode\":0}");
            // Each field is sent in its own request; each request fires its own state event, so
            // the checks use Contains over the whole list.
            Send("AdaptiveModes.Eco", "Set-PowerMode", "{\"DispatcherMode\":2}");

            var fired = Fired(UpdateModesStateEvent);
            Assert.Contains(fired, e => (int?)e["PowerMode"] == 0);
            Assert.Contains(fired, e => (int?)e["DispatcherMode"] == 2);
        }

        [Theory]
        [InlineData("Focus", "{\"Timer\":45}", "Timer", "45")]
        [InlineData("Meet", "{\"AutoEnable\":true}", "AutoEnable", "true")]
        [InlineData("Shield", "{\"PromptForPublicNetwork\":true}", "PromptForPublicNetwork", "true")]
        [InlineData("Wellness", "{\"PostureWarning\":{\"Sensitivity\":60}}", "PostureWarning", "60")]
        public void ModeSettingsAndStateRoundTripThroughTheUserSettings(string mode, string change, string field, string expected)
        {
            // Each row gives a mode, a Set-Config change, the answer field and an expected
            // substring. The Wellness row's field is an object, so a substring check is used.
            // Lowercasing lets a boolean rendered as "True" match "true".
            Assert.Contains(expected, Send("AdaptiveModes." + mode, "Set-Config", change)[field].ToString().ToLowerInvariant());
            Send("AdaptiveModes." + mode, "Toggle", "{\"Enable\":true}");

            // The state is stored under "<Mode>.Status" as the string "true".
            Assert.Equal("true", (string)Stored()[mode + ".Status"]);
            // The event keys mode states by lowercase mode name, as Get-States does.
            Assert.Contains(Fired(UpdateModesStateEvent), e => (bool?)e["States"]?[mode.ToLowerInvariant()] == true);
            // a newly loaded add-in reads the settings back
            using (var next = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // A second host loaded from the same assembly answers Get-Config from the
                // persisted file.
                var config = JObject.Parse(next.Send("AdaptiveModes." + mode, "Get-Config", "").Payload);
                Assert.Contains(expected, config[field].ToString().ToLowerInvariant());
            }
        }

        [Fact]
        public void ToggleQueuesOnlyAChangeOfState()
        {
            Send("AdaptiveModes.Meet", "Toggle", "{\"Enable\":true}");
            // The second Toggle repeats the current state, so it must not queue another change.
            Send("AdaptiveModes.Meet", "Toggle", "{\"Enable\":true}");

            // Gives a duplicate event time to arrive before the count is taken; Fired alone would
            // return as soon as the first event appears.
            Thread.Sleep(300);
            Assert.Single(Fired(UpdateModesStateEvent), e => e["States"]?["meet"] != null);
        }

        [Fact]
        public void ALimitationQueueAppliesLaterValuesAfterOneFails()
        {
            var applied = new List<int>();
            // The queue applies each enqueued value through the second delegate; applying 1
            // throws.
            var queue = new BrivoRix.Common.LimitationQueue<int>(() => 0, v =>
            {
                if (v == 1) throw new InvalidOperationException();
                applied.Add(v);
            });

            // The apply failure surfaces from Enqueue to the caller.
            Assert.ThrowsAny<Exception>(() => queue.Enqueue(1));
            queue.Enqueue(2);

            Assert.Equal(new[] { 2 }, applied);
            // After the failure, value 2 is applied and becomes Current, so a failed value does
            // not block later ones.
            Assert.Equal(2, queue.Current);
        }

        [Fact]
        public void FeatureChangesKeepTheirStartTimeInTheMetrics()
        {
            Send("AdaptiveModes.Wellness", "Set-Config", "{\"EyeCare\":{\"Value\":true}}");

            // Metrics are kept as a JSON string inside the settings object, so they are parsed a
            // second time.
            var metrics = JObject.Parse((string)Stored()["Wellness.Metrics"]);
            // The EyeCare entry holds a positive start-time value once the feature changes.
            Assert.True((long)metrics["EyeCare"] > 0);
        }

        [Fact]
        public void TheEffectSettersFailWhenTheServiceCannotBeOpenedOrAnswersNothing()
        {
            var enhancement = new ObmeRio.VideoEnhancement();
            var service = AttachLvfService();
            // An empty answer makes the effect setter return -1.
            service.Answer = request => "";
            Assert.Equal(-1, enhancement.SetLight(50));

            // RpcClientInitialize now returns this code, and SetDeviceProperty answers -1 when the
            // service cannot be opened.
            service.InitCode = (long)LvfPropertyAPI.ErrorMessages.NTServiceSupport;
            Assert.Equal(-1, LvfPropertyAPI.Instance().SetDeviceProperty());
        }

        [Fact]
        public void PostureDistanceFromTheCurrentReadingIsClampedTo30To90()
        {
            var service = AttachLvfService();
            // Only requests mentioning CurrentDistance get a reading (120); every other request
            // gets an empty object.
            service.Answer = request => request.Contains("CurrentDistance") ? "{\"get\":{\"PostureWarning\":{\"CurrentDistance\":120,\"ErrorCode\":0}}}" : "{}";

            // Distance -1 asks for the current reading. The reading of 120 is clamped to 90 and
            // marked IsCurrentSet; below, a reading of 12 is clamped to 30.
            var settings = Send("AdaptiveModes.Wellness", "Set-Config", "{\"PostureWarning\":{\"Distance\":-1}}");
            Assert.Equal(90, (int)settings["PostureWarning"]["Distance"]);
            Assert.True((bool)settings["PostureWarning"]["IsCurrentSet"]);

            service.Answer = request => "{\"get\":{\"PostureWarning\":{\"CurrentDistance\":12,\"ErrorCode\":0}}}";
            Assert.Equal(30, (int)Send("AdaptiveModes.Wellness", "Set-Config", "{\"PostureWarning\":{\"Distance\":-1}}")["PostureWarning"]["Distance"]);
        }

        [Fact]
        public void PostureDistanceKeepsTheStoredValueWhenTheServiceFails()
        {
            // When no current reading comes back, Distance -1 leaves the distance at 50 and
            // IsCurrentSet false.
            var settings = Send("AdaptiveModes.Wellness", "Set-Config", "{\"PostureWarning\":{\"Distance\":-1}}");

            Assert.Equal(50, (int)settings["PostureWarning"]["Distance"]);
            Assert.False((bool)settings["PostureWarning"]["IsCurrentSet"]);
        }

        [Fact]
        public void MeetGetAvailableAnswersNoCameraFeaturesWithoutACamera()
        {
            // No camera is present in the test environment, so both camera features are reported
            // unavailable.
            var available = Send("AdaptiveModes.Meet", "Get-Available");

            Assert.False((bool)available["BackgroundBlur"]);
            Assert.False((bool)available["Autoframing"]);
        }

        [Fact]
        public void ShieldGetAppsSendsTheAppsInPagesOf30()
        {
            Directory.CreateDirectory(StartMenu);
            // Writes 31 empty shortcuts named App00 to App30; the two-digit padding makes name
            // order match numeric order.
            for (var i = 0; i < 31; i++)
            {
                File.WriteAllText(Path.Combine(StartMenu, $"App{i:00}.lnk"), "");
            }
            var pages = new List<JArray>();

            // HandleRequest takes a progress callback, and each page of apps arrives through it as
            // a JSON array before the final response.
            var response = host.HandleRequest(new Request { Contract = "AdaptiveModes.Shield", Command = "Get-Apps", Payload = "" },
                progress => pages.Add(JArray.Parse(progress.Payload)));

            Assert.Equal(ResponseType.Complete, response.Type);
            // 31 apps in pages of 30 arrive as one full page and one page of 1.
            Assert.Equal(new[] { 30, 1 }, pages.Select(p => p.Count));
            Assert.Equal("App00", (string)pages[0][0]["name"]);
        }

        [Fact]
        public void ShieldScanAddAndDeleteKeepTheVpnClients()
        {
            Directory.CreateDirectory(StartMenu);
            // An empty shortcut whose name matches a VPN client the add-in recognizes.
            File.WriteAllText(Path.Combine(StartMenu, "NordVPN.lnk"), "");
            var pages = new List<JArray>();

            host.HandleRequest(new Request { Contract = "AdaptiveModes.Shield", Command = "Scan-VpnClients", Payload = "" },
                progress => pages.Add(JArray.Parse(progress.Payload)));
            // The scan answers in a single page holding the shortcut's client and the built-in
            // Windows VPN entry, compared in sorted order.
            Assert.Equal(new[] { "NordVPN", "Windows Built-in VPN" }, pages.Single().Select(c => (string)c["Name"]).OrderBy(n => n));

            var added = Send("AdaptiveModes.Shield", "Add-Apps", "{\"appList\":[{\"name\":\"MyVpn\",\"id\":\"my.vpn\"}]}");
            // An app added by hand joins the VPN client list with VPNType 0.
            Assert.Contains(added["VpnClients"], c => (string)c["Name"] == "MyVpn" && (int)c["VPNType"] == 0);

            var deleted = Send("AdaptiveModes.Shield", "Delete-Vpn", "{\"Name\":\"NordVPN\"}");
            Assert.DoesNotContain(deleted["VpnClients"], c => (string)c["Name"] == "NordVPN");
            // A deleted client leaves the list and is recorded by name in DeletedVpnList.
            Assert.Equal("NordVPN", (string)deleted["DeletedVpnList"].Single());
            // Add-Apps with an empty appList is answered with 404.
            Assert.Equal(404, host.Send("AdaptiveModes.Shield", "Add-Apps", "{\"appList\":[]}").ErrorCode);
        }

        [Fact]
        public void PolicyValue1DisablesEveryMode()
        {
            Send("AdaptiveModes.Wellness", "Toggle", "{\"Enable\":true}");
            Send("AdaptiveModes.Shield", "Toggle", "{\"Enable\":true}");

            // A policy value of 0 leaves enabled modes on; in the JSON payload each backslash of
            // the key path is written as four characters in the C# source.
            host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"HKEY_LOCAL_MACHINE\\\\SOFTWARE\\\\Policies\\\\Evritra\\\\Commercial Vantage\",\"NewValue\":\"0\"}");
            Assert.True((bool)Send("AdaptiveModes.All", "Get-States", "{\"Modes\":[\"Wellness\"]}")["States"]["wellness"]);

            // A policy value of 1 switches off both modes that were enabled.
            host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"HKEY_LOCAL_MACHINE\\\\SOFTWARE\\\\Policies\\\\Evritra\\\\Commercial Vantage\",\"NewValue\":\"1\"}");
            var states = Send("AdaptiveModes.All", "Get-States", "{\"Modes\":[\"Shield\",\"Wellness\"]}")["States"];
            Assert.False((bool)states["shield"]);
            Assert.False((bool)states["wellness"]);
        }

        [Fact]
        public void PowerSchemeAndPowerSliderChangesRefreshThePowerModes()
        {
            // the overlay is set by another add-in instance, as by another process
            using (var other = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // The power mode is set by a second host, which is disposed before the main host
                // is asked to refresh.
                other.Send("AdaptiveModes.Eco", "Set-PowerMode", "{\"PowerMode\":2}");
            }
            // Drops earlier events, so only events fired after the power-scheme change are
            // examined.
            lock (events) events.Clear();

            // A power-scheme registry change makes the host read the overlay again and fire
            // PowerMode 2.
            host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"HKEY_LOCAL_MACHINE\\\\SYSTEM\\\\CurrentControlSet\\\\Control\\\\Power\\\\User\\\\PowerSchemes\"}");

            Assert.Contains(Fired(UpdateModesStateEvent), e => (int?)e["PowerMode"] == 2);

            // the power slider's setting 1 is the dispatcher's Efficiency
            using (var key = Registry.LocalMachine.CreateSubKey(PowerSlider))
            {
                // The dispatcher is read from the power slider's ITS_CurrentSetting DWORD.
                key.SetValue("ITS_CurrentSetting", 1, RegistryValueKind.DWord);
            }
            // Backslashes are doubled because the path is embedded in a JSON string; the slider
            // value 1 comes back as DispatcherMode 0.
            host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"" + BrivoRix.ContractHandlers.Eco.Dispatcher.DispatcherPath.Replace("\\", "\\\\") + "\"}");
            Assert.Contains(Fired(UpdateModesStateEvent), e => (int?)e["DispatcherMode"] == 0);
        }

        [Fact]
        public void WebcamInUseEnablesMeetWithAutoEnable()
        {
            // AutoEnable must be on for camera use to switch Meet on.
            Send("AdaptiveModes.Meet", "Set-Config", "{\"AutoEnable\":true}");
            // Creates one app's consent subkey under the webcam store.
            using (var key = Registry.CurrentUser.CreateSubKey(Webcam + @"\Microsoft.WindowsCamera_8wekyb3d8bbwe"))
            {
                // A LastUsedTimeStop of 0 marks the camera as in use by that app.
                key.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
            }

            // The change event names the webcam store key itself, not the app subkey.
            host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"HKEY_CURRENT_USER\\\\" + Webcam.Replace("\\", "\\\\") + "\"}");

            Assert.True((bool)Send("AdaptiveModes.All", "Get-States", "{\"Modes\":[\"Meet\"]}")["States"]["meet"]);
        }

        [Fact]
        public void WlanConnectedRunsTheDefaultVpnLaunch()
        {
            Send("AdaptiveModes.Shield", "Set-Config", "{\"AutoPromptVPN\":true}");
            Send("AdaptiveModes.Shield", "Toggle", "{\"Enable\":true}");

            // Picks the most recently written log file, which this host is writing to.
            var log = Directory.GetFiles(Path.Combine(TestEnvironment.Root, "Logs")).OrderBy(File.GetLastWriteTimeUtc).Last();
            // Counts existing matching lines first, since the log may already hold some from
            // earlier launches.
            var before = File.ReadAllLines(log).Count(l => l.EndsWith("No Default VPN."));

            host.RaiseEvent("OnWlanEvent", "{\"Trigger\":\"Connected\"}");

            // One WLAN connect event triggers exactly one default-VPN launch attempt, logged as
            // having no default VPN.
            Assert.Equal(before + 1, File.ReadAllLines(log).Count(l => l.EndsWith("No Default VPN.")));
        }

        [Fact]
        public void CompanionStopClearsTheMeetPreview()
        {
            Send("AdaptiveModes.Meet", "Set-Config", "{\"Preview\":true}");

            // A ProcessStop event for this AppxPfn turns Preview back off.
            host.RaiseEvent("OnProcMonEvent", "{\"Trigger\":\"ProcessStop\",\"AppxPfn\":\"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8\"}");

            Assert.False((bool)Send("AdaptiveModes.Meet", "Get-Config")["Preview"]);
        }

        [Fact]
        public void StartUpWritesTheStoresAndTheSenderId()
        {
            // Disposes the constructor's host so the next host starts with no store folder and
            // with VantageType set to Commercial.
            host.Dispose();
            if (Directory.Exists(StoreFolder)) Directory.Delete(StoreFolder, true);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Evritra\CompanionApp"))
            {
                key.SetValue("VantageType", "Commercial");
            }

            using (var next = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // Attached after the new host loads, so only requests sent from here on are
                // captured.
                var service = AttachLvfService();
                next.Send("AdaptiveModes.Wellness", "Set-Config", "{\"PostureWarning\":{\"Distance\":-1}}");
                // The CurrentDistance request triggered by Distance -1 carries this AppxPfn as
                // SenderId, taken from the Commercial VantageType.
                Assert.Contains("\"SenderId\":\"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8\"", service.Sent().First(r => r.Contains("CurrentDistance")));
            }

            // The stores are written at start-up and read after the host is disposed.
            var battery = JObject.Parse(File.ReadAllText(Path.Combine(StoreFolder, "store_BatterySettings.json")));
            Assert.True((bool)battery["BatterySetting"]["Global"]);
            Assert.NotNull(JObject.Parse(File.ReadAllText(Path.Combine(StoreFolder, "store_LLNet.json")))["Files"]);
            Assert.Equal(1, (int)JObject.Parse(File.ReadAllText(Path.Combine(StoreFolder, "store_Aware.json")))["StartToUse"]);
            // Start-up also marks the LLNet information as initialized in the user settings.
            Assert.NotNull((string)Stored()["LLNetInformationInitialized"]);
        }

        /// <summary>A camera-effects service that answers each JSON request through Answer.</summary>
        private sealed class FakeLvfService : ILvfRpcClient
        {
            /// <summary>
            /// Every request string received, in order; readers take a copy through Sent.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            /// <summary>
            /// Default answer is an empty JSON object; tests replace it to script replies.
            /// </summary>
            public Func<string, string> Answer = request => "{}";

            /// <summary>
            /// Appends the scripted answer to data and returns 0. It ignores length and leaves
            /// responselength unchanged.
            /// </summary>
            public int LvfMakeRequest(string request, int length, StringBuilder data, ref int responselength)
            {
                lock (Requests) Requests.Add(request);
                data.Append(Answer(request));
                return 0;
            }

            public string[] Sent()
            {
                // Copies the list under the lock, since the add-in may add requests from another
                // thread.
                lock (Requests) return Requests.ToArray();
            }

            public bool GetSupported() => true;
            public void SetSupported(bool flag) { }
            /// <summary>
            /// RpcClientInitialize returns this value; it stays 0 unless a test sets it.
            /// </summary>
            public long InitCode;
            /// <summary>
            /// The handle is always IntPtr.Zero; the other methods accept any handle and answer 0.
            /// </summary>
            public long RpcClientInitialize(out IntPtr rpcClient) { rpcClient = IntPtr.Zero; return InitCode; }
            public long RpcClientClose(IntPtr rpcClient) => 0;
            public long EnableEffectsRequest(IntPtr h) => 0;
            public long DisableEffectsRequest(IntPtr h) => 0;
            public long EnableLoggingRequest(IntPtr h) => 0;
            public long IsAdequateBaterryLevelForLvfRequest(IntPtr h, out bool isAvailable) { isAvailable = true; return 0; }
            public long IsLvfEnabledRequest(IntPtr h, out bool isEnabled) { isEnabled = true; return 0; }
            public long StartBatteryMonitorAndWaitForStop(IntPtr h) => 0;
            public long GetCriticalBatteryState(IntPtr h, out bool critical) { critical = false; return 0; }
            public long StopBatteryMonitor(IntPtr h) => 0;
            public long SetDevicePropertyByDeviceIDRequest(IntPtr h, LVFCTRL_POSTPROCESSING_RPCPAYLOAD val) => 0;
            public long GetDevicePropertyByDeviceIDRequest(IntPtr h, LVFCTRL_POSTPROCESSING_RPCPAYLOAD pval) => 0;
            public long GetLvfConfigurationRequest(IntPtr h, LVF_CONFIGURATION_PAYLOAD pval) => 0;
            public long SendCommandRequest(IntPtr h, string command, uint size) => 0;
            public long GetStatusRequest(IntPtr h, string s, uint size, StringBuilder o, uint outSize) => 0;
            public long LvfSendRequest(IntPtr h, string s, uint size, StringBuilder o, uint outSize) => 0;
            public long LvfLegacySendRequest(IntPtr h, string s, uint size, StringBuilder o, uint outSize) => 0;
            public int LvfEventRequest(string eventid, int length, LvfEventCallback lvfEvent) => 0;
            public int LvfEventCancelRequest(string eventid, int length) => 0;
        }
    }
}
