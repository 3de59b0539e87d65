/*
 * Serves as the plugin's entry point: it configures logging, then builds a command mapper and a
 * wrapper around it, and hands every event and app request to that wrapper unchanged.
 */
using System;
using System.Threading;
using Evritra.Modern.ImController.ImClient.Plugin;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.SolsaVel
{
    public class PluginEntry : IPlugin
    {
        private readonly CommandMapper _commandMapper;
        private readonly PluginEntryWrapper _pluginEntryWrapper;
        public PluginEntry()
        {
            // Logging is configured first so that anything the mapper or wrapper logs during
            // construction already uses this setup.
            Logger.Setup(new Logger.Configuration
            {
                LogIdentifier = "Plugins.SolsaVel",
                FileSizeRollOverKb = 4096,
                IsEnabled = true
            });
            _commandMapper = new CommandMapper();
            _pluginEntryWrapper = new PluginEntryWrapper(_commandMapper);
        }

        public string HandleEvent(string eventReaction)
        {
            return _pluginEntryWrapper.HandleEvent(eventReaction);
        }

        /// <summary>
        /// The callback and cancel handle pass through untouched.
        /// </summary>
        public string HandleAppRequest(string contractRequestXml, Func<string, bool> responseFunction, WaitHandle cancelEvent)
        {
            return _pluginEntryWrapper.HandleAppRequest(contractRequestXml, responseFunction, cancelEvent);
        }
    }
}
