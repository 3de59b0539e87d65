using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Contract;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    /// <summary>
    /// The shape the get and set handlers share. Like Get-Capability, any exception gives ErrorCode
    /// 3 with no payload.
    /// </summary>
    internal static class SettingsCommand
    {
        /// <summary>
        /// Answers a SmartSenseSettingsResponse holding the settings read.
        /// </summary>
        public static Response Answer(Func<IEnumerable<Setting>> read)
        {
            Response serviceResponse = new Response();
            try
            {
                SmartSenseSettingsResponse responseTypes = new SmartSenseSettingsResponse();
                responseTypes.SettingList.AddRange(read());
                serviceResponse.Payload = responseTypes.ToJson();
                serviceResponse.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                serviceResponse.ErrorCode = 3;
            }
            return serviceResponse;
        }

        /// <summary>
        /// Parses the payload as a SmartSenseSettingsRequest and applies its settings in order,
        /// stopping at the first that does not return 0. The setter's code is answered as the
        /// CommonResponse "ErrorCode" ("0" when every setting was applied).
        /// </summary>
        public static Response Apply(string payload, Func<Setting, int> set)
        {
            Response serviceResponse = new Response();
            try
            {
                SmartSenseSettingsRequest request = SmartSenseSettingsRequest.FromJson(payload);
                int errorCode = 0;
                foreach (Setting setting in request.SettingList.SelectMany(list => list.Setting))
                {
                    errorCode = set(setting);
                    if (errorCode != 0)
                    {
                        break;
                    }
                }
                serviceResponse.Payload = new CommonResponse { Value = errorCode.ToString() }.ToJson();
                serviceResponse.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                serviceResponse.ErrorCode = 3;
            }
            return serviceResponse;
        }
    }
}
