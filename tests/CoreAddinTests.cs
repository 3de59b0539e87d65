/*
 * Exercises the core add-in through AddinHost: the settings database, registry subscriptions and
 * the registry monitor thread, self-select config, whitelisted registry writes, the quiet period
 * and OOBE timer, the config, components, shell and BIOS contracts, device info, the BLE monitor,
 * and offline update fetches and downloads. Each test builds and disposes its own hosts with
 * using. The update tests serve configs and packages from LocalHttpServer and point clients at it
 * through the SupportedClients cloud setting. Cloud settings live in process-wide
 * AddinEnvironment.CloudSettings, so a test that sets one removes it at its end. Send passes a
 * ClientId, which the UpdateUI commands use to pick the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using GarneVel.CoreAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class CoreAddinTests
    {
        /// <summary>
        /// Each call loads a new add-in instance into a new host; callers dispose it.
        /// </summary>
        private static ServiceHost.AddinHost Host() => TestEnvironment.HostOf(typeof(AddinEntry).Assembly);

        private static Response Send(ServiceHost.AddinHost host, string contract, string command, string payload, string clientId = null)
        {
            // No progress callback is passed, so this suits commands that answer only once.
            return host.HandleRequest(new Request { Contract = contract, Command = command, Payload = payload, ClientId = clientId }, null);
        }

        private static List<Event> CaptureEvents()
        {
            var events = new List<Event>();
            // Records every event fired in the process from now on, from any host; the handler
            // stays attached.
            EventHelper.CustomEventFired += events.Add;
            return events;
        }

        [Fact]
        public void AddinSettingsAreWrittenReadAndDeletedPerComponentAndUser()
        {
            using (var host = Host())
            {
                // The first write must succeed; the next two overwrite k for user u and write a
                // separate value for user w.
                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"v\",\"UserName\":\"u\"}").ErrorCode);
                host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"v2\",\"UserName\":\"u\"}");
                host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"other\",\"UserName\":\"w\"}");

                // A component name written with a dot can be read back with an underscore in its
                // place.
                Assert.Equal("v2", host.Send("GarneVel.AddinSetting", "ReadSetting", "{\"Component\":\"my_app\",\"Key\":\"k\",\"UserName\":\"u\"}").Payload);
                // ReadAllSettings returns only the asking user's keys, so w's value is absent.
                Assert.Equal("{\"k\":\"v2\"}", host.Send("GarneVel.AddinSetting", "ReadAllSettings", "{\"Component\":\"my.app\",\"UserName\":\"u\"}").Payload);

                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "DeleteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"UserName\":\"u\"}").ErrorCode);
                // After deletion, ReadSetting answers a null payload rather than an error.
                Assert.Null(host.Send("GarneVel.AddinSetting", "ReadSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"UserName\":\"u\"}").Payload);
                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "DeleteTable", "{\"Component\":\"my.app\"}").ErrorCode);
                // Deleting the same table a second time answers 498.
                Assert.Equal(498, host.Send("GarneVel.AddinSetting", "DeleteTable", "{\"Component\":\"my.app\"}").ErrorCode);
            }

            // OnExiting closed the database; the next add-in instance opens it again.
            using (var host = Host())
            {
                // The write succeeds only if the database was opened again.
                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"again\",\"Key\":\"k\",\"Value\":\"v\",\"UserName\":\"u\"}").ErrorCode);
            }
        }

        [Fact]
        public void RegistrySubscriptionsAreCountedAndAnUnknownHiveIsRefused()
        {
            // The short hive name HKLM is accepted.
            const string key = "{\"Keys\":[{\"KeyPath\":\"HKLM\\\\SOFTWARE\\\\EvritraTests\",\"ValueName\":\"v\"}]}";
            using (var host = Host())
            {
                Assert.Equal(0, host.Send("GarneVel.RegistryEvent", "SubscribeRegChange", key).ErrorCode);
                Assert.Equal(0, host.Send("GarneVel.RegistryEvent", "UnSubscribeRegChange", key).ErrorCode);
                // An unknown hive is refused with -1.
                Assert.Equal(-1, host.Send("GarneVel.RegistryEvent", "SubscribeRegChange", "{\"Keys\":[{\"KeyPath\":\"HKXX\\\\Software\"}]}").ErrorCode);
            }
        }

        [Fact]
        public void EachOfMoreThan63WatchedKeysStillRaisesItsChangeEvent()
        {
            // OnExiting of an earlier host ends the monitor thread of this process; this test runs its own.
            var manager = typeof(AddinEntry).Assembly.GetType("GarneVel.CoreAddin.ContractHandlers.RegEventContract.Service.RegMonitorManager");
            // The static Exit flag controls the monitor thread's loop; the test sets it through
            // reflection because it is not public.
            var exit = manager.GetField("Exit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // 64 distinct keys, one more than 63.
            var paths = Enumerable.Range(0, 64).Select(i => @"HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRATESTS\MANY" + i).ToList();
            var changed = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();
            Action<Event> onEvent = e => { if (e.Name == "RegistryChangeEvent") changed[(string)JObject.Parse(e.EventArgs)["KeyPath"]] = true; };
            EventHelper.CustomEventFired += onEvent;
            using (var host = Host())
            {
                // Cleared before the thread starts so its loop runs; the finally block sets it
                // back, which lets the thread end.
                exit.SetValue(null, false);
                // MonitorThread runs on its own long-running task, and a failure inside it shows
                // up as a faulted task.
                var monitor = System.Threading.Tasks.Task.Factory.StartNew(() => manager.GetMethod("MonitorThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null),
                    System.Threading.Tasks.TaskCreationOptions.LongRunning);
                try
                {
                    // a whole-key subscription (no value name) raises one change event as soon as it is watched
                    Assert.Equal(0, host.Send("GarneVel.RegistryEvent", "SubscribeRegChange",
                        "{\"Keys\":[" + string.Join(",", paths.Select(p => "{\"KeyPath\":\"" + p.Replace(@"\", @"\\") + "\"}")) + "]}").ErrorCode);
                    // Waits up to 60 × 500 ms = 30 s. It stops early if the thread ends or every
                    // path has raised its event.
                    for (var i = 0; i < 60 && !monitor.IsCompleted && !paths.All(changed.ContainsKey); i++)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    // Reports the monitor's exception text if the thread failed.
                    Assert.False(monitor.IsFaulted, monitor.Exception?.ToString());
                    Assert.DoesNotContain(paths, p => !changed.ContainsKey(p));
                }
                finally
                {
                    EventHelper.CustomEventFired -= onEvent;
                    // Restores the flag even when an assertion fails, so the thread does not run
                    // on after the test.
                    exit.SetValue(null, true);
                }
            }
        }

        [Fact]
        public void SelfSelectUpdatesMergeIntoTheStoredConfigAndTheRegistry()
        {
            var events = CaptureEvents();
            using (var host = Host())
            {
                // Each Update-Config answers {"result":true} and merges only the fields it
                // carries.
                Assert.Equal("{\"result\":true}", host.Send("CustomerInfo.SelfSelect", "Update-Config", "{\"segment\":\"SMB\"}").Payload);
                host.Send("CustomerInfo.SelfSelect", "Update-Config", "{\"smbRole\":\"owner\"}");

                // Both updates survive the merge; customtags is present as null because it was
                // never set.
                Assert.Equal("{\"customtags\":null,\"segment\":\"SMB\",\"smbRole\":\"owner\"}", host.Send("CustomerInfo.SelfSelect", "Get-Config", "").Payload);
                // The role is also written to the user's registry.
                Assert.Equal("owner", Registry.GetValue(@"HKEY_CURRENT_USER\Software\WOW6432Node\Evritra\VantageService", "SMBRole", null));
                Assert.Contains(events, e => e.Name == "SelfSelectChanged");
            }
        }

        [Fact]
        public void SetKeyChildrenWritesOnlyUnderTheWhitelistAndAnswersWhatTheRegistryHolds()
        {
            using (var host = Host())
            {
                // The first location is under the whitelist and the second is not, though its name
                // starts with the same text.
                var response = host.Send("SystemUtilities.Registry-Get-KeyChildren", "Set-KeyChildren",
                    "{\"keyList\":[{\"location\":\"HKCU\\\\SOFTWARE\\\\Evritra\\\\Tests\",\"keyChildren\":[{\"type\":0,\"name\":\"a\",\"value\":\"1\"}]}," +
                    "{\"location\":\"HKCU\\\\SOFTWARE\\\\EvritraX\",\"keyChildren\":[{\"type\":0,\"name\":\"a\",\"value\":\"1\"}]}]}");

                Assert.Equal(0, response.ErrorCode);
                // The answer holds what the registry contains after the write.
                Assert.Contains("\"name\":\"a\",\"value\":\"1\"", response.Payload);
                // The non-whitelisted key is never created, so matching is not a plain string
                // prefix check.
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\EvritraX"));
                Assert.Contains("\"value\":\"1\"", host.Send("SystemUtilities.Registry-Get-KeyChildren", "Get-KeyChildren",
                    "{\"keyList\":[{\"location\":\"HKCU\\\\SOFTWARE\\\\Evritra\\\\Tests\"}]}").Payload);
            }
        }

        [Fact]
        public void QuietPeriodHoldsOnlyOnNewWindowsWithinAnHourOfStartup()
        {
            using (var host = Host())
            {
                // With a minimum version no Windows build reaches, the machine never counts as new
                // and no quiet period applies.
                AddinEnvironment.CloudSettings["NewWindowsMinVersion"] = "999.0";
                Assert.Equal("{\"isQuietPeriod\":false}", host.Send("VantageService.OOBE", "Calc-QuietPeriod", "").Payload);

                AddinEnvironment.CloudSettings["NewWindowsMinVersion"] = "0.0";
                // Environment.TickCount is milliseconds since start-up as an int and turns
                // negative after about 24.9 days, so a negative value counts as outside the first
                // hour.
                var startedWithinAnHour = Environment.TickCount >= 0 && Environment.TickCount < 3600 * 1000;
                Assert.Equal("{\"isQuietPeriod\":" + (startedWithinAnHour ? "true" : "false") + "}", host.Send("VantageService.OOBE", "Calc-QuietPeriod", "").Payload);
                AddinEnvironment.CloudSettings.Remove("NewWindowsMinVersion");
            }
        }

        [Fact]
        public void TheOobeTimeCountOfALogonTicksOnAMachineWhoseSetupIsComplete()
        {
            // The test saves these OOBE values and restores them in the finally block.
            const string oobe = @"SOFTWARE\WOW6432Node\Evritra\OOBE";
            var names = new[] { "OobeTimeCount", "OobeTimeCountInterval", "QuietPeriodMinutes" };
            // A missing key or value saves as null, which the finally block turns into a delete.
            var saved = Array.ConvertAll(names, n => Registry.LocalMachine.OpenSubKey(oobe)?.GetValue(n));
            // The timer reports its stop in a log line, so any log file is searched for it.
            Func<bool> stopped = () => Directory.GetFiles(Path.Combine(TestEnvironment.Root, "Logs"))
                .Any(f => TestEnvironment.ReadLog(f).Contains("Stop count oobe time since is already outside quiet period."));
            // a quiet period of 0 minutes ends the count at the first tick that finds the setup complete
            AddinEnvironment.CloudSettings["QuietPeriodMinutes"] = "0";
            try
            {
                using (var host = Host())
                {
                    host.RaiseEvent("OnSessionChange", "{\"Trigger\":\"SessionLogon\"}");
                    // the first tick comes one minute after the count started (in this process)
                    for (var i = 0; i < 140 && !stopped(); i++)
                    {
                        // Up to 140 × 500 ms = 70 s, enough for the first tick about one minute
                        // after the count starts.
                        System.Threading.Thread.Sleep(500);
                    }
                    Assert.True(stopped());
                }
            }
            finally
            {
                AddinEnvironment.CloudSettings.Remove("QuietPeriodMinutes");
                using (var key = Registry.LocalMachine.CreateSubKey(oobe))
                {
                    for (var i = 0; i < names.Length; i++)
                    {
                        // A value that did not exist before is deleted; any other is written back
                        // as it was.
                        if (saved[i] == null) key.DeleteValue(names[i], false); else key.SetValue(names[i], saved[i]);
                    }
                }
            }
        }

        [Fact]
        public void ConfigComponentsShellAndBiosAnswer()
        {
            // A minimal manifest of a second add-in that Vantage.Components should list by name
            // and version.
            var manifest = Path.Combine(VantageConfigUtil.AddinRootFolder, "SomeAddin", "AddinManifest.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(manifest));
            File.WriteAllText(manifest, "<Addin><Name>SomeAddin</Name><Version>1.2.3</Version></Addin>");
            using (var host = Host())
            {
                // Without the ABParams cloud setting the command answers 498; once set, it answers
                // the value verbatim.
                Assert.Equal(498, host.Send("GarneVel.ConfigInfo", "Get-ABParams", "").ErrorCode);
                AddinEnvironment.CloudSettings["ABParams"] = "{\"exp\":\"b\"}";
                Assert.Equal("{\"exp\":\"b\"}", host.Send("GarneVel.ConfigInfo", "Get-ABParams", "").Payload);
                AddinEnvironment.CloudSettings.Remove("ABParams");

                // List-All maps each add-in's name to its manifest version.
                Assert.Equal("1.2.3", JObject.Parse(host.Send("Vantage.Components", "List-All", "").Payload)["SomeAddin"]);

                // A payload that is not JSON is refused with 498.
                Assert.Equal(498, host.Send("Vantage.CommonShell", "Set-RunningShellInfo", "not json").ErrorCode);
                host.Send("Vantage.CommonShell", "Set-RunningShellInfo", "{\"shellName\":\"Vantage\",\"shellVersion\":\"10.1\",\"processId\":42}");
                // Get-RunningShellInfo echoes the last stored shell info.
                Assert.Equal("{\"shellName\":\"Vantage\",\"shellVersion\":\"10.1\",\"processId\":42}", host.Send("Vantage.CommonShell", "Get-RunningShellInfo", "").Payload);

                Assert.True(JObject.Parse(host.Send("Vantage.CoreBiosAssistant", "Get-SupportFunction", "").Payload).ContainsKey("biosVersion"));
            }
        }

        [Fact]
        public void DeviceInfoAnswersAndTheWindowsOnlySamplersFailWithoutTheirDlls()
        {
            using (var host = Host())
            {
                var device = host.Send("VantageService.DeviceInfo", "Get-DeviceInfo", "");
                // The reported OS version matches the one the runtime reports.
                Assert.Equal(Environment.OSVersion.Version.ToString(), (string)JObject.Parse(device.Payload)["os"]["version"]);

                var progress = new List<Response>();
                foreach (var command in new[] { "Get-DiskInfo", "Get-MemoryUsage", "Monitor-SystemPerformance", "Monitor-PerformanceInfo" })
                {
                    // Each sampler is sent with a progress callback, so any progress it sent would
                    // be collected.
                    var response = host.HandleRequest(new Request { Contract = "VantageService.DeviceInfo", Command = command }, progress.Add);
                    // Each of these commands fails with 498, and none sends progress first.
                    Assert.Equal(498, response.ErrorCode);
                }
                Assert.Empty(progress);
            }
        }

        [Fact]
        public void BleMonitorListsTheConfiguredDevicesAndPowerEventsReachThem()
        {
            // One Bluetooth device under a filter that compares 1 with 1.
            AddinEnvironment.CloudSettings["AudioMonitorConfig"] = "{\"Filter\":{\"==\":[1,1]},\"BluetoothDevices\":[{\"DataType\":\"FF\",\"VendorId\":\"17EF\",\"ProductId\":\"60A0\"}]}";
            var events = CaptureEvents();
            using (var host = Host())
            {
                Assert.Equal(0, host.Send("Vantage.BleDeviceMonitor", "Start", "").ErrorCode);
                // GetMonitorDevices answers the configured device list as JSON.
                Assert.Equal("[{\"DataType\":\"FF\",\"VendorId\":\"17EF\",\"ProductId\":\"60A0\"}]", host.Send("Vantage.BleDeviceMonitor", "GetMonitorDevices", "").Payload);
                Assert.Equal(0, host.Send("Vantage.BleDeviceMonitor", "Stop", "").ErrorCode);

                host.RaiseEvent("OnPowerEvent", "{\"Trigger\":\"PowerStatusChange\"}");
                host.RaiseEvent("OnPowerEvent", "{\"Trigger\":\"Suspend\"}");
                // Power events reach the add-in after the monitor has stopped, and a status change
                // fires its own event.
                Assert.Contains(events, e => e.Name == "PowerStatusChangeEvent");
            }
            AddinEnvironment.CloudSettings.Remove("AudioMonitorConfig");
        }

        [Fact]
        public void NeedRefreshAndGetLatestFolderFollowTheNewestValidRevision()
        {
            // The same revision is created under both Preload and Experiences for client c1.
            Directory.CreateDirectory(Path.Combine(VantageConfigUtil.ConfigurationRoot, "Preload", "c1", "20240101-0000"));
            Directory.CreateDirectory(Path.Combine(VantageConfigUtil.ConfigurationRoot, "Experiences", "c1", "20240101-0000"));
            using (var host = Host())
            {
                // The ClientId is sent in upper case and still finds c1's Preload revision.
                Assert.EndsWith(Path.Combine("Preload", "c1", "20240101-0000"), Send(host, "Vantage.UpdateUI", "GetLatestFolder", "", "C1").Payload.Replace('\\', '/'));

                // Reports an older preload revision as the one the web app is showing.
                Assert.Equal(0, host.Send("Vantage.UpdateUI", "NotifyWebAppStatus", "{\"LatestPreloadFolder\":\"20230101-0000\"}").ErrorCode);
                // With an empty payload NeedRefresh answers true; with the current revision as
                // payload it answers false.
                Assert.Equal("{\"result\":true}", Send(host, "Vantage.UpdateUI", "NeedRefresh", "", "c1").Payload);
                Assert.Equal("{\"result\":false}", Send(host, "Vantage.UpdateUI", "NeedRefresh", "20240101-0000", "c1").Payload);

                // Without a preload folder, a revision of zips with no subscription is not served unchecked.
                var folder = Path.Combine(VantageConfigUtil.ConfigurationRoot, "Experiences", "c9", "20240101-0000");
                // A client with an Experiences revision holding a zip but with no Preload folder.
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "app.zip"), "zip content");
                // That revision is not served, so the payload is null.
                Assert.Null(Send(host, "Vantage.UpdateUI", "GetLatestFolder", "", "c9").Payload);
            }
        }

        [Fact]
        public void TriggerUpdateFetchesTheClientConfigAndDropsAnUnsignedOne()
        {
            var requests = new List<string>();
            // The server records each request path and answers with an unsigned config of a later
            // revision.
            using (var server = new LocalHttpServer((path, body) => { requests.Add(path); return (200, "<WebAppConfig revision=\"20990101-0000\" />"); }))
            using (var host = Host())
            {
                AddinEnvironment.CloudSettings["SupportedClients"] = "[{\"Id\":\"c3\",\"FetchServer\":\"" + server.BaseUri.TrimEnd('/') + "\"}]";
                // The client id is sent as C3, but the fetch requests c3.xml.
                var response = Send(host, "Vantage.UpdateUI", "TriggerUpdate", "", "C3");

                Assert.Equal(0, response.ErrorCode);
                Assert.Equal(new[] { "/enm/vantage30/service/appconfig/c3.xml" }, requests);
                // A TriggerUpdate records the client's launch time.
                Assert.NotEqual(DateTime.MinValue, TimeSettings.ReadLastLaunchTime("c3"));
                // The unsigned config is not cached.
                Assert.False(File.Exists(Path.Combine(VantageConfigUtil.ConfigurationRoot, "Experiences", "c3", "ConfigCache.json")));
                // A client id of ".." is refused with this error code.
                Assert.Equal(-2147024809, Send(host, "Vantage.UpdateUI", "TriggerUpdate", "", "..").ErrorCode);
                AddinEnvironment.CloudSettings.Remove("SupportedClients");
            }
        }

        [Fact]
        public void ASecondFetchSendsTheETagAndKeepsTheTrustedCachedConfigOn304()
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml("<WebAppConfig revision=\"20990101-0000\" />");
            // The config is signed with a new certificate; adding it to the user's root store
            // makes the signature trusted.
            var certificate = TestEnvironment.SignWithNewCertificate(doc, "Config Signer");

            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(certificate);
            var etags = new List<string>();
            try
            {
                // Records each If-None-Match header and sends ETag "v1". The first request gets
                // the signed config, and every later one gets 304.
                using (var server = new LocalHttpServer(context =>
                {
                    etags.Add(context.Request.Headers["If-None-Match"]);
                    context.Response.AddHeader("ETag", "\"v1\"");
                    return etags.Count == 1 ? (200, doc.OuterXml) : (304, "");
                }))
                using (var host = Host())
                {
                    AddinEnvironment.CloudSettings["SupportedClients"] = "[{\"Id\":\"c7\",\"FetchServer\":\"" + server.BaseUri.TrimEnd('/') + "\"}]";
                    var first = Send(host, "Vantage.UpdateUI", "TriggerUpdate", "", "c7");
                    var second = Send(host, "Vantage.UpdateUI", "TriggerUpdate", "", "c7");

                    // The first fetch sends no ETag; the second sends back the one it was given.
                    Assert.Equal(new[] { null, "\"v1\"" }, etags);
                    // Both fetches end in the same message: the first because the cached config is
                    // current, the second because of the 304.
                    Assert.Equal("No need to update!", first.ErrorDesc);
                    Assert.Equal(first.ErrorDesc, second.ErrorDesc);
                    AddinEnvironment.CloudSettings.Remove("SupportedClients");
                }
            }
            finally
            {
                // Removes the certificate from the user's root store even if an assertion fails.
                root.Remove(certificate);
                root.Close();
            }
        }

        [Fact]
        public void TheWeeklyScheduleUpdatesOnlyClientsLaunchedLatelyOrNotUpdatedFor60Days()
        {
            var requests = new List<string>();
            // Every request gets 404, so only the request paths matter.
            using (var server = new LocalHttpServer((path, body) => { requests.Add(path); return (404, ""); }))
            using (var host = Host())
            {
                var fetch = server.BaseUri.TrimEnd('/');
                // c4 and c5 have a filter comparing 1 with 1; c6's filter compares 1 with 2, and
                // c6 is never requested.
                AddinEnvironment.CloudSettings["SupportedClients"] = "[{\"Id\":\"c4\",\"FetchServer\":\"" + fetch + "\",\"Filter\":{\"==\":[1,1]}}," +
                    "{\"Id\":\"c5\",\"FetchServer\":\"" + fetch + "\",\"Filter\":{\"==\":[1,1]}}," +
                    "{\"Id\":\"c6\",\"FetchServer\":\"" + fetch + "\",\"Filter\":{\"==\":[1,2]}}]";
                // c4 was launched a day ago. c5 was launched ten days ago and updated a day ago,
                // so it fits neither rule.
                TimeSettings.UpdateLastLaunchTime("c4", DateTime.Now.AddDays(-1));
                TimeSettings.UpdateLastLaunchTime("c5", DateTime.Now.AddDays(-10));
                TimeSettings.UpdateLastUpdateTime("c5", DateTime.Now.AddDays(-1));

                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"VantageCoreAddinWeekScheduleTask\"}");

                // Only c4 is fetched.
                Assert.Equal(new[] { "/enm/vantage30/service/appconfig/c4.xml" }, requests);
                AddinEnvironment.CloudSettings.Remove("SupportedClients");
            }
        }

        [Fact]
        public void ADownloadIsKeptOnlyWhenItsSha256Matches()
        {
            // The expected hash is the lowercase hex SHA-256 of the bytes the server returns.
            var content = System.Text.Encoding.UTF8.GetBytes("zip content");
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                hash = BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            }
            var target = Path.Combine(TestEnvironment.Root, "downloads", "app.zip");
            var requests = new List<string>();
            using (var server = new LocalHttpServer((path, body) => { requests.Add(path); return (200, "zip content"); }))
            {
                // A hash that does not match makes Download return false and leaves no file.
                Assert.False(HttpHelper.Download(server.BaseUri + "app.zip", target, new string('0', 64)));
                Assert.False(File.Exists(target));
                // With the matching hash the file is kept with the served bytes.
                Assert.True(HttpHelper.Download(server.BaseUri + "app.zip", target, hash));
                Assert.Equal(content, File.ReadAllBytes(target));

                // A client's fetch server serves that client only; a client without one is not sent there.
                AddinEnvironment.CloudSettings["SupportedClients"] = "[{\"Id\":\"c10\",\"FetchServer\":\"" + server.BaseUri.TrimEnd('/') + "\"},{\"Id\":\"c11\"}]";
                // The download base folder must exist before DownloadApps runs.
                Directory.CreateDirectory(UpdateConfig.LocalDownloadBasePath);
                var apps = new List<AppComponent> { new AppComponent { Name = "a", Version = "1.0", Hash = hash, FileName = "a.zip" } };
                // c10's package is requested from its fetch server at a path built from client,
                // name and version, as in a-app-1.0.zip.
                Assert.True(AppDownloader.DownloadApps("c10", Path.Combine(UpdateConfig.LocalDownloadBasePath, "c10"), apps));
                apps = new List<AppComponent> { new AppComponent { Name = "b", Version = "1.0", Hash = new string('0', 64), FileName = "b.zip" } };
                // c11 has no fetch server, so its package is not requested from this server.
                AppDownloader.DownloadApps("c11", Path.Combine(UpdateConfig.LocalDownloadBasePath, "c11"), apps);
                AddinEnvironment.CloudSettings.Remove("SupportedClients");
                Assert.DoesNotContain("/enm/vantage30/packages/apps/c11/b-app-1.0.zip", requests);
                Assert.Contains("/enm/vantage30/packages/apps/c10/a-app-1.0.zip", requests);
            }
        }
    }
}
