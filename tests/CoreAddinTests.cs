using Evritra.VantageService.Utilities.Addin;
using GarneVel.CoreAddin.Entry;
using Xunit;

namespace Tests
{
    public class CoreAddinTests
    {
        private static ServiceHost.AddinHost Host() => TestEnvironment.HostOf(typeof(AddinEntry).Assembly);

        [Fact]
        public void AddinSettingsAreWrittenReadAndDeletedPerComponentAndUser()
        {
            using (var host = Host())
            {
                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"v\",\"UserName\":\"u\"}").ErrorCode);
                host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"v2\",\"UserName\":\"u\"}");
                host.Send("GarneVel.AddinSetting", "WriteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"Value\":\"other\",\"UserName\":\"w\"}");

                Assert.Equal("v2", host.Send("GarneVel.AddinSetting", "ReadSetting", "{\"Component\":\"my_app\",\"Key\":\"k\",\"UserName\":\"u\"}").Payload);
                Assert.Equal("{\"k\":\"v2\"}", host.Send("GarneVel.AddinSetting", "ReadAllSettings", "{\"Component\":\"my.app\",\"UserName\":\"u\"}").Payload);

                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "DeleteSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"UserName\":\"u\"}").ErrorCode);
                Assert.Null(host.Send("GarneVel.AddinSetting", "ReadSetting", "{\"Component\":\"my.app\",\"Key\":\"k\",\"UserName\":\"u\"}").Payload);
                Assert.Equal(0, host.Send("GarneVel.AddinSetting", "DeleteTable", "{\"Component\":\"my.app\"}").ErrorCode);
                Assert.Equal(498, host.Send("GarneVel.AddinSetting", "DeleteTable", "{\"Component\":\"my.app\"}").ErrorCode);
            }
        }
    }
}
