/*
 * Routes a command string to a handler that a derived class registered, and answers any
 * unregistered command with a 404 response instead of throwing. The contract's Name is built from
 * the mode passed to the constructor.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using BrivoRix.Common;
using BrivoRix.PayloadTypes;

namespace BrivoRix.ContractHandlers
{
    public abstract class BaseContract : IBaseContract
    {
        /// <summary>
        /// This map is keyed by the exact command string, so lookups are case-sensitive. It is
        /// filled only through Register, which derived constructors call.
        /// </summary>
        private readonly Dictionary<string, CommandHandler> _commandHandlerMap =
            new Dictionary<string, CommandHandler>();

        public BaseContract(AdaptiveMode mode)
        {
            Name = $"AdaptiveModes.{mode}";
        }

        public string Name { get; }

        public Response HandleCommand(string command, string payload, string clientId,
            Action<Response> progressCallback, ref bool stopDefaultScan)
        {
            if (!_commandHandlerMap.ContainsKey(command))
            {
                return new Response {ErrorCode = 404, ErrorDesc = $"{command} is not supported.", Type = ResponseType.Response};
            }

            return _commandHandlerMap[command]?.Invoke(payload, clientId, progressCallback, ref stopDefaultScan);
        }

        protected void Register(string command, CommandHandler handler)
        {
            // Dictionary.Add throws on a duplicate key, so each command can be registered only
            // once per contract.
            _commandHandlerMap.Add(command, handler);
        }
    }
}
