/*
 * Drives the keyboard-lock add-in through the same request path the service uses, with a fresh
 * host per test, and checks its lock timer with real sleeps. Set-LockTime starts a countdown in
 * seconds that Get-LockState and Get-TimeRemaining report. The sleeps end just past whole-second
 * marks so that each check lands on the expected side of the boundary.
 */
using System.Threading;
using Newtonsoft.Json.Linq;
using ThinkKBDAddin.Entry;
using Xunit;

namespace Tests
{
    public class ThinkKBDAddinTests
    {
        private const string Contract = "SystemManagement.QuickClean";

        /// <summary>
        /// Asserts that the request succeeded, then returns the payload's "value" field as text; a
        /// payload without that field gives null.
        /// </summary>
        private static string ValueOf(Evritra.VantageService.Utilities.Contract.Response response)
        {
            Assert.Equal(0, response.ErrorCode);
            return (string)JObject.Parse(response.Payload)["value"];
        }

        [Fact]
        public void SetLockTimeLocksTheKeyboardUntilTheTimeRunsOut()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // A lock time of 2 seconds; the add-in answers by echoing the request payload.
                var set = host.Send(Contract, "Set-LockTime", "{\"key\":\"Set-LockTime\",\"value\":\"2\"}");
                Assert.Equal(0, set.ErrorCode);
                Assert.Equal("{\"key\":\"Set-LockTime\",\"value\":\"2\"}", set.Payload);
                Assert.Equal("True", ValueOf(host.Send(Contract, "Get-LockState", "")));

                // 2.1 s, just past the 2 s lock, so the lock has run out before the checks below.
                Thread.Sleep(2100);
                Assert.Equal("False", ValueOf(host.Send(Contract, "Get-LockState", "")));
                Assert.Equal("0", ValueOf(host.Send(Contract, "Get-TimeRemaining", "")));
            }
        }

        [Fact]
        public void TheRemainingTimeCountsDown()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                host.Send(Contract, "Set-LockTime", "{\"key\":\"Set-LockTime\",\"value\":\"60\"}");
                Assert.Equal("60", ValueOf(host.Send(Contract, "Get-TimeRemaining", "")));
                // After 1.1 s the remaining time has dropped by one: 60 becomes 59.
                Thread.Sleep(1100);
                Assert.Equal("59", ValueOf(host.Send(Contract, "Get-TimeRemaining", "")));

                // A lock time of 0 ends the countdown at once.
                host.Send(Contract, "Set-LockTime", "{\"key\":\"Set-LockTime\",\"value\":\"0\"}");
                Assert.Equal("0", ValueOf(host.Send(Contract, "Get-TimeRemaining", "")));
            }
        }

        [Fact]
        public void ALockTimeThatIsNotANumberIsRefusedAndAnotherKeyChangesNothing()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                // Starts from lock time 0, so the False state read at the end comes only from the
                // two requests below.
                host.Send(Contract, "Set-LockTime", "{\"key\":\"Set-LockTime\",\"value\":\"0\"}");

                Assert.NotEqual(0, host.Send(Contract, "Set-LockTime", "{\"key\":\"Set-LockTime\",\"value\":\"soon\"}").ErrorCode);
                // A payload whose key is not Set-LockTime succeeds with an empty payload but
                // starts no lock.
                var other = host.Send(Contract, "Set-LockTime", "{\"key\":\"Other\",\"value\":\"30\"}");

                Assert.Equal(0, other.ErrorCode);
                Assert.Equal("", other.Payload);
                Assert.Equal("False", ValueOf(host.Send(Contract, "Get-LockState", "")));
            }
        }

        [Fact]
        public void AnUnknownCommandIsNotSupported()
        {
            using (var host = TestEnvironment.HostOf(typeof(AddinEntry).Assembly))
            {
                Assert.Equal(404, host.Send(Contract, "Get-Unknown", "").ErrorCode);
            }
        }
    }
}
