/*
 * Contract handler that answers a quiet-period query by wrapping OOBETimeCountAgent.IsQuietPeriod
 * in a JSON response; the request payload and progress callback are not used.
 */
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GarneVel.CoreAddin.ContractHandlers.OOBEContract
{
    public class QuietPeriodCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            return new Response
            {
                Payload = CalculateQuietPeriod().ToJson(),
            };
        }

        /// <summary>
        /// Calling IsQuietPeriod also starts OOBE counting if it has not started yet.
        /// </summary>
        public static PayloadTypes.OOBE.QuietPeriodResponse CalculateQuietPeriod()
        {
            return new PayloadTypes.OOBE.QuietPeriodResponse
            {
                IsQuietPeriod = OOBETimeCountAgent.IsQuietPeriod()
            };
        }
    }
}
