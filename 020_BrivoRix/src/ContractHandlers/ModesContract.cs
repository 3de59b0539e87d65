/*
 * Answers state queries for all modes under the name derived from AdaptiveMode.All. Get-States
 * reads each requested mode's stored on/off flag and, when asked, the current power mode.
 * Refresh-States is accepted and returns an empty response.
 */
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using BrivoRix.Common;
using BrivoRix.ContractHandlers.Eco;
using BrivoRix.PayloadTypes;

namespace BrivoRix.ContractHandlers
{
    public class ModesContract : BaseContract
    {
        private readonly IPowerManager _powerManager;
        private readonly IDispatcher _dispatcher;
        private readonly IStorage _storage;

        public ModesContract(IStorage storage, IPowerManager powerManager, IDispatcher dispatcher) 
            : base(AdaptiveMode.All)
        {
            _storage = storage;
            _powerManager = powerManager;
            _dispatcher = dispatcher;
            Register("Get-States", GetModesStates);
            Register("Refresh-States", RefreshModesStates);
        }

        public Response GetModesStates(string payload, string clientId,
            System.Action<Response> action, ref bool stopDefaultScan)
        {
            var request = Serialization<GetStatesRequest>.FromJson(payload);
            var states = new ModeStates()
                {
                    States = request.Modes?.ToDictionary(mode => mode.ToString().ToLowerInvariant(), mode => _storage.GetState(mode))
                };

            if (request.IncludePowerMode)
            {
                // Only one of the two fields is set. When the dispatcher is available, its mode
                // fills DispatcherMode and PowerMode stays unset; otherwise the power manager
                // fills PowerMode.
                if (_dispatcher.IsAvailable())
                {
                    states.DispatcherMode = _dispatcher.GetPowerMode();
                }
                else
                {
                    states.PowerMode = _powerManager.GetPowerMode();
                }
            }

            return new Response {Payload = states.ToJson()};
        }

        public Response RefreshModesStates(string payload, string clientId,
            System.Action<Response> action, ref bool stopDefaultScan)
        {
            return new Response();
        }
    }
}
