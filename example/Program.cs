// The start: does the service host's part for the add-ins named on the command line.
//   Example.exe <add-in.dll>... request <contract> <command> [<payload>]
//   Example.exe <add-in.dll>... event <OnSessionChange|OnSchedulerEvent|...> [<event args JSON>]
// Every progress response and the final response are printed as JSON.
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
            var verb = Array.FindIndex(args, a => a == "request" || a == "event");
            if (verb < 1 || args.Length < verb + 2 || (args[verb] == "request" && args.Length < verb + 3))
            {
                Console.Error.WriteLine("usage: Example.exe <add-in.dll>... request <contract> <command> [<payload>]");
                Console.Error.WriteLine("       Example.exe <add-in.dll>... event <callback> [<event args JSON>]");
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

            if (plugin != null)
            {
                var parameter = args.Length > verb + 3 ? args[verb + 3] : "";
                if (args.Length < verb + 3)
                {
                    Console.Error.WriteLine("usage: Example.exe <plug-in.dll> [<add-in.dll>...] request|event <contract|monitor> <command|trigger> [<parameter>]");
                    return 2;
                }
                if (args[verb] == "request")
                {
                    Console.WriteLine("request: " + PluginHost.RequestXml(plugin.PluginName, args[verb + 1], args[verb + 2], parameter));
                    var answer = plugin.SendRequest(args[verb + 1], args[verb + 2], parameter, intermediate =>
                    {
                        Console.WriteLine("intermediate: " + intermediate);
                        return true;
                    });
                    Console.WriteLine("response: " + answer);
                }
                else
                {
                    Console.WriteLine("event: " + PluginHost.EventXml(args[verb + 1], args[verb + 2], parameter));
                    Console.WriteLine("response: " + plugin.RaiseEvent(args[verb + 1], args[verb + 2], parameter));
                }
                // The plug-in host keeps a plug-in loaded after its answer, so the work it started goes on:
                // KEEP_PLUGIN_SECONDS keeps the plug-in (and this start) running that long after the answer.
                int.TryParse(Environment.GetEnvironmentVariable("KEEP_PLUGIN_SECONDS"), out var keepSeconds);
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(keepSeconds));
            }
            else if (args[verb] == "request")
            {
                var request = new Request { Contract = args[verb + 1], Command = args[verb + 2], Payload = args.Length > verb + 3 ? args[verb + 3] : "" };
                var response = host.HandleRequest(request, progress => Console.WriteLine("progress: " + progress.ToJson()));
                Console.WriteLine("response: " + response?.ToJson());
            }
            else
            {
                host.RaiseEvent(args[verb + 1], args.Length > verb + 2 ? args[verb + 2] : null);
                KeepAlive.Wait();
                Console.WriteLine("event raised: " + args[verb + 1]);
            }

            host.Dispose();
            return 0;
        }
    }
}
