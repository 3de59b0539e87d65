/*
 * A named contract that handles a command and payload for a client, may report progress, and can
 * set stopDefaultScan by ref.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace BrivoRix.ContractHandlers
{
    public interface IBaseContract
    {
        string Name { get; }

        Response HandleCommand(String command, string payload, string clientId, Action<Response> progressCallback,
            ref bool stopDefaultScan);
    }
}
