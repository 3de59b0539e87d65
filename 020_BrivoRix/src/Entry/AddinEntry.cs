/*
 * Add-in entry point exported through MEF. The constructor builds the services once, passes the
 * same instances to every contract that needs them, and wires three input paths. Requests flow
 * through RequestDispatcher to ContractsManager, and registry changes flow through
 * RegistryEventDispatcher to static handlers keyed by key path. WLAN connect events reach the
 * shield contract. Construction ends by running the initialization providers, so every service
 * exists before any initializer runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.RegistryUtil;
using BrivoRix.Common;
using BrivoRix.ContractHandlers;
using BrivoRix.ContractHandlers.Eco;
using BrivoRix.ContractHandlers.Focus;
using BrivoRix.ContractHandlers.Meet;
using BrivoRix.ContractHandlers.Shield;
using BrivoRix.ContractHandlers.Wellness;
using BrivoRix.Entry.Dispatcher;
using ObmeRio;
using Request = Evritra.VantageService.Utilities.Contract.Request;

namespace BrivoRix.Entry
{
    [Export(typeof(GarneVel.Addin.IAddin))]
    public class AddinEntry : AddinBase
    {
        private readonly RequestDispatcher _dispatcher;
        private readonly RegistryEventDispatcher _registryEventDispatcher;
        private readonly INetworkChanged _networkChanged;
        public AddinEntry()
        {
            // One registry helper instance is shared by the environment, the camera manager, the
            // dispatcher and the Mep instance.
            var registryHelper = new RegistryHelper();
            AdaptiveModesEnvironment.RegistryQuery = registryHelper;
            CameraManager.RegistryQuery = registryHelper; //for manage camera consent status

            // Storage is a single instance given to ModesContract and to the mode contracts, so
            // Get-States reads states through the same store those contracts receive.
            var storage = new Storage();
            var powerMgr = new PowerManager();
            var dispatcher = new ContractHandlers.Eco.Dispatcher(registryHelper);
            var appMgr = new AppManager();
            var networkMgr = new NetworkManager();
            var awareService = new AwareService();
            var videoEnhanceService = new VideoEnhancement();
            var evritraView = new EvritraViewBatteryManager(awareService);
            var browserMonitor = new BrowserMonitor(new List<IBrowser>
                {new EdgeBrowser(), new ChromeBrowser(), new FirefoxBrowser()});
            var ecoContract = new EcoContract(powerMgr, dispatcher);
            var shieldContract = new ShieldContract(storage, appMgr, networkMgr, awareService, evritraView);
            // shieldContract is registered as a contract and also kept as the network-change
            // listener, so requests and WLAN events reach the same instance.
            _networkChanged = shieldContract;

            // Each contract's Name must be unique, or ToDictionary in ContractsManager throws here
            // during construction.
            var contractsMgr = new ContractsManager(
                new List<IBaseContract>
                {
                    new ModesContract(storage, powerMgr, dispatcher),
                    ecoContract,
                    new FocusContract(storage, browserMonitor),
                    new MeetContract(storage, videoEnhanceService, new Mep(registryHelper), awareService),
                    shieldContract,
                    new WellnessContract(storage, awareService, evritraView),
                });

            _dispatcher = new RequestDispatcher(contractsMgr, new AwareInitialization(awareService, storage));
            // Keys are written in upper case because RegistryEventDispatcher uppercases incoming
            // key paths before the lookup. A key written in lower or mixed case would never match.
            _registryEventDispatcher = new RegistryEventDispatcher(
                new Dictionary<string, Action<string>>
                {
                    {"HKEY_LOCAL_MACHINE\\SOFTWARE\\POLICIES\\EVRITRA\\COMMERCIAL VANTAGE", AdaptiveModesEnvironment.PolicyChanged},
                    {"HKEY_LOCAL_MACHINE\\SYSTEM\\CURRENTCONTROLSET\\CONTROL\\POWER\\USER\\POWERSCHEMES", PowerManager.PowerChanged},
                    {"HKEY_LOCAL_MACHINE\\SYSTEM\\CURRENTCONTROLSET\\SERVICES\\LENOVOPROCESSMANAGEMENT\\PERFORMANCE\\POWERSLIDER", ContractHandlers.Eco.Dispatcher.DispatcherChanged},
                    {"HKEY_CURRENT_USER\\SOFTWARE\\MICROSOFT\\WINDOWS\\CURRENTVERSION\\CAPABILITYACCESSMANAGER\\CONSENTSTORE\\WEBCAM", CameraManager.HCUCameraStatesChanged}
                });

            var evritraAdaptiveModesInitialization = new EvritraAdaptiveModesInitialization(
                new List<IEvritraAdaptiveModesInitialization>
                {
                    evritraView,
                    new LLNetInformationProvider(),
                    new AwareInformationProvider(),
                    new LvfServiceInitializer(awareService, videoEnhanceService)
                });
            // This runs after everything above is built, and any exception it throws propagates
            // out of the constructor.
            evritraAdaptiveModesInitialization.Execute();
        }

        public override string Name => "BrivoRix";

        /// <summary>
        /// Delegates entirely; RequestDispatcher turns exceptions raised by contracts into error
        /// responses.
        /// </summary>
        public override Response HandleRequest(Request request, Action<Response> progressCallback)
        {
            return _dispatcher.HandleRequest(request, progressCallback);
        }

        public override void OnRegistryChange(Evritra.VantageService.Utilities.EventHub.EventArgs.RegistryChangeEventArgs eventArgs)
        {
            _registryEventDispatcher.Invoke(eventArgs);
        }

        /// <summary>
        /// General network changes are not acted on; only WLAN connect events, in OnWlanEvent,
        /// notify the shield contract.
        /// </summary>
        public override void OnNetworkChange(Evritra.VantageService.Utilities.EventHub.EventArgs.NetworkChangeEventArgs eventArgs)
        {
        }

        public override void OnWlanEvent(Evritra.VantageService.Utilities.EventHub.EventArgs.WlanEventArgs eventArgs)
        {
            // WLAN triggers other than Connected are ignored.
            if (eventArgs.Trigger == Evritra.VantageService.Utilities.EventHub.EventArgs.WlanEventTrigger.Connected)
            {
                _networkChanged.NotifyNetworkChanged();
            }
        }

        public override void OnProcMonEvent(Evritra.VantageService.Utilities.EventHub.EventArgs.ProcessMonitorEventArgs eventArgs)
        {
            // On a process stop, AppxPfn is passed to VantageManager. The base handling runs
            // afterwards for every trigger.
            if (eventArgs.Trigger == Evritra.VantageService.Utilities.EventHub.EventArgs.ProcMonitorTrigger.ProcessStop)
            {
                VantageManager.VantageClosed(eventArgs.AppxPfn);
            }

            base.OnProcMonEvent(eventArgs);
        }
    }
}
