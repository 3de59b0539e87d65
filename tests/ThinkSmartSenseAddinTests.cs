using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using ThinkSmartSenseAddin.Entry;
using Xunit;

namespace Tests
{
    public class ThinkSmartSenseAddinTests : IDisposable
    {
        private const string Contract = "SystemManagement.SmartSense";
        private const string ITS = @"SYSTEM\CurrentControlSet\Services\LITSSVC";
        private const string SmartSense = @"SYSTEM\CurrentControlSet\Services\SmartSense";
        private const string Elliptic = @"SOFTWARE\Elliptic Labs";
        private const string AddinData = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin";
        private const string PluginData = @"SOFTWARE\Evritra\ImController\PluginData\ThinkSmartSensePlugin";

        /// <summary>
        /// xunit builds a new instance for each test and disposes it afterwards, so calling Dispose
        /// here also clears keys that an earlier test left behind if it stopped before its own
        /// cleanup.
        /// </summary>
        public ThinkSmartSenseAddinTests() => Dispose();

        public void Dispose()
        {
            foreach (var key in new[] { ITS, SmartSense, Elliptic })
            {
                // With false, a key that is not there is skipped instead of throwing, which is the
                // usual case on a fresh run.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(AddinData, false);
            Registry.CurrentUser.DeleteSubKeyTree(PluginData, false);
        }

        /// <summary>
        /// Creates every missing key on the path, then writes the value as a DWORD.
        /// </summary>
        private static void Set(RegistryKey hive, string path, string name, int value)
        {
            using (var key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// A value that is absent from the key reads as -99, a number no test writes, so a missing
        /// write can be told apart from 0.
        /// </summary>
        private static int Get(RegistryKey hive, string path, string name)
        {
            using (var key = hive.OpenSubKey(path))
            {
                return (int)key.GetValue(name, -99);
            }
        }

        /// <summary>
        /// Wraps one key and value in the SettingList request shape that the setters take; nothing
        /// is escaped, so the key and value must hold no quote or backslash.
        /// </summary>
        private static string Request(string key, string value) => "{\"SettingList\":[{\"Setting\":[{\"key\":\"" + key + "\",\"value\":\"" + value + "\"}]}]}";

        /// <summary>
        /// Each call loads its own host and insists on transport code 0, so setter failures show up
        /// only in the JSON payload; tests that expect a non-zero code call the host directly.
        /// </summary>
        private static string Send(string command, string payload = "")
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                var response = host.Send(Contract, command, payload);
                Assert.Equal(0, response.ErrorCode);
                return response.Payload;
            }
        }

        /// <summary>Sends a request while a stand-in sensing service answers on its pipe; gives the payload and the messages received.</summary>
        private static (string payload, List<string> messages) SendToService(string command, string payload)
        {
            var messages = new List<string>();
            // Opened before the request is sent and limited to one instance of the pipe name.
            using (var server = new NamedPipeServerStream("com.evritra.smartsense.settings", PipeDirection.InOut, 1))
            {
                var serve = new Thread(() =>
                {
                    try
                    {
                        // Blocks until a client connects; any failure here is swallowed and leaves
                        // the message list empty.
                        server.WaitForConnection();
                        var buffer = new byte[64];
                        // A single Read of up to 64 bytes: the bytes it returns become text such
                        // as "01-01" for two bytes of value 1, and the tests compare that text
                        // whole.
                        messages.Add(BitConverter.ToString(buffer, 0, server.Read(buffer, 0, buffer.Length)));
                        // Answers with a single zero byte, flushed so that it is sent before the
                        // pipe is closed.
                        server.WriteByte(0);
                        server.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true };
                serve.Start();
                var answer = Send(command, payload);
                // Waits at most a second; because the thread is a background thread, a client that
                // never connects cannot keep the test process alive.
                serve.Join(1000);
                return (answer, messages);
            }
        }

        [Fact]
        public void GetCapabilityReadsTheRegistryAndGatesTheCoolingCapabilitiesOnTheRunningService()
        {
            Set(Registry.LocalMachine, SmartSense + @"\Parameters\HPD", "Video", 1);
            Set(Registry.LocalMachine, ITS + @"\IC", "Gen", 7);
            Set(Registry.LocalMachine, ITS + @"\IC", "DYTCVersion", 5);
            Set(Registry.LocalMachine, ITS + @"\IC\CQL", "CurrentSetting", 1);

            var payload = Send("Get-Capability");

            Assert.Contains("{\"key\":\"SmartSenseFeature\",\"value\":\"True\"},{\"key\":\"AutoKeyboardBacklightControl\",\"value\":\"False\"},{\"key\":\"HumanPresenceDetection\",\"value\":\"True\"},{\"key\":\"Gen\",\"value\":\"7\"},{\"key\":\"DYTCVersion\",\"value\":\"5\"}", payload);
            // no ITS service runs here, so CQL is not asked for though its key exists
            Assert.Contains("{\"key\":\"ITSSvcRunning\",\"value\":\"False\"},{\"key\":\"CQL\",\"value\":\"False\"}", payload);
        }

        [Fact]
        public void GetIntelligentCoolingSettingReadsTheITSKeys()
        {
            Set(Registry.LocalMachine, ITS + @"\IC\TIO", "CurrentSetting", 1);
            Set(Registry.LocalMachine, ITS + @"\IC\MMC", "CurrentSetting", 3);
            Set(Registry.LocalMachine, ITS + @"\IC\PSC", "CurrentSetting", 8);
            // InterfaceType 26 comes back as ITSDescriptionType in eight-digit hex, 0x0000001A,
            // while PSC's 8 is echoed as plain text.
            Set(Registry.LocalMachine, ITS + @"\IC", "InterfaceType", 26);

            Assert.Equal("{\"SettingList\":[{\"key\":\"Auto\",\"value\":\"True\"},{\"key\":\"FHP\",\"value\":\"False\"},{\"key\":\"MMC\",\"value\":\"Performance\"},{\"key\":\"PSC\",\"value\":\"8\"},"
                + "{\"key\":\"Toast\",\"value\":\"False\"},{\"key\":\"AMT\",\"value\":\"False\"},{\"key\":\"ITSDescriptionType\",\"value\":\"0x0000001A\"}]}", Send("Get-IntelligentCoolingSetting"));
        }

        [Fact]
        public void SetIntelligentCoolingSettingRefusesAnUnknownKeyAndAPayloadThatIsNoRequest()
        {
            // An unknown key is refused inside the payload as ErrorCode "2" while the transport
            // code stays 0; a payload that is not JSON fails at the transport level with code 3
            // instead.
            Assert.Equal("{\"ErrorCode\":\"2\"}", Send("Set-IntelligentCoolingSetting", Request("Turbo", "True")));
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal(3, host.Send(Contract, "Set-IntelligentCoolingSetting", "not json").ErrorCode);
            }
        }

        [Fact]
        public void GetSmartSenseSettingAndGetNeverModeReadTheServiceParameters()
        {
            Set(Registry.LocalMachine, SmartSense + @"\Parameters", "IsSmartSenseEnabled", 1);
            // BrowsingModeTime is stored as 300 but reported as 5 below.
            Set(Registry.LocalMachine, SmartSense + @"\Parameters", "BrowsingModeTime", 300);

            var payload = Send("Get-SmartSenseSetting");

            // Only the prefix is checked, so any settings after BrowsingModeTime may vary;
            // Get-NeverMode must answer with exactly the same text.
            Assert.StartsWith("{\"SettingList\":[{\"key\":\"IsSmartSenseEnabled\",\"value\":\"True\"},{\"key\":\"WalkingMode\",\"value\":\"False\"},{\"key\":\"BrowsingMode\",\"value\":\"False\"},{\"key\":\"BrowsingModeTime\",\"value\":\"5\"}", payload);
            Assert.Equal(payload, Send("Get-NeverMode"));
        }

        [Fact]
        public void SetSmartSenseSettingSendsTheModeAndTheTimeInSeconds()
        {
            // Two separate exchanges, each with its own pipe server and host, so each message list
            // holds one entry.
            var walking = SendToService("Set-SmartSenseSetting", Request("WalkingMode", "True"));
            var time = SendToService("Set-SmartSenseSetting", Request("BrowsingModeTime", "5"));

            Assert.Equal("{\"ErrorCode\":\"0\"}", walking.payload);
            Assert.Equal(new[] { "01-01-04-00-05-00-00-00-01-00-00-00" }, walking.messages);
            Assert.Equal(new[] { "01-01-05-00-2C-01-00-00" }, time.messages);
        }

        [Fact]
        public void SetSmartSenseSettingAnswersTheSettersErrorsForAnUnknownKeyAndABadTime()
        {
            // NeverMode has its own getter command, but this setter does not accept it as a key
            // and refuses it as unknown with -2; a time that is not a number gives -1.
            Assert.Equal("{\"ErrorCode\":\"-2\"}", Send("Set-SmartSenseSetting", Request("NeverMode", "True")));
            Assert.Equal("{\"ErrorCode\":\"-1\"}", Send("Set-SmartSenseSetting", Request("BrowsingModeTime", "five")));
        }

        [Fact]
        public void GetHPDSettingsReadsTheHPDKeyAndTheEllipticSensor()
        {
            // Only these three values exist; every other HPD setting falls back to False or 0 in
            // the answer, and this one Elliptic value makes both Elliptic entries True.
            Set(Registry.LocalMachine, SmartSense + @"\Parameters\HPD", "Global", 3);
            Set(Registry.LocalMachine, SmartSense + @"\Parameters\HPD", "ApproachDistance", 40);
            Set(Registry.LocalMachine, Elliptic + @"\Virtual Lock Sensor\UserSettings\OnBattery", "Enable", 1);

            Assert.Equal("{\"SettingList\":[{\"key\":\"Global\",\"value\":\"True\"},{\"key\":\"Approach\",\"value\":\"False\"},{\"key\":\"ApproachDistance\",\"value\":\"40\"},"
                + "{\"key\":\"PresentLeave\",\"value\":\"False\"},{\"key\":\"LeaveWait\",\"value\":\"0\"},{\"key\":\"LeaveDistance\",\"value\":\"0\"},{\"key\":\"Leave\",\"value\":\"False\"},"
                + "{\"key\":\"LeaveTimer\",\"value\":\"0\"},{\"key\":\"IsElipticHPDSupported\",\"value\":\"True\"},{\"key\":\"EllipticSetting\",\"value\":\"True\"}]}", Send("Get-HPDSettings"));
        }

        [Fact]
        public void SetHPDSettingSendsTheDistanceAndRefusesABadNumberAndAnAdvancedKey()
        {
            var distance = SendToService("Set-HPDSetting", Request("ApproachDistance", "40"));

            Assert.Equal("{\"ErrorCode\":\"0\"}", distance.payload);
            Assert.Equal(new[] { "01-01-08-00-28-00-00-00" }, distance.messages);
            // After the accepted distance come three refusals: a negative number gives -1, Video
            // belongs to the advanced setter and is unknown here with -2, and "on" is not taken as
            // a boolean, so it gives -1.
            Assert.Equal("{\"ErrorCode\":\"-1\"}", Send("Set-HPDSetting", Request("ApproachDistance", "-4")));
            Assert.Equal("{\"ErrorCode\":\"-2\"}", Send("Set-HPDSetting", Request("Video", "true")));
            Assert.Equal("{\"ErrorCode\":\"-1\"}", Send("Set-HPDSetting", Request("EllipticSetting", "on")));
        }

        [Fact]
        public void GetHPDAdvancedSettingsReadsPauseAsTwo()
        {
            // A Video value of 2 is still reported as True; a CameraDetect value of 1 shows up as
            // CameraDetectCapability True, while CameraDetect itself reads False.
            Set(Registry.LocalMachine, SmartSense + @"\Parameters\HPD", "Video", 2);
            Set(Registry.LocalMachine, SmartSense + @"\Parameters\HPD", "CameraDetect", 1);

            Assert.Equal("{\"SettingList\":[{\"key\":\"Video\",\"value\":\"True\"},{\"key\":\"CameraDetectCapability\",\"value\":\"True\"},{\"key\":\"CameraDetect\",\"value\":\"False\"}]}", Send("Get-HPDAdvancedSettings"));
        }

        [Fact]
        public void SetHPDAdvancedSettingAndResetSendTheirCommands()
        {
            var video = SendToService("Set-HPDAdvancedSetting", Request("Video", "true"));
            // Reset-HPDSettings takes an empty payload and still sends a message of its own.
            var reset = SendToService("Reset-HPDSettings", "");

            Assert.Equal(new[] { "01-01-0D-00-02-00-00-00" }, video.messages);
            Assert.Equal("{\"ErrorCode\":\"0\"}", reset.payload);
            Assert.Equal(new[] { "01-01-0F-00-01-00-00-00" }, reset.messages);
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal(404, host.Send(Contract, "Get-Unknown", "").ErrorCode);
            }
        }

        [Fact]
        public void AFinishedDeploymentTurnsTheEllipticSensorOnWhereItIsSupported()
        {
            var settings = Elliptic + @"\Virtual Lock Sensor\UserSettings\";
            // Both sensor values start at 0, so the keys exist and any change below comes from the
            // event.
            Set(Registry.LocalMachine, settings + "OnBattery", "Enable", 0);
            Set(Registry.LocalMachine, settings + "PluggedIn", "Enable", 0);
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // An Install trigger changes nothing; only Finish sets both values to 1.
                host.RaiseEvent("OnAppxDeploymentEvent", "{\"Trigger\":\"Install\"}");
                Assert.Equal(0, Get(Registry.LocalMachine, settings + "OnBattery", "Enable"));

                host.RaiseEvent("OnAppxDeploymentEvent", "{\"Trigger\":\"Finish\"}");
                Assert.Equal(1, Get(Registry.LocalMachine, settings + "OnBattery", "Enable"));
                Assert.Equal(1, Get(Registry.LocalMachine, settings + "PluggedIn", "Enable"));
            }
        }

