// The start: does the service host's part for the add-ins named on the command line.
//   Example.exe <add-in.dll>... request <contract> <command> [<payload>]
//   Example.exe <add-in.dll>... event <OnSessionChange|OnSchedulerEvent|...> [<event args JSON>]
// Every progress response and the final response are printed as JSON. Several request and event
// groups go in order to the same host; "client <id>" before them sets the requests' ClientId:
//   Example.exe <add-in.dll>... [client <id>] request <contract> <command> [<payload>] request ...
// With a plug-in among the assemblies (a class implementing IPlugin), the request or event goes to
// the plug-in (the add-ins beside it serve what it sends over GarneVel.RpcClient):
//   Example.exe <plug-in.dll> [<add-in.dll>...] request <contract> <command> [<parameter>]
//   Example.exe <plug-in.dll> [<add-in.dll>...] event <monitor> <trigger> [<parameter>]
// The request or event XML, every intermediate answer and the final answer are printed.
using System;
using System.Linq;
using System.Reflection;
using Evritra.VantageService.Utilities.Contract;
using ServiceHost;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.FirstOrDefault() == "udc") return Udc.Run(args.Skip(1).ToArray());
            var verb = Array.FindIndex(args, IsKeyword);
            if (verb < 1 || !args.Skip(verb).Any(a => a == "request" || a == "event"))
            {
                Console.Error.WriteLine("usage: Example.exe <add-in.dll>... [client <id>] request <contract> <command> [<payload>] [request|event ...]");
                Console.Error.WriteLine("       Example.exe <add-in.dll>... event <callback> [<event args JSON>] [request|event ...]");
                return 2;
            }

            var host = new AddinHost();
            PluginHost plugin = null;
            foreach (var assembly in args.Take(verb))
            {
                if (plugin == null && PluginHost.FindEntry(Assembly.LoadFrom(System.IO.Path.GetFullPath(assembly))) != null)
                {
                    plugin = PluginHost.Load(assembly);
                    Console.WriteLine("loaded plug-in: " + plugin.PluginName);
                    continue;
                }
                foreach (var addin in host.Load(assembly))
                {
                    Console.WriteLine("loaded add-in: " + addin.Name);
                }
            }

            // Groups are handed in order to the same host: "client <id>" sets the ClientId of the
            // requests after it; each "request" or "event" takes the words up to the next group.
            string clientId = null;
            for (var at = verb; at < args.Length;)
            {
                var kind = args[at];
                var next = Array.FindIndex(args, at + 1, IsKeyword);
                var end = next < 0 ? args.Length : next;
                var group = args.Skip(at + 1).Take(end - at - 1).ToArray();
                at = end;
                if (kind == "client")
                {
                    clientId = group.FirstOrDefault();
                }
                else if (!Handle(host, plugin, kind, group, clientId))
                {
                    return 2;
                }
            }

            host.Dispose();
            return 0;
        }

        private static bool IsKeyword(string word) => word == "request" || word == "event" || word == "client";

        private static bool Handle(AddinHost host, PluginHost plugin, string kind, string[] group, string clientId)
        {
            if (group.Length < (kind == "request" || plugin != null ? 2 : 1))
            {
                Console.Error.WriteLine("usage: request <contract> <command> [<payload>] | event <callback> [<event args JSON>] | (plug-in) request|event <contract|monitor> <command|trigger> [<parameter>]");
                return false;
            }
            var last = group.Length > (kind == "event" && plugin == null ? 1 : 2) ? group[group.Length - 1] : "";
            if (plugin != null)
            {
                if (kind == "request")
                {
                    Console.WriteLine("request: " + PluginHost.RequestXml(plugin.PluginName, group[0], group[1], last));
                    var answer = plugin.SendRequest(group[0], group[1], last, intermediate =>
                    {
                        Console.WriteLine("intermediate: " + intermediate);
                        return true;
                    });
                    Console.WriteLine("response: " + answer);
                }
                else
                {
                    Console.WriteLine("event: " + PluginHost.EventXml(group[0], group[1], last));
                    Console.WriteLine("response: " + plugin.RaiseEvent(group[0], group[1], last));
                }
                // The plug-in host keeps a plug-in loaded after its answer, so the work it started goes on:
                // KEEP_PLUGIN_SECONDS keeps the plug-in (and this start) running that long after the answer.
                int.TryParse(Environment.GetEnvironmentVariable("KEEP_PLUGIN_SECONDS"), out var keepSeconds);
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(keepSeconds));
            }
            else if (kind == "request")
            {
                var request = new Request { Contract = group[0], Command = group[1], Payload = last, ClientId = clientId };
                var response = host.HandleRequest(request, progress => Console.WriteLine("progress: " + progress.ToJson()));
                Console.WriteLine("response: " + response?.ToJson());
            }
            else
            {
                host.RaiseEvent(group[0], group.Length > 1 ? group[1] : null);
                KeepAlive.Wait();
                Console.WriteLine("event raised: " + group[0]);
            }
            return true;
        }
    }
}
