/*
 * Loads the SolsaVel plugin and sends it a request for an arbitrary contract and a user-login
 * system event. The serialized answers are read back as a broker response and an event response,
 * and both must carry result code "NotHandled".
 */
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.SolsaVel;
using Evritra.Modern.Utilities.Services;
using Xunit;

namespace Tests
{
    public class SolsaVelPluginTests
    {
        [Fact]
        public void StartsAndAnswersEveryRequestAndEventAsNotHandled()
        {
            var plugin = TestEnvironment.PluginOf(typeof(PluginEntry).Assembly);

            var request = Serializer.Deserialize<BrokerResponseTask>(plugin.SendRequest("Any.Contract", "Any-Command", ""));
            var reaction = Serializer.Deserialize<EventResponse>(plugin.RaiseEvent("SystemEvent", "UserLogin", ""));

            Assert.Equal("NotHandled", request.ContractResponse.Error.ResultCode);
            Assert.Equal("NotHandled", reaction.Error.ResultCode);
        }
    }
}
