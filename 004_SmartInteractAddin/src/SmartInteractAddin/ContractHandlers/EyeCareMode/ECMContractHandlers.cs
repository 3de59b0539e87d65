/*
 * Serves two eye care mode contract requests: each deserializes the JSON request payload into a
 * settings list, passes it to the NightLight singleton and serializes what comes back into a
 * Response. The getter reads the "ApiCapability" and "Source" entries of the list. They decide
 * whether to fetch the API capability or the current settings, whether the call runs in WB or BG
 * context, and whether it comes from a "3.X" source. Both handlers always report Success with
 * error code 0, even when the request is ignored or an error is caught.
 */
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using SmartInteractAddin.ContractHandlers.EyeCareMode.Utils;
using SmartInteractAddin.PayloadTypes.EyeCareMode;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode
{
    public class ECMContractHandlers
    {
        /// <summary>
        /// Shared by both handlers and set again from NightLight.Instance at the start of each
        /// call, so it holds whatever that property returned most recently.
        /// </summary>
        private static NightLight nightLightInstance = null;

        public static Response GetAllECMSettingsHandleCommand(Request request, Action<Response> reportProgress)
        {
            nightLightInstance = NightLight.Instance;

            // This deserialization sits outside the try block, so a malformed payload throws to
            // the caller instead of producing an empty list.
            CTempSettingsRequest getSettingsPayloadRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<CTempSettingsRequest>(request.Payload);
            CTempSettingsResponse getSettingsPayloadResponse = new CTempSettingsResponse();

            try
            {
                bool isModeWB = true;            // Calling API in WB or BG context.
                // Only the GetCurrentSettings calls use this flag; the capability branch reads the
                // Source entry but passes only isModeWB.
                bool isFromNewSource = false;

                // A request whose list has no items or lacks the VarOsVersion key gets an empty
                // SettingList.
                if (getSettingsPayloadRequest.List.Items != null &&
                    getSettingsPayloadRequest.List.Items.Exists(e => e.Key == CTempContractConstants.Get.VarOsVersion))
                {
                    int iIndex = getSettingsPayloadRequest.List.Items.FindIndex(e => e.Key == "ApiCapability");
                    if (iIndex >= 0)
                    {
                        // Upper-casing and then using Contains makes the match case-insensitive
                        // and substring-based, so "true" and "isTrue" both select the capability
                        // branch. A value containing neither TRUE nor FALSE leaves the response
                        // List as constructed.
                        string sValue = getSettingsPayloadRequest.List.Items[iIndex].Value.ToUpper();
                        if (sValue.Contains("TRUE"))    // API Capability detected in Plugin.
                        {
                            iIndex = getSettingsPayloadRequest.List.Items.FindIndex(e => e.Key == "Source");
                            if (iIndex >= 0)
                            {
                                string sSourceValue = getSettingsPayloadRequest.List.Items[iIndex].Value.ToUpper();
                                // For example, a Source of "bg-3.x" becomes "BG-3.X", which sets
                                // isModeWB to false and isFromNewSource to true.
                                if (sSourceValue.Contains("BG"))
                                    isModeWB = false;
                                if (sSourceValue.Contains("3.X"))
                                    isFromNewSource = true;
                            }
                            getSettingsPayloadResponse.List = nightLightInstance.GetApiCapability(isModeWB);
                        }
                        else if (sValue.Contains("FALSE")) // API Capability not detected in Plugin.
                        {
                            iIndex = getSettingsPayloadRequest.List.Items.FindIndex(e => e.Key == "Source");
                            if (iIndex >= 0)
                            {
                                string sSourceValue = getSettingsPayloadRequest.List.Items[iIndex].Value.ToUpper();
                                if (sSourceValue.Contains("BG"))
                                    isModeWB = false;
                                if (sSourceValue.Contains("3.X"))
                                    isFromNewSource = true;
                            }
                            getSettingsPayloadResponse.List = nightLightInstance.GetCurrentSettings(isModeWB, isFromNewSource);
                        }
                    }
                    else
                    {
                        // A missing ApiCapability entry is handled the same way as a FALSE value.
                        iIndex = getSettingsPayloadRequest.List.Items.FindIndex(e => e.Key == "Source");
                        if (iIndex >= 0)
                        {
                            string sSourceValue = getSettingsPayloadRequest.List.Items[iIndex].Value.ToUpper();
                            if (sSourceValue.Contains("BG"))
                                isModeWB = false;
                            if (sSourceValue.Contains("3.X"))
                                isFromNewSource = true;
                        }
                        getSettingsPayloadResponse.List = nightLightInstance.GetCurrentSettings(isModeWB, isFromNewSource);
                    }
                }
                else
                {
                    getSettingsPayloadResponse.List = new SettingList();
                }
            }
            catch
            {
                // Any exception inside the try, including a null List or a failing NightLight
                // call, is answered with an empty list and still reported as Success.
                getSettingsPayloadResponse.List = new SettingList();
            }
            return new Response()
            {
                Type = ResponseType.Success,
                Payload = Newtonsoft.Json.JsonConvert.SerializeObject(getSettingsPayloadResponse),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }

        /// <summary>
        /// Unlike the getter, this handler has no try block, so a null list or null Items throws to
        /// the caller. Without a VarOsVersion entry, nothing is applied and the response List stays
        /// as constructed.
        /// </summary>
        public static Response SetECMSettingsCommand(Request request, Action<Response> reportProgress)
        {
            nightLightInstance = NightLight.Instance;

            CTempSettingsRequest setSettingsRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<CTempSettingsRequest>(request.Payload);
            CTempSettingsResponse setSettingsResponse = new CTempSettingsResponse();
            SettingList settingList = setSettingsRequest.List;

            if (settingList.Items.Exists(e => e.Key == CTempContractConstants.Get.VarOsVersion))
            {
                setSettingsResponse.List = nightLightInstance.SetCurrentSettings(settingList);
            }
            return new Response()
            {
                Type = ResponseType.Success,
                Payload = Newtonsoft.Json.JsonConvert.SerializeObject(setSettingsResponse),
                ErrorCode = 0,
                ErrorDesc = "Success"
            };
        }
    }
}
