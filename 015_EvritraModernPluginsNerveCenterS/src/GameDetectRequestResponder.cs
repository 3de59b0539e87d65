/*
 * Adapts game detection broker requests to GameDetectAgent calls and wraps each result in a
 * completed broker response. Each public async entry point awaits a private method that does its
 * work synchronously and returns an already finished task. The intermediate response callback and
 * the cancellation token are accepted but not used. Results are serialized with the shared
 * Serializer and tagged with a contract version and data type. The running game list uses the
 * GameDetect contract constants, while the capability and state results use the GameCommon ones.
 */
using System;
using System.Threading.Tasks;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.Contracts.GameDetect;
using System.Threading;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    class GameDetectRequestResponder
    {
        /// <summary>
        /// Shared singleton agent, so every responder instance sees the same helper load state and
        /// the same cached monitoring state.
        /// </summary>
        GameDetectAgent _GameDetect;

        public GameDetectRequestResponder()
        {
            _GameDetect = GameDetectAgent.GetInstance();
        }

        public async Task<BrokerResponseTask> GameDetectGetCapabilityAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await GetAndReplyWithGameDetectCapabilityAsync(request);
        }

        private Task<BrokerResponseTask> GetAndReplyWithGameDetectCapabilityAsync(ContractRequest request)
        {
            ContractResponse contractResponse = null;

            // If the agent's helper is not loaded yet, this serializes an empty CapabilityResponse
            // rather than failing.
            String result = Serializer.Serialize<CapabilityResponse>(_GameDetect.GetCapability());

            contractResponse = new ContractResponse()
            {
                ContractVersion = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.ContractVersion,
                Response = new ResponseData()
                {
                    Data = result,
                    DataType = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.DataTypeCapabilityResponse
                }
            };

            // Marked complete at 100 percent because all work has already finished before this
            // return.
            return Task.FromResult<BrokerResponseTask>(new BrokerResponseTask()
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = contractResponse,
                KeepAliveMinutes = int.MaxValue

            });
        }

        public async Task<BrokerResponseTask> GameDetectGetRunningGamelistAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await GetAndReplyWithGameDetectGetRunningGamelistAsync(request);
        }

        private Task<BrokerResponseTask> GetAndReplyWithGameDetectGetRunningGamelistAsync(ContractRequest request)
        {
            ContractResponse contractResponse = null;

            // If the helper is not loaded yet, the agent returns an empty list response, and that
            // is what gets serialized here.
            String result = Serializer.Serialize<GetRunningGamelistResponse>(_GameDetect.GetRunningGamelist());

            contractResponse = new ContractResponse()
            {
                ContractVersion = Evritra.Modern.Contracts.GameDetect.ContractConstants.Get.ContractVersion,
                Response = new ResponseData()
                {
                    Data = result,
                    DataType = Evritra.Modern.Contracts.GameDetect.ContractConstants.Get.DataTypeGetRunningGamelistResponse
                }
            };

            return Task.FromResult<BrokerResponseTask>(new BrokerResponseTask()
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = contractResponse,
                KeepAliveMinutes = int.MaxValue

            });
        }

        public async Task<BrokerResponseTask> GameDetectSetGameDetectStateAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            return await GetAndReplyWithGameDetectSetGameDetectStateAsync(request);
        }

        private Task<BrokerResponseTask> GetAndReplyWithGameDetectSetGameDetectStateAsync(ContractRequest request)
        {
            ContractResponse contractResponse = new ContractResponse();
            SetGameDetectStateRequest info = new SetGameDetectStateRequest();
            // Records whether the parameter parsed; the catch below swallows any deserialization
            // error.
            bool isParsed = true;
            try
            {
                 // The command parameter carries the state request as serialized text.
                 info = Serializer.Deserialize<SetGameDetectStateRequest>(request.Command.Parameter); 
            }
            catch
            {
                isParsed = false;
            }

            // On a parse failure the agent is not called. The reply still reports completion but
            // carries the default ContractResponse built above, with no data and no data type.
            if (isParsed)
            {
                // Passes through the agent's cache check, so a repeat of the current state returns
                // Success without reaching the helper.
                String result = Serializer.Serialize<GamingZoneCommonResponse>(_GameDetect.SetGameDetectState(info));

                contractResponse = new ContractResponse()
                {
                    ContractVersion = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.ContractVersion,
                    Response = new ResponseData()
                    {
                        Data = result,
                        DataType = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.DataTypeGamingZoneCommonResponse
                    }
                };
            }

            return Task.FromResult<BrokerResponseTask>(new BrokerResponseTask()
            {
                IsComplete = true,
                PercentageComplete = 100,
                ContractResponse = contractResponse,
                KeepAliveMinutes = int.MaxValue

            });
        }
    }
}
