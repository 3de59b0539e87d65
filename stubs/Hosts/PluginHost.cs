// Stand-in for the plug-in host that loads the plug-ins: it creates the public IPlugin class of a
// plug-in assembly as the host does (its parameterless constructor), builds the request XML from
// contract, command and parameter (or the event XML from monitor, trigger and parameter), hands it
// to HandleAppRequest / HandleEvent and passes back every intermediate answer and the final answer.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Utilities.Services;

namespace ServiceHost
{
    public class PluginHost
    {
        private PluginHost(string pluginName, IPlugin plugin)
        {
            PluginName = pluginName;
            Plugin = plugin;
        }

        public string PluginName { get; }

        public IPlugin Plugin { get; }

        /// <summary>The IPlugin class of the assembly, or null when it holds none.</summary>
        public static Type FindEntry(Assembly assembly)
        {
            return assembly.GetExportedTypes().FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
        }

        /// <summary>Loads the plug-in of the assembly, or returns null when it holds none.</summary>
        public static PluginHost Load(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            var entry = FindEntry(assembly);
            return entry == null ? null : new PluginHost(assembly.GetName().Name, (IPlugin)Activator.CreateInstance(entry));
        }

        public static string RequestXml(string pluginName, string contract, string command, string parameter)
        {
            return Serializer.Serialize(new ContractRequest
            {
                PluginName = pluginName,
                Name = contract,
                Command = new ContractCommandRequest { Name = command, Parameter = parameter ?? string.Empty, RequestType = string.Empty }
            });
        }

        public static string EventXml(string monitor, string trigger, string parameter)
        {
            return Serializer.Serialize(new EventReaction { Monitor = monitor, Trigger = trigger, DataType = string.Empty, Parameter = parameter ?? string.Empty });
        }

        /// <summary>Sends a request; each intermediate answer goes to intermediate (which returns false to stop).</summary>
        public string SendRequest(string contract, string command, string parameter, Func<string, bool> intermediate = null, WaitHandle cancelEvent = null)
        {
            using (var noCancel = new ManualResetEvent(false))
            {
                return Plugin.HandleAppRequest(RequestXml(PluginName, contract, command, parameter), intermediate ?? (answer => true), cancelEvent ?? noCancel);
            }
        }

        public string RaiseEvent(string monitor, string trigger, string parameter)
        {
            return Plugin.HandleEvent(EventXml(monitor, trigger, parameter));
        }
    }
}
