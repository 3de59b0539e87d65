/*
 * Wraps each request in four steps. It enables the aware initialization first, lets the contracts
 * manager handle the request, and runs the default feature-status scan unless a handler set
 * stopDefaultScan. Any exception becomes an error response instead of propagating.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using BrivoRix.Common;
using BrivoRix.ContractHandlers;

namespace BrivoRix.Entry.Dispatcher
{
    public class RequestDispatcher
    {
        private readonly ContractsManager _contractsManager;
        private readonly IAwareInitialization _awareInitialization;

        public RequestDispatcher(ContractsManager contractsManager, IAwareInitialization awareInitialization)
        {
            _contractsManager = contractsManager;
            _awareInitialization = awareInitialization;
        }

        public Response HandleRequest(Request request, Action<Response> progressCallback = null)
        {
            try
            {
                _awareInitialization.Enable();
                var stopDefaultScan = false;
                var response = _contractsManager.HandleRequest(request, progressCallback, ref stopDefaultScan);
                // Handlers reach this flag through the ref parameter chain, for example
                // ModifySettings, and set it to skip the scan.
                if (!stopDefaultScan)
                {
                    AdaptiveModesEnvironment.ScanFeatureStatus(FeatureStatusExtension.Default);
                }

                return response;
            }
            catch (Exception ex)
            {
                // The exception's HResult becomes the error code and its message the description.
                return new Response {ErrorCode = ex.HResult, ErrorDesc = ex.Message};
            }
        }
    }
}
