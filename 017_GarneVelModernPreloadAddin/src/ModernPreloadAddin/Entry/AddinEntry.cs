/*
 * Entry point exported to the host as an IAddin. Each request must pass a network check and then a
 * plugin-status check before it reaches RequestDispatcher. Power and session events go straight to
 * EventDispatcher. The detector and the UDC handler are static, so every instance shares them.
 */
using GarneVel.Addin;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using GarneVel.ModernPreloadAddin.Entry.Dispatcher;
using GarneVel.ModernPreloadAddin.Utils;
using System;
using System.ComponentModel.Composition;

namespace ModernPreloadAddin.Entry
{
    /// <summary>
    /// The addin entry point.
    /// </summary>
    [Export(typeof(IAddin))]
    public class AddinEntry : AddinBase
    {
        private static IUdcHandler udcHandler;
        private static INetworkDetector networkDetector;

        /// <summary>
        /// Runs once for the type before its first use, so both helpers exist before any
        /// HandleRequest call.
        /// </summary>
        static AddinEntry()
        {
            udcHandler = new UdcHandler();
            networkDetector = new NetworkDetector();
        }

        /// <summary>
        /// Gets name of Addin.
        /// </summary>
        public override string Name
        {
            get
            {
                return "ModernPreloadAddin";
            }
        }

        /// <summary>
        /// Handle request.
        /// </summary>
        /// <param name="req"> Request from caller.</param>
        /// <param name="progressCallback">The callback which raises progress event.</param>
        /// <returns> The response to caller.</returns>
        public override Response HandleRequest(Request req, Action<Response> progressCallback)
        {
            // The network is checked first, so an offline machine gets 503 even when the plugin is
            // also stopped.
            if (!networkDetector.IsNetworkingAvailable())
            {
                return new Response()
                {
                    ErrorDesc = "No internet detected.",
                    ErrorCode = 503,
                    Type = ResponseType.Sync,
                };
            }

            // Reads the plugin's registry status; a missing value or "0" ends the request with 404
            // before dispatch.
            if (!udcHandler.IsPluginUdcRunning())
            {
                return new Response()
                {
                    ErrorDesc = "Plugin UDC is not running",
                    ErrorCode = 404,
                    Type = ResponseType.Sync,
                };
            }

            // Reached only when both checks pass; the dispatcher builds the response and may
            // report progress through the callback.
            return RequestDispatcher.HandleRequest(req, progressCallback);
        }

        public override void OnPowerEvent(PowerEventArgs eventArgs)
        {
            EventDispatcher.OnPowerEvent(eventArgs);
        }

        public override void OnSessionChange(SessionChangeEventArgs eventArgs)
        {
            EventDispatcher.OnSessionChange(eventArgs);
        }
    }
}
