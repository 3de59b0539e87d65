/*
 * Loads the smart-interaction add-in into a test host and drives its gesture, precision-touchpad
 * and eye-care contracts by request. Tests check the JSON answers and the current-user registry
 * values that the add-in reads or writes. Settings builds eye-care payloads as key/value items,
 * and Value reads one key back from the same shape. Uninstall events are raised on the host after
 * package registry keys are created or deleted, which controls what the add-in sees as installed.
 * The sun-time calculator is also called directly.
 */
using System;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.Entry;
using Xunit;

namespace Tests
{
    public class SmartInteractAddinTests
    {
        private const string EyeCare = "SystemManagement.VisionProtection";
        /// <summary>
        /// Package family names that are compared with the AppxPfn field of the uninstall events
        /// below.
        /// </summary>
        private const string Companion = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string Enterprise = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";
        /// <summary>
        /// A subkey under this per-user key that is named after a package's full name makes that
        /// package appear installed.
        /// </summary>
        private const string Packages = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        private const string TouchPadStatus = @"SOFTWARE\Microsoft\Windows\CurrentVersion\PrecisionTouchPad\Status";

        private static string Settings(params string[] keyValues)
        {
            // Pairs consecutive arguments. For example, ("OsVersion","10","EyeModeState","True")
            // gives the items {key:OsVersion,value:10} and {key:EyeModeState,value:True}. Because
            // Length/2 rounds down, an odd trailing argument is dropped.
            var items = Enumerable.Range(0, keyValues.Length / 2).Select(i => new JObject { ["key"] = keyValues[2 * i], ["value"] = keyValues[2 * i + 1] });
            return new JObject { ["ctempSettings"] = new JObject { ["settings"] = new JArray(items) } }.ToString();
        }

        private static string Value(string payload, string key)
        {
            // FirstOrDefault followed by ?. returns null for a key that is absent, so an assertion
            // on a missing key fails on the comparison instead of throwing.
            return (string)JObject.Parse(payload)["ctempSettings"]["settings"].FirstOrDefault(s => (string)s["key"] == key)?["value"];
        }

        [Fact]
        public void GestureSettingsAnswerThatTheDeviceIsNotSupportedAndRefuseChanges()
        {
            // The false argument means a missing key raises no error. Starting without stored
            // gesture data lets the later check prove that the refused Set-Settings wrote nothing.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evritra\VantageService\AddinData\SmartInteractAddin\SmartGesture", false);
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                var all = host.Send("SystemManagement.SmartGesture", "Get-AllSettings", "");
                var set = host.Send("SystemManagement.SmartGesture", "Set-Settings", "{\"settingList\":[{\"Key\":\"Touchpad\",\"Value\":0}]}");

                Assert.Equal(0, all.ErrorCode);
                // Turns the setting list into a dictionary keyed by name. A duplicate key would
                // throw here.
                var settings = JObject.Parse(all.Payload)["settingList"].ToDictionary(s => (string)s["Key"], s => (int)s["Value"]);
                Assert.Equal(1, settings["Touchpad"]);
                Assert.Equal(0, settings["TouchpadSupported"]);
                Assert.Equal(0, settings["AirGestureSupported"]);
                // The refusal still reports ErrorCode 0 inside the payload, and the response
                // itself succeeds.
                Assert.Equal("{\"settingList\":[{\"Key\":\"ErrorCode\",\"Value\":0}]}", set.Payload);
                Assert.Null(Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Evritra\VantageService\AddinData\SmartInteractAddin\SmartGesture"));
                // An unknown command under a known contract gets 404.
                Assert.Equal(404, host.Send("SystemManagement.SmartGesture", "Get-Other", "").ErrorCode);
            }
        }

        [Fact]
        public void PrecisionTouchPadAnswersTheRegistryStatusAndFailsWhereNoKeystrokeCanBeSent()
        {
            // With Enabled set to 1, every read answers status 1 and support false. Setting the
            // status that is already stored returns the same answer, while asking for a different
            // status fails.
            using (var key = Registry.CurrentUser.CreateSubKey(TouchPadStatus))
            {
                key.SetValue("Enabled", 1);
            }
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal("{\"support\":false,\"status\":1}", host.Send("SystemManagement.PrecisionTouchPad", "Get-PrecisionTouchPad", "").Payload);
                Assert.Equal("{\"support\":false,\"status\":1}", host.Send("SystemManagement.PrecisionTouchPad", "Set-PrecisionTouchPad", "{\"status\":1}").Payload);
                Assert.Equal("{\"support\":false,\"status\":1}", host.Send("SystemManagement.PrecisionTouchPad", "Get-PrecisionTouchPadOnSystemChange", "{\"duration\":0}").Payload);
                // a change is a Ctrl+Win+F24 keystroke, which has no user32 here
                Assert.NotEqual(0, host.Send("SystemManagement.PrecisionTouchPad", "Set-PrecisionTouchPad", "{\"status\":0}").ErrorCode);
            }
        }

