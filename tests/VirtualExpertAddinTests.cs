using System.Collections.Generic;
using Evritra.VantageService.Utilities.Addin;
using GarneVel.VirtualExpertAddin.Entry;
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
                Assert.Equal("refresh-for-w1", CredentialManager.ReadCredential("EvritraVEScheduler").Password);
            }
        }

        [Fact]
        public void InitiateSessionRefusesARelativeUriAndAMissingToken()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal(-18, host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"relative/path\",\"wust\":\"w\"}").ErrorCode);
                Assert.Equal(-15, host.Send("UserSessionContract", "InitiateSession", "{\"veBffBaseUri\":\"http://127.0.0.1:1/\",\"wust\":\"\"}").ErrorCode);
            }
        }

        [Fact]
        public void ReadSettingAnswersTheCloudSettingOrKeyNotFound()
        {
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
    }
}