        [Fact]
        public void TheUltraPerformanceToastIsQueuedUntilItsNotificationDisablesIt()
        {
            // Seeds the plug-in flag and the ITS values under which the test expects a change on
            // IC to queue the toast.
            Set(Registry.CurrentUser, PluginData, "DisableByAddin", 1);
            Set(Registry.LocalMachine, ITS + @"\IC", "Gen", 6);
            Set(Registry.LocalMachine, ITS + @"\IC", "Toast", 2);
            Set(Registry.LocalMachine, ITS + @"\IC", "WorkStation", 2);
            Set(Registry.LocalMachine, ITS + @"\IC\PSC", "CurrentSetting", 7);
            // The queued message file: its folder is created and any earlier copy deleted, so the
            // check below sees only what this host writes.
            var queued = Path.Combine(VantageConfigUtil.VantageRoot, "MessageQueue", "7eeb56d2-b1e0-48ab-9eca-0cc4235319e4.json");
            Directory.CreateDirectory(Path.GetDirectoryName(queued));
            File.Delete(queued);
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"IC\"}");
                Assert.Contains("E046963F.EvritraCompanion_k1h2ywk1493x8", File.ReadAllText(queued));

                File.Delete(queued);
                // The notification event sets DisableUPToast in the add-in's user data; the
                // registry change after it must not write the queue file again.
                host.RaiseEvent("OnCustomEvents", "{\"Name\":\"ThinkSmartSensePlugin_MessagingNotification\"}");
                host.RaiseEvent("OnRegistryChange", "{\"KeyPath\":\"IC\"}");
                Assert.Equal(1, Get(Registry.CurrentUser, AddinData, "DisableUPToast"));
                Assert.False(File.Exists(queued));
            }
        }
    }
}
