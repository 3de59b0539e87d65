using System.Diagnostics.CodeAnalysis;
using GarneVel.ModernPreloadAddin;
using GarneVel.ModernPreloadAddin.ParametersTypes;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.Result;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// Interface for clientbroker functions.
    /// </summary>
    public interface IUdcHandler
    {
        /// <summary>
        /// Get the connection detail of udc plugin.
        /// </summary>
        Udc.ClientBroker.Dotnet.ConnectionDetails GetConnectionDetails();

        /// <summary>
        /// Send cmd request to udc plugin
        /// </summary>
        /// <param name="command"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Response SendPluginRequest(string command, string data);

        /// <summary>
        /// Check whether the udc plugin is running
        /// </summary>
        /// <returns></returns>
        bool IsPluginUdcRunning();

        /// <summary>
        /// Check the HTTP result of udc plugin
        /// </summary>
        /// <param name="invokeHttpResult"></param>
        /// <returns></returns>
        Response CheckHttpResult(JObject invokeHttpResult);
    }

    /// <summary>
    /// Udc plugin handler.
    /// </summary>
    public partial class UdcHandler : IUdcHandler
    {
    }
}
