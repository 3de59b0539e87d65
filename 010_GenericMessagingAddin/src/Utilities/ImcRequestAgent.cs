/*
 * Builds a broker request addressed to the messaging plug-in by its fixed name and returns the
 * data string of the reply. Every failure, timeout included, is logged and turned into null, so
 * callers need only a null check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericMessagingAddin.Utilities
{
    /// <summary>Sends a request to the messaging plug-in through the plug-in host's broker.</summary>
    public class ImcRequestAgent
    {
        private const string PluginName = "GenericMessagingPlugin";

        /// <summary>The plug-in's answer, or null when it could not be reached.</summary>
        public async Task<string> MakeRequestAsync(string contract, string command, string parameter)
        {
            try
            {
                var request = new ContractRequest
                {
                    PluginName = PluginName,
                    Name = contract,
                    Command = new ContractCommandRequest { Name = command, Parameter = parameter, RequestType = string.Empty }
                };
                // A reply slower than 30 seconds cancels the call; the resulting exception lands
                // in the catch below and yields null.
                using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                {
                    var response = await new BrokerRequestAgent().MakeRequestAsync(request, null, cancellation.Token);
                    // Any missing layer of the reply also gives null, the same answer as a failed
                    // call.
                    return response?.ContractResponse?.Response?.Data;
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"ImcRequestAgent : {contract}/{command} failed. ErrMsg: {e.Message}");
                return null;
            }
        }
    }
}
