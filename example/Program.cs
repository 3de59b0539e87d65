// The start: does the service host's part for the add-ins named on the command line.
//   Example.exe <add-in.dll>... request <contract> <command> [<payload>]
//   Example.exe <add-in.dll>... event <OnSessionChange|OnSchedulerEvent|...> [<event args JSON>]
// Every progress response and the final response are printed as JSON.
using System;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using ServiceHost;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var verb = Array.FindIndex(args, a => a == "request" || a == "event");
            if (verb < 1 || args.Length < verb + 2 || (args[verb] == "request" && args.Length < verb + 3))
            {
                Console.Error.WriteLine("usage: Example.exe <add-in.dll>... request <contract> <command> [<payload>]");
                Console.Error.WriteLine("       Example.exe <add-in.dll>... event <callback> [<event args JSON>]");
                return 2;
            }

            var host = new AddinHost();
            foreach (var assembly in args.Take(verb))
            {
                foreach (var addin in host.Load(assembly))
                {
                    Console.WriteLine("loaded add-in: " + addin.Name);
                }
            }

            if (args[verb] == "request")
            {
                var request = new Request { Contract = args[verb + 1], Command = args[verb + 2], Payload = args.Length > verb + 3 ? args[verb + 3] : "" };
                var response = host.HandleRequest(request, progress => Console.WriteLine("progress: " + progress.ToJson()));
                Console.WriteLine("response: " + response?.ToJson());
            }
            else
            {
                host.RaiseEvent(args[verb + 1], args.Length > verb + 2 ? args[verb + 2] : null);
                Console.WriteLine("event raised: " + args[verb + 1]);
            }

            host.Dispose();
            return 0;
        }
    }
}
