using System;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.ConfigInfo
{
    /// <summary>
    /// Answers the A/B test parameters that the service received in the cloud setting "ABParams".
    /// </summary>
    public static class ABParamsCommand
    {
        private const string ABParamsKey = "ABParams";

        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            if (AddinEnvironment.CloudSettings.TryGetValue(ABParamsKey, out var abParams))
            {
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = abParams };
            }

            return new Response { ErrorCode = 498, ErrorDesc = $"Cloud setting {ABParamsKey} not found" };
        }
    }
}
