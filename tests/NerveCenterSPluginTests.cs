/*
 * Loads the NerveCenterS plug-in through a PluginHost and drives it with requests and raised
 * events, checking deserialized contract responses, registry values and lines in the plug-in log.
 * Once, before any test, the static constructor builds the graphics library from C source with gcc
 * and copies this assembly as LockerHelper.dll, so the LockerHelper class at the end of the file
 * answers the plug-in's locker calls. Each test instance clears the gaming plug-in registry data
 * before loading its own plug-in. Log checks read only what was appended after a recorded offset,
 * so earlier output cannot satisfy them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.NerveCenterSPlugin;
using Evritra.Modern.Utilities.Services;
using Microsoft.Win32;
using ServiceHost;
using Xunit;

namespace Tests
{
    public class NerveCenterSPluginTests
    {
        private const string GamingData = @"SOFTWARE\Evritra\ImController\PluginData\GamingPlugin";
        private const string AutoEnableKeyLock = GamingData + @"\Data\AutoEnableSettings\AutoEnableKeyLock";
        private static readonly string Log = Path.Combine(TestEnvironment.Root, "Logs", "Plugins.NerveCenterS.log");
        private readonly PluginHost plugin;

        static NerveCenterSPluginTests()
        {
            // The graphics driver library is not here: a test double built from NerveCenterS/GraphicsCardSetting.c
            // lies beside the plug-in, where the runtime looks for it.
            var bin = Path.GetDirectoryName(typeof(PluginEntry).Assembly.Location);
            // -shared -fPIC builds a shared object, written under the .dll name the plug-in loads.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", $"-shared -fPIC -o \"{Path.Combine(bin, "GraphicsCardSetting.dll")}\" \"{Path.Combine(bin, "NerveCenterS", "GraphicsCardSetting.c")}\"") { UseShellExecute = false }))
            {
                // Waiting for gcc means the library exists before any test loads the plug-in.
                gcc.WaitForExit();
            }
            // Nor is the locker helper: a copy of this assembly, with LockerHelper below, stands in for it.
            Directory.CreateDirectory(PathConstants.Get.GamingPluginFolder);
            // Overwrite is allowed, so a later run replaces the copy left by an earlier one.
            File.Copy(typeof(NerveCenterSPluginTests).Assembly.Location, PathConstants.Get.GamingPluginFolder + "LockerHelper.dll", true);
        }

        public NerveCenterSPluginTests()
        {
            // The false argument makes deletion a no-op when the key does not exist yet, as on a
            // first run.
            Registry.CurrentUser.DeleteSubKeyTree(GamingData, false);
            // xUnit builds a new instance for each test, so every test gets a freshly loaded
            // plug-in over cleared registry data.
            plugin = TestEnvironment.PluginOf(typeof(PluginEntry).Assembly);
        }

        private ContractResponse Send(string contract, string command, string parameter = "")
        {
            // The plug-in answers with a serialized BrokerResponseTask; only its ContractResponse
            // is kept.
            return Serializer.Deserialize<BrokerResponseTask>(plugin.SendRequest(contract, command, parameter)).ContractResponse;
        }

        /// <summary>The plug-in log from the given offset, read without keeping the logger from writing.</summary>
        private static string ReadLog(long from = 0) => TestEnvironment.ReadLog(Log, from);

        /// <summary>What the plug-in logged while the event was handled.</summary>
        private string LogOf(string monitor, string trigger, string parameter)
        {
            // The offset is the log's length before the event, or 0 when no log exists yet.
            var before = File.Exists(Log) ? new FileInfo(Log).Length : 0;
            // The event must be accepted without an error before its log output is returned.
            Assert.Null(Serializer.Deserialize<EventResponse>(plugin.RaiseEvent(monitor, trigger, parameter)).Error);
            return ReadLog(before);
        }

        [Fact]
        public void SystemCapabilityMergesTheHardwareAndAgentCapabilities()
        {
            // The AddinHost exists only while the request runs, so the plug-in's add-in calls are
            // answered during it.
            using (new AddinHost())
            {
                var answer = Send("Gaming.GameCommon", "Get-AllSystemCapability");
                var capability = Serializer.Deserialize<CapabilityResponse>(answer.Response.Data);

                Assert.Equal("CapabilityResponse", answer.Response.DataType);
                Assert.Contains("<Capabilities>GSyncTechFeatureMask TouchpadLockCapability WinKeyLockCapability</Capabilities>", answer.Response.Data);
                // No add-in serves Gaming.AdvancedLighting: the host's not-supported answer leaves it false.
                Assert.Equal(new[] { "ledAdvancedSetFeature=false", "dGPUHotPlugFeature=1" }, capability.capabilityList.Select(c => c.Key + "=" + c.Value));
            }
        }

        [Fact]
        public void GameDetectAnswersThroughTheAgentWithoutItsHelper()
        {
            // Sent with no locker helper behind the game-detect agent.
            var capability = Send("Gaming.GameDetect", "Get-Capability");
            var games = Send("Gaming.GameDetect", "Get-RunningGamelist");
            var state = Send("Gaming.GameDetect", "Set-GameDetectState", "{\"benablemonitor\":false,\"monitorflag\":0}");

            // Without the helper the capability is None and Set-GameDetectState gets no Didsuccess
            // value.
            Assert.Equal(CapabilityType.None, Serializer.Deserialize<CapabilityResponse>(capability.Response.Data).Capabilities);
            Assert.Equal("GetRunningGamelistResponse", games.Response.DataType);
            Assert.Null(Serializer.Deserialize<GamingZoneCommonResponse>(state.Response.Data).Didsuccess);
            // An unparsable parameter yields no Response at all.
            Assert.Null(Send("Gaming.GameDetect", "Set-GameDetectState", "not a request").Response);
        }

        [Fact]
        public void GSyncRequestsGoToTheGraphicsLibraryAndSetIGPUModeSendsItsMetric()
        {
            // The graphics library answers the command name, a colon and the parameter, e.g.
            // "Set-IGPUModeStatus:1".
            Assert.Equal("Get-IGPUModeStatus:", Send("Gaming.GSync", "Get-IGPUModeStatus").Response.Data);
            Assert.Equal("Set-IGPUModeStatus:1", Send("Gaming.GSync", "Set-IGPUModeStatus", "1").Response.Data);
            // The metric is logged asynchronously, so the log is polled for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => ReadLog().Contains("Metric DGPUDataEvent status=HybridIGPUMode"), 5000));

            // The GSync status has its own driver exports: "on" is the driver's 0, answered Success with its metric.
            var set = Send("Gaming.GSync", "Set-GSyncStatus", "{\"GSyncStatusSetting\":{\"Status\":\"on\"}}");
            Assert.Equal("Success", Serializer.Deserialize<GamingZoneCommonResponse>(set.Response.Data).Didsuccess);
            Assert.True(SpinWait.SpinUntil(() => ReadLog().Contains("Metric DGPUDataEvent status=HybridMode"), 5000));
            var get = Send("Gaming.GSync", "Get-GSyncStatus");
            Assert.Equal("on", Serializer.Deserialize<Evritra.Modern.Contracts.GSync.GSyncStatus>(get.Response.Data).GSyncStatusSetting.Status);
        }

        [Fact]
        public void SessionDevicePowerAndLoginEventsReachEveryControl()
        {
            // Session value 6 reaches LockerControl as UserLogoff, while value 7 produces no
            // HandleEvent line at all.
            Assert.Contains("LockerControl HandleEvent evtype=UserLogoff", LogOf("WindowMessage", "Session", "{\"SessionId\":1,\"WtsSessionValue\":6}"));
            Assert.DoesNotContain("HandleEvent", LogOf("WindowMessage", "Session", "{\"SessionId\":1,\"WtsSessionValue\":7}"));
            // The window-message watcher hands session changes to WindowsMesasge: unlock (8) resumes, logon (5) does not.
            var responder = typeof(PluginEntry).Assembly.GetType("Evritra.Modern.Plugins.NerveCenterSPlugin.EventControlResponder");
            var instance = responder.GetProperty("Instance").GetValue(null);
            Func<int, string> logOfSessionMessage = wts =>
            {
                var before = File.Exists(Log) ? new FileInfo(Log).Length : 0;
                // WindowsMesasge is called directly with the message number, the session value and
                // a zero handle, bypassing the event path used by LogOf.
                responder.GetMethod("WindowsMesasge").Invoke(instance, new object[] { 0x02B1, wts, IntPtr.Zero });
                return ReadLog(before);
            };
            Assert.Contains("LockerControl HandleEvent evtype=SystemResume", logOfSessionMessage(8));
            Assert.DoesNotContain("HandleEvent", logOfSessionMessage(5));
            // The same device notification value yields MouseChange for one interface class and
            // nothing for the other.
            Assert.Contains("LockerControl HandleEvent evtype=MouseChange", LogOf("WindowMessage", "Device", "{\"DbtEventValue\":32768,\"DevInterfaceClassGuid\":\"378DE44C-56EF-11D1-BC8C-00A0C91405DD\"}"));
            Assert.DoesNotContain("HandleEvent", LogOf("WindowMessage", "Device", "{\"DbtEventValue\":32768,\"DevInterfaceClassGuid\":\"5B45201D-F2F2-4F3B-85BB-30FF1F953599\"}"));
            // A Power message with an empty parameter reaches LockerControl as UserLogon, like a
            // login event.
            Assert.Contains("LockerControl HandleEvent evtype=UserLogon", LogOf("WindowMessage", "Power", ""));
            Assert.Contains("LockerControl HandleEvent evtype=UserLogon", LogOf("SystemEvent", "UserLogin", ""));
        }

        [Fact]
        public void AppUninstallClearsTheAutoKeyLockAndInstallLeavesIt()
        {
            // The key is set to 1 first, so the install event can be shown to leave it and the
            // uninstall event to clear it.
            Registry.CurrentUser.CreateSubKey(AutoEnableKeyLock).SetValue("AutoEnableKeyLock", 1);
            LogOf("AppMonitor", "InstallUninstall", "{\"Event\":\"Install\"}");
            Assert.Equal(1, Registry.CurrentUser.OpenSubKey(AutoEnableKeyLock).GetValue("AutoEnableKeyLock"));

            LogOf("AppMonitor", "InstallUninstall", "{\"Event\":\"Uninstall\"}");
            Assert.Equal(0, Registry.CurrentUser.OpenSubKey(AutoEnableKeyLock).GetValue("AutoEnableKeyLock"));
        }

        [Fact]
        public void LoginLaunchesTheHotkeyMonitorForAnUnsetProfileAndStopsItOnceSet()
        {
            var marker = Path.Combine(TestEnvironment.Root, "hotkey-monitor.pid");
            var monitor = PathConstants.Get.GamingPluginFolder + "HotkeyMonitor.exe";
            Directory.CreateDirectory(PathConstants.Get.GamingPluginFolder);
            // HotkeyMonitor.exe is a shell script that writes its process id to the marker and
            // then execs sleep, so that id stays the running process's for up to 60 seconds.
            File.WriteAllText(monitor, $"#!/bin/sh\necho $$ > '{marker}'\nexec sleep 60\n");
            // Without the execute bit the plug-in could not start the script.
            Process.Start("chmod", $"+x \"{monitor}\"").WaitForExit();
            var profile = Registry.CurrentUser.CreateSubKey(GamingData + @"\HotKey\Profile1");
            // Valid 0 marks the profile as unset, which makes a login start the monitor.
            profile.SetValue("Valid", 0);

            LogOf("SystemEvent", "UserLogin", "");
            // Waits for non-empty content, because the file can exist before echo has written the
            // id.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.ReadAllText(marker).Trim().Length > 0, 5000));
            var launched = Process.GetProcessById(int.Parse(File.ReadAllText(marker).Trim()));

            profile.SetValue("Valid", 1);
            LogOf("SystemEvent", "UserLogin", "");
            // With the profile set, a login stops the running monitor within 5 seconds.
            Assert.True(launched.WaitForExit(5000));

            // A monitor that exited on its own is launched again by a later login.
            Func<Process> launch = () =>
            {
                // The marker is deleted first, so the wait sees the new process's id and not the
                // previous one.
                File.Delete(marker);
                profile.SetValue("Valid", 0);
                LogOf("SystemEvent", "UserLogin", "");
                Assert.True(SpinWait.SpinUntil(() => File.Exists(marker) && File.ReadAllText(marker).Trim().Length > 0, 5000));
                return Process.GetProcessById(int.Parse(File.ReadAllText(marker).Trim()));
            };
            var exited = launch();
            // Killed from outside the plug-in, so the plug-in is not the one that stops it.
            exited.Kill();
            Assert.True(exited.WaitForExit(5000));
            profile.SetValue("Valid", 1);
            // This login with the profile set finds no monitor still running; the next launch must
            // then start a new one.
            LogOf("SystemEvent", "UserLogin", "");
            var relaunched = launch();
            profile.SetValue("Valid", 1);
            LogOf("SystemEvent", "UserLogin", "");
            Assert.True(relaunched.WaitForExit(5000));
        }
    }
}

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    using Evritra.Modern.Contracts.Gaming.Enums;

    /// <summary>The locker helper double: it reports both lock capabilities and takes every call.</summary>
    public class LockerHelper
    {
        /// <summary>
        /// Both flags are set, which is where the two lock capabilities in the merged system
        /// capability come from.
        /// </summary>
        public CapabilityResponse GetCapability() => new CapabilityResponse { Capabilities = Capabilities.TouchpadLockCapability | Capabilities.WinKeyLockCapability };

        public void AgentEventHandle(int eventType) { }

        public void TriggerChangeEvent() { }

        /// <summary>
        /// Every lock request answers Success, whatever status is passed.
        /// </summary>
        public GamingZoneCommonResponse SetLock(int status) => new GamingZoneCommonResponse { Didsuccess = "Success" };
    }
}
