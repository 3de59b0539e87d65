// Stand-in for the plug-in SDK's broker client (Evritra.Modern.ImController.ImClient.Services.BrokerRequestAgent)
// and its configuration hooks (ImClient.Utilities): the broker hands a contract request to the plug-in
// named in it. Here the plug-ins are the IPlugin classes loaded in this process; a plug-in is named by
// its assembly or by its entry class's namespace. With no such plug-in the request fails as with the
// plug-in not installed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Utilities.Services;

namespace Evritra.Modern.ImController.ImClient.Services
{
    public class BrokerRequestAgent
    {
        private static readonly ConcurrentDictionary<Type, IPlugin> Plugins = new ConcurrentDictionary<Type, IPlugin>();

        public Task<BrokerResponseTask> MakeRequestAsync(ContractRequest request, Func<string, bool> intermediateResponse = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var entry = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetExportedTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                    && (string.Equals(t.Assembly.GetName().Name, request.PluginName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(t.Namespace?.Split('.')[0], request.PluginName, StringComparison.OrdinalIgnoreCase)));
            if (entry == null)
            {
                throw new InvalidOperationException("Plugin not found: " + request.PluginName);
            }
            var plugin = Plugins.GetOrAdd(entry, t => (IPlugin)Activator.CreateInstance(t));
            return Task.Run(() =>
            {
                using (var cancel = new ManualResetEvent(false))
                using (cancellationToken.Register(() => cancel.Set()))
                {
                    var answer = plugin.HandleAppRequest(Serializer.Serialize(request), intermediateResponse ?? (s => true), cancel);
                    return Serializer.Deserialize<BrokerResponseTask>(answer);
                }
            }, cancellationToken);
        }
    }
}

namespace Evritra.Modern.ImController.ImClient.Utilities
{
    /// <summary>The check that the SDK applies to the signature of the files it loads.</summary>
    public static class ExternalSignatureValidator
    {
        private static Func<FileInfo, bool> _fileValidator;
        private static Func<FileInfo, bool> _xmlValidator;

        public static bool IsConfigured() => _fileValidator != null;

        public static void Configure(Func<FileInfo, bool> fileValidator, Func<FileInfo, bool> xmlValidator)
        {
            _fileValidator = fileValidator;
            _xmlValidator = xmlValidator;
        }
    }

    /// <summary>Where the SDK forwards its own log lines.</summary>
    public static class ExternalLogger
    {
        private static Action<string> _log;

        public static bool IsConfigured() => _log != null;

        public static void Configure(Action<string> log) => _log = log;
    }
}
