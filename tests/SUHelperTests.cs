using System;
using System.IO;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.Addin;
using Newtonsoft.Json.Linq;
using ServiceHost;
using SUHelper;
using Tvsu.Engine;
using Xunit;

namespace Tests
{
    public class SUHelperTests
    {
        /// <summary>Stands in for the system-update add-in: answers Do-AutoUpdate with a status and keeps the request.</summary>
        private class SystemUpdateAddinDouble : AddinBase
        {
            /// <summary>
            /// The status is inserted between quotes in the JSON payload exactly as given, so tests
            /// pass plain digit strings such as "21" or "0".
            /// </summary>
            private readonly string status;

            public SystemUpdateAddinDouble(string status)
            {
                this.status = status;
            }

            /// <summary>
            /// Set only when a matching auto-update request arrives and null otherwise, so a test
            /// can tell whether the helper reached the add-in.
            /// </summary>
            public Request Received { get; private set; }

            public override string Name => "SystemUpdateAddin";

            public override Response HandleRequest(Request req, Action<Response> progressCallback)
            {
                // The contract and the command must both match exactly. Anything else gets error
                // 404, the same shape as a host's not-supported answer, and leaves Received
                // unchanged.
                if (req.Contract != "SystemOptimization.SystemUpdate" || req.Command != "Do-AutoUpdate")
                {
                    return new Response { ErrorCode = 404, ErrorDesc = $"{req.Contract}-{req.Command} is not supported" };
                }
                Received = req;
                return new Response { Payload = "{\"status\":\"" + status + "\"}" };
            }
        }

        /// <summary>Runs SUHelper's Main with a host that holds the given add-ins; returns what it printed.</summary>
        private static string Run(string[] args, params IAddin[] addins)
        {
            // Console.Out is swapped for a StringWriter so that everything Main prints is
            // captured. The finally block restores the old writer even if Main throws, so later
            // tests don't write into this buffer.
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                // The host exists only for this call and is disposed once Main returns. Each Run
                // therefore starts with just the add-ins passed in.
                using (var host = new AddinHost())
                {
                    host.Addins.AddRange(addins);
                    // EntryPoint is the static Main of the assembly that holds SUAgent, so the
                    // target is null. The string array is wrapped in an object[] so that it is
                    // passed as Main's one parameter rather than spread into several arguments.
                    typeof(SUAgent).Assembly.EntryPoint.Invoke(null, new object[] { args });
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            // Trim drops the trailing newline, so assertions compare the bare line.
            return output.ToString().Trim();
        }

        [Fact]
        public void AutoUpdateSendsTheFiltersToTheSystemUpdateAddinAndPrintsSuccess()
        {
            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
            // The add-ins come from a host built on the real system-update assembly and are handed
            // to Run, so the helper's request reaches the real add-in inside Run's own host.
            using (var host = TestEnvironment.HostOf(typeof(GarneVel.SystemUpdateAddin.Entry.AddinEntry).Assembly))
            {
                // The include list is split over two tokens, and the first token ends in a comma.
                // The package types repeat 2. The expected success shows that such input is
                // accepted.
                var printed = Run(new[] { "-AutoUpdate", "-include", "n3uj12w,", "n3jcd08w", "-packagetype", "2,3,2", "-reboottype", "0,3", "-allowdefer" }, host.Addins.ToArray());

                Assert.Equal("0, Success", printed);
                // The app name read back from the shared task list shows the client identity under
                // which the real add-in recorded the helper's request.
                Assert.Equal("Evritra Commercial Vantage", UpateTaskListDataBase.Instance.GetUpdateTaskAppName());
            }
        }

        [Fact]
        public void AutoUpdateMapsBusyAndOtherAnswersToTheirResults()
        {
            // Status "21" maps to result 2, and any other status, such as "7", maps to 3. The
            // lower-case "-autoupdate" being accepted shows that switches ignore case.
            Assert.Equal("2, SU Addin is busy", Run(new[] { "-autoupdate", "-exclude", "n3jrg03w" }, new SystemUpdateAddinDouble("21")));
            Assert.Equal("3, Unexpected error occurred", Run(new[] { "-autoupdate" }, new SystemUpdateAddinDouble("7")));
            // no system-update add-in in the service: the host answers "not supported"
            Assert.Equal("3, Unexpected error occurred", Run(new[] { "-autoupdate" }));
        }

        [Fact]
        public void HelpAlonePrintsTheHelp()
        {
            // Both "-help" and "/?" print the help text.
            Assert.StartsWith("Starts a new instance of the Contoso System Update Addin", Run(new[] { "-help" }));
            Assert.Contains("suhelper.exe -help", Run(new[] { "/?" }));
        }

        [Theory]
        [InlineData("")]
        [InlineData("-include a")]
        [InlineData("-autoupdate -include a -exclude b")]
        [InlineData("-autoupdate -reboottype 2")]
        [InlineData("-autoupdate -packagetype 5")]
        [InlineData("-help -autoupdate")]
        [InlineData("-autoupdate -unknown")]
        public void BadOrEmptyArgumentsAreAnErrorInParameters(string args)
        {
            Assert.Equal("1, Error in parameters", Run(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), new SystemUpdateAddinDouble("0")));
        }
    }
}
