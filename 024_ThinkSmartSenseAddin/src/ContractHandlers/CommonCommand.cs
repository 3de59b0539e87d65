/*
 * Builds the reply to the capability query. One SmartSenseResponseAgent is asked about each
 * capability in turn, and each answer becomes a key/value Capability added to a
 * CapabilityResponse, which is then serialized into the Response payload. The first eight entries
 * report platform state: features, generation, DYTC version, drivers and service. The last nine
 * are queried only when those earlier answers together allow it, and otherwise read "False". The
 * handler is exposed as a CommandHandler delegate that RequestDispatcher maps to the
 * Get-Capability command.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Logger;
using ThinkSmartSenseAddin.Entry;
using ThinkSmartSenseAddin.PayloadTypes;

namespace ThinkSmartSenseAddin.ContractHandlers
{
    public static class CommonCommand
    {
        /// <summary>
        /// Created once when the class initializes, so the dispatcher map holds a single delegate
        /// instance for this handler.
        /// </summary>
        public static readonly RequestDispatcher.CommandHandler GetCapabilityCommand =
         new RequestDispatcher.CommandHandler(CapabilityHandler);

        /// <summary>
        /// Neither payload nor progressCallback is read, so the reply depends only on what the
        /// agent reports at call time. Every value is stored as text: bools come out as "True" or
        /// "False" and ints as decimal digits.
        /// </summary>
        public static Response CapabilityHandler(string payload, Action<Response> progressCallback = null)
        {
            Response serviceResponse = new Response();
            try
            {
                SmartSenseResponseAgent agent = new SmartSenseResponseAgent();
                CapabilityResponse responseTypes = new CapabilityResponse();

                Capability capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szSmartSenseFeature;
                capability.Value = agent.GetSmartSenseCapability();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szAutoKeyboardBacklightControl;
                capability.Value = agent.GetKeyboardBacklightCapability();
                responseTypes.CapabilityList.Add(capability);
                
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szHPDCapability;
                capability.Value = agent.GetLegacyHPDCapability();
                responseTypes.CapabilityList.Add(capability);
                


                // dytcVersion and the three state flags below are kept in locals because the
                // gating test further down reuses them.
                int machineGen = agent.GetMachineGen();
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.String_MachineGen;
                capability.Value = machineGen.ToString();
                responseTypes.CapabilityList.Add(capability);

                int dytcVersion = agent.GetDYTCVersion();
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szDYTCVersion;
                capability.Value = dytcVersion.ToString();
                responseTypes.CapabilityList.Add(capability);

                bool pmDrvState = agent.GetPMDriverState();
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szIsPMDrvInstalled;
                capability.Value = pmDrvState.ToString();
                responseTypes.CapabilityList.Add(capability);

                // The EM driver is probed only when the PM driver is absent. Whenever pmDrvState
                // is true, EMDrvInstalled is reported as "False" whatever the EM driver's state.
                bool emDrvState = false;
                if (!pmDrvState)
                {
                    emDrvState = agent.GetEMDriverState();
                }
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szIsEMDrvInstalled;
                capability.Value = emDrvState.ToString();
                responseTypes.CapabilityList.Add(capability);

                bool itsSvcState = agent.GetITSSvcState();
                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szIsITSSvcRunning;
                capability.Value = itsSvcState.ToString();
                responseTypes.CapabilityList.Add(capability);


                /*Sub Capabilities depend on other capabilities*/
                bool itsCap = false;
                // Worked case: DYTC version 5, PM driver installed and service running gives
                // itsCap true, and each getter below is called. Version 3, or neither driver, or a
                // stopped service gives false; the getters are then skipped entirely and each
                // entry reads "False".
                if ((dytcVersion >= 4 && (pmDrvState || emDrvState) && itsSvcState))
                {
                    itsCap = true;
                }

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szCQL;
                capability.Value = itsCap ? agent.GetCQLCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szTIO;
                capability.Value = itsCap ? agent.GetTIOCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szFHP;
                capability.Value = itsCap ? agent.GetFHPCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                // The three MMC keys are concatenations: "MMC" + "Cool" = "MMCCool", then
                // "MMCOptimized" and "MMCPerformance". They are paired with arguments 1, 2 and 3
                // to GetMMCCapability, in that order.
                capability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szCool;
                capability.Value = itsCap ? agent.GetMMCCapability(1).ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szOptimized;
                capability.Value = itsCap ? agent.GetMMCCapability(2).ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szMMC + SmartSenseContractConstants.Get.szPerformance;
                capability.Value = itsCap ? agent.GetMMCCapability(3).ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szAMT;
                capability.Value = itsCap ? agent.GetAMTCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szMWS;
                capability.Value = itsCap ? agent.GetMWSCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                capability = new Capability();
                capability.Key = SmartSenseContractConstants.Get.szDGPUOFF;
                capability.Value = itsCap ? agent.GetDGPUOFFCapability().ToString() : false.ToString();
                responseTypes.CapabilityList.Add(capability);

                // Serialization runs only after all seventeen entries are added, so the payload is
                // all-or-nothing.
                serviceResponse.Payload = responseTypes.ToJson();
                serviceResponse.ErrorDesc = "Success";
            }
            catch (Exception)
            {
                // Any exception from the agent or from serialization lands here. The partly filled
                // list is dropped, Payload and ErrorDesc stay unset, and the caller sees ErrorCode
                // 3.
                serviceResponse.ErrorCode = 3;
            }
            return serviceResponse;
        }
    }

}