        [Fact]
        public void EyeCareTurnsOnWithTheEyeCareColourAndStoresIt()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // The Get uses Source "BG". Turning eye care on gives a colour temperature of 4500
                // and stores EyeModeState as the DWORD 1 under the ECM key.
                var set = host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "EyeModeState", "True"));
                var get = host.Send(EyeCare, "Get-CTempSettings", Settings("OsVersion", "10", "Source", "BG"));

                Assert.Equal("0", Value(set.Payload, "ErrorCode"));
                Assert.Equal("True", Value(get.Payload, "EyeModeState"));
                Assert.Equal("4500", Value(get.Payload, "ColorTemperature"));
                Assert.Equal("NotAvaliable", Value(get.Payload, "Capability"));
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ECM"))
                {
                    Assert.Equal(1, key.GetValue("EyeModeState"));
                }
                // Without OsVersion, the Get answers an empty settings list.
                Assert.Equal("{\"ctempSettings\":{\"settings\":[]}}", host.Send(EyeCare, "Get-CTempSettings", Settings("Source", "BG")).Payload);
            }
        }

        [Fact]
        public void ColourTemperaturesOutsideTheRangeAreIgnoredAndNonNumbersFail()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // 3000 is accepted and echoed back. The later 7000 is ignored, so the answer still
                // holds 3000 with EyeModeState False. "warm" cannot be parsed and gives a non-zero
                // error code.
                Assert.Equal("3000", Value(host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "ColorTemperature", "3000")).Payload, "ColorTemperature"));
                var outOfRange = host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "ColorTemperature", "7000"));
                var notANumber = host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "ColorTemperature", "warm"));

                Assert.Equal("3000", Value(outOfRange.Payload, "ColorTemperature"));
                Assert.Equal("False", Value(outOfRange.Payload, "EyeModeState"));
                Assert.NotEqual(0, notANumber.ErrorCode);
            }
        }

        [Fact]
        public void TheScheduleSubscribesToSessionEventsAndKeepsTheServiceAlive()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // Turning the schedule on sets the add-in environment's KeepAlive flag and adds a
                // subscription whose name starts with OnUnDelayedSessionChangeEvent. Turning it
                // off removes that subscription. Names are matched by prefix.
                var on = host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "MyScheduleState", "True"));
                Assert.Equal("True", Value(on.Payload, "MyScheduleState"));
                Assert.True(AddinEnvironment.KeepAlive);
                Assert.Contains(EventHelper.GetEventSubscription(), s => s.Name.StartsWith("OnUnDelayedSessionChangeEvent"));

                host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "MyScheduleState", "False"));
                Assert.DoesNotContain(EventHelper.GetEventSubscription(), s => s.Name.StartsWith("OnUnDelayedSessionChangeEvent"));
            }
        }

        [Fact]
        public void SunriseAndSunsetFollowThePlaceAndTheDay()
        {
            // The ref outputs must be definitely assigned before they are passed, so they start at
            // MinValue and false.
            DateTime sunrise = DateTime.MinValue, sunset = DateTime.MinValue;
            bool dark = false, bright = false;

            // At latitude 51.48, longitude 0, on that summer day, the call returns true with
            // sunrise between 03:38 and 03:48 UTC and sunset between 20:16 and 20:26. At latitude
            // 78 on the same day it returns false and sets the bright flag, the polar-day case.
            // Coordinates of 360 throw ArgumentOutOfRangeException.
            Assert.True(SunTimes.Instance.CalculateSunRiseSetTimes(51.48, 0, new DateTime(2024, 6, 21), ref sunrise, ref sunset, ref dark, ref bright));
            Assert.InRange(sunrise.ToUniversalTime().TimeOfDay.TotalMinutes, 3 * 60 + 38, 3 * 60 + 48);
            Assert.InRange(sunset.ToUniversalTime().TimeOfDay.TotalMinutes, 20 * 60 + 16, 20 * 60 + 26);
            Assert.False(SunTimes.Instance.CalculateSunRiseSetTimes(78, 15, new DateTime(2024, 6, 21), ref sunrise, ref sunset, ref dark, ref bright));
            Assert.True(bright);
            Assert.Throws<ArgumentOutOfRangeException>(() => SunTimes.Instance.CalculateSunRiseSetTimes(360, 360, DateTime.Now, ref sunrise, ref sunset, ref dark, ref bright));
        }

        [Fact]
        public void RemovingTheEnterpriseAppResetsEyeCareOnlyWithoutTheCompanion()
        {
            var uninstall = "{\"Trigger\":\"Uninstall\",\"AppxPfn\":\"" + Enterprise + "\"}";
            // Creating the companion's package key makes the companion look installed. While it
            // does, uninstalling the enterprise app leaves eye care on.
            Registry.CurrentUser.CreateSubKey(Packages + @"\E046963F.EvritraCompanion_10.2202.1.0_x64__k1h2ywk1493x8").Close();
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                host.Send(EyeCare, "Set-CTempSettings", Settings("OsVersion", "10", "EyeModeState", "True"));
                host.RaiseEvent("OnAppxDeploymentEvent", uninstall);
                Assert.Equal("True", Value(host.Send(EyeCare, "Get-CTempSettings", Settings("OsVersion", "10", "Source", "BG")).Payload, "EyeModeState"));

                // Once the whole package tree is gone, the same uninstall event resets eye care to
                // off at 6500.
                Registry.CurrentUser.DeleteSubKeyTree(Packages, false);
                host.RaiseEvent("OnAppxDeploymentEvent", uninstall);
                var after = host.Send(EyeCare, "Get-CTempSettings", Settings("OsVersion", "10", "Source", "BG"));
                Assert.Equal("False", Value(after.Payload, "EyeModeState"));
                Assert.Equal("6500", Value(after.Payload, "ColorTemperature"));
            }
        }

        [Fact]
        public void RemovingTheCompanionStopsGestures()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                host.RaiseEvent("OnAppxDeploymentEvent", "{\"Trigger\":\"Uninstall\",\"AppxPfn\":\"" + Companion + "\"}");

                // After the companion's uninstall event, gesture requests fail with this
                // description.
                Assert.Equal("Vantage is not installed", host.Send("SystemManagement.SmartGesture", "Get-AllSettings", "").ErrorDesc);
            }
        }
    }
}
