/*
 * Handles the Eco mode's "Set-PowerMode" request by routing the requested mode to one of two
 * LimitationQueue executors. One queue drives the dispatcher service and the other drives the
 * Windows power overlay; each is built from a getter for the current mode and a setter that
 * applies a new one. When a queue accepts a mode, the handler publishes it through CustomEventUtil
 * before waiting on that queue. The static PowerManager and Dispatcher change events call Reset on
 * the matching queue, and its Current value is republished when Reset returns true.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using BrivoRix.Common;
using BrivoRix.Entry.Events;
using BrivoRix.PayloadTypes;
using System;

namespace BrivoRix.ContractHandlers.Eco
{
    public class EcoContract : BaseContract
    {
        private readonly IPowerManager _powerManager;
        private readonly IDispatcher _dispatcher;
        private readonly LimitationQueue<PowerMode> _dispatcherPowerExecutor;
        private readonly LimitationQueue<PowerMode> _systemPowerExecutor;

        public EcoContract(IPowerManager powerManager, IDispatcher dispatcher)
            : base(AdaptiveMode.Eco)
        {
            _powerManager = powerManager;
            _dispatcher = dispatcher;
            _dispatcherPowerExecutor = new LimitationQueue<PowerMode>(_dispatcher.GetPowerMode, ChangeDispatcherPowerMode);
            _systemPowerExecutor = new LimitationQueue<PowerMode>(_powerManager.GetPowerMode, ChangePowerMode);

            Register("Set-PowerMode", SetPowerMode);
            PowerManager.OnPowerChanged += OnPowerModeChanged;
            Dispatcher.OnDispatcherChanged += OnDispatcherChanged;
        }

        /// <summary>
        /// A request with DispatcherMode set uses only the dispatcher queue, even if PowerMode is
        /// also set; a request with neither gets ErrorCode 404.
        /// </summary>
        public Response SetPowerMode(string payload, string clientId, Action<Response> action, ref bool stopDefaultScan)
        {
            var setRequest = Evritra.VantageService.Utilities.SerializeUtil.Serialization<SetPowerModeRequest>.FromJson(payload);

            if (setRequest.DispatcherMode != null)
            {
                // The change event is published only when Enqueue returns true, but Wait is called
                // whether or not the value was accepted.
                if (_dispatcherPowerExecutor.Enqueue(setRequest.DispatcherMode.Value, false))
                {
                    CustomEventUtil.UpdateDispatcherModeEvent(setRequest.DispatcherMode.Value);
                }

                _dispatcherPowerExecutor.Wait();
            }
            else if (setRequest.PowerMode != null)
            {
                if (_systemPowerExecutor.Enqueue(setRequest.PowerMode.Value, false))
                {
                    CustomEventUtil.UpdatePowerModeEvent(setRequest.PowerMode.Value);
                }

                _systemPowerExecutor.Wait();
            }
            else
            {
                return new Response
                {
                    ErrorDesc = "SetPowerMode value is not supported",
                    ErrorCode = 404
                };
            }

            return new Response();
        }

        private void OnPowerModeChanged()
        {
            // While the dispatcher service is available, system overlay notifications are dropped,
            // so in that state only dispatcher changes are republished.
            if (_dispatcher.IsAvailable())
            {
                return;
            }

            if (_systemPowerExecutor.Reset())
            {
                CustomEventUtil.UpdatePowerModeEvent(_systemPowerExecutor.Current);
            }
        }

        private void OnDispatcherChanged()
        {
            if (_dispatcherPowerExecutor.Reset())
            {
                CustomEventUtil.UpdateDispatcherModeEvent(_dispatcherPowerExecutor.Current);
            }
        }

        /// <summary>
        /// Setter handed to the system queue; the bool returned by SetPowerMode is not used.
        /// </summary>
        private void ChangePowerMode(PowerMode mode)
        {
            _powerManager.SetPowerMode(mode);
        }

        /// <summary>
        /// Setter handed to the dispatcher queue; its bool result is likewise not used.
        /// </summary>
        private void ChangeDispatcherPowerMode(PowerMode mode)
        {
            _dispatcher.SetPowerMode(mode);
        }
    }
}
