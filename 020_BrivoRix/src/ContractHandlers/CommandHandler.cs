/*
 * Delegate shape for command handlers; stopDefaultScan is passed by ref so a handler can set it.
 */
using Evritra.VantageService.Utilities.Contract;

namespace BrivoRix.ContractHandlers
{
    public delegate Response CommandHandler(string payload, string clientId, System.Action<Response> progressCallback,
        ref bool stopDefaultScan);
}
