/*
 * Exercises the add-in's user-session, setting, data-collection and remote-desktop commands
 * through a fresh host per test, and the remote-desktop program through its own entry point. A
 * local HTTP server stands in for the backend when a session is started. Errors are checked
 * through the add-in's negative codes and, for scheduled events that return nothing, through the
 * newest log line.
 */
using System.Collections.Generic;
using System.IO;
using Evritra.VantageService.Utilities.Addin;
using GarneVel.VirtualExpertAddin.Entry;
using GarneVel.VirtualExpertAddin.RemoteDesktop;
using Meziantou.Framework.Win32;
using Xunit;

namespace Tests
{
    public class VirtualExpertAddinTests
    {
        [Fact]
        public void InitiateSessionStoresTheUriAndTheExchangedRefreshToken()
        {
            var requests = new List<string>();
            // Records each request as the path, a space, then the body, and answers with both
            // tokens; only the refresh token is expected to be kept.
            using (var server = new LocalHttpServer((path, body) =>
            {
                requests.Add(path + " " + body);
                return (200, "{\"accessToken\":\"a\",\"refreshToken\":\"refresh-for-w1\"}");
            }))
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                var response = host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"" + server.BaseUri + "\",\"wust\":\"w1\"}");

                Assert.Equal(0, response.ErrorCode);
                Assert.Equal(new[] { "/auth/exchange-token?scope=offline {\"wust\":\"w1\"}" }, requests);
                // The refresh token must end up in the platform credential store under this target
                // name.
                Assert.Equal("refresh-for-w1", CredentialManager.ReadCredential("EvritraVEScheduler").Password);
            }
        }

        [Fact]
        public void InitiateSessionRefusesARelativeUriAndAMissingToken()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal(-18, host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"relative/path\",\"wust\":\"w\"}").ErrorCode);
                // An empty token is refused with -15; the URI names port 1 on the loopback
                // address, where no server is started.
                Assert.Equal(-15, host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"http://127.0.0.1:1/\",\"wust\":\"\"}").ErrorCode);
            }
        }

        [Fact]
        public void ReadSettingAnswersTheCloudSettingOrKeyNotFound()
        {
            // Set before the host loads; the cloud settings are static, so this entry stays in
            // place for later tests in the same run.
            AddinEnvironment.CloudSettings["supportUrl"] = "https://support.example";
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                var found = host.Send("UserSessionContract", "ReadSetting", "{\"key\":\"supportUrl\"}");
                var missing = host.Send("UserSessionContract", "ReadSetting", "{\"key\":\"absent\"}");

                Assert.Equal("{\"value\":\"https://support.example\"}", found.Payload);
                Assert.Equal(-19, missing.ErrorCode);
            }
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                var response = host.Send("UserSessionContract", "Unknown", "");
                Assert.Equal(404, response.ErrorCode);
            }
        }
    
        [Fact]
        public void CollectDataReportsAnInactiveSession()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // The empty token makes this session start fail, so the collection that follows
                // finds no active session and reports -12 in both the code and the payload.
                host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"http://127.0.0.1:1/\",\"wust\":\"\"}");
                var response = host.Send("VPPContract", "CollectData", "");

                Assert.Equal(-12, response.ErrorCode);
                Assert.Equal("{\"lastError\":-12,\"lastErrorMessage\":\"The user session is not active\"}", response.Payload);
            }
        }

        [Fact]
        public void TheScheduledScanRunsOnlyWithTheUserAgreement()
        {
            // The add-in's machine-wide settings file under the test root; deleting it removes any
            // user agreement.
            var settings = Path.Combine(TestEnvironment.Root, "AddinSettings", "LocalMachine", "005_GarneVelVirtualExpertAddin.json");
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                File.Delete(settings);
                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"GarneVel.VirtualExpert.VppScan\"}");
                // The event returns nothing, so the outcome is read from the last line of the
                // newest log file.
                Assert.EndsWith("User agreement for VPP scan is not present", TestEnvironment.LastLogLine());

                File.WriteAllText(settings, "{\"userAgreement\":\"True\"}");
                host.RaiseEvent("OnSchedulerEvent", "{\"TaskName\":\"GarneVel.VirtualExpert.VppScan\"}");
                // With the agreement present, the scan gets further and stops at the missing
                // session instead.
                Assert.EndsWith("Failed to collect data. User session not active", TestEnvironment.LastLogLine());
            }
        }

        [Fact]
        public void RemoteDesktopRefusesABadPinAndReportsNoSession()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // A three-digit PIN gives -3 and a six-character PIN with a letter gives -4;
                // stopping with no session still succeeds, and the current session has an empty
                // pid.
                Assert.Equal(-3, host.Send("RemoteDesktopContract", "StartSession", "{\"pin\":\"123\"}").ErrorCode);
                Assert.Equal(-4, host.Send("RemoteDesktopContract", "StartSession", "{\"pin\":\"12a456\"}").ErrorCode);
                Assert.Equal(0, host.Send("RemoteDesktopContract", "StopSession", "").ErrorCode);
                Assert.Equal("{\"lastError\":0,\"lastErrorMessage\":\"Success\",\"pid\":\"\"}", host.Send("RemoteDesktopContract", "GetCurrentSession", "").Payload);
            }
        }

        [Fact]
        public void TheRemoteDesktopCommandLineAnswersErrorCodes()
        {
            // The entry point is invoked by reflection with the argument array, and its boxed int
            // return value is compared with each expected code.
            var main = typeof(Rescue).Assembly.EntryPoint;
            Assert.Equal(-2, main.Invoke(null, new object[] { new[] { "Unknown" } }));
            Assert.Equal(-3, main.Invoke(null, new object[] { new[] { "StartSession" } }));
            Assert.Equal(-7, main.Invoke(null, new object[] { new[] { "GetCurrentSession" } }));
        }
    }
}
