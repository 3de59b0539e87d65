/*
 * Builds one combined capability report for the whole system by querying each feature agent in
 * turn and merging what they return. Two forms are merged: Capabilities flag bits are combined
 * with bitwise OR, and keyed capabilityList entries are appended or merged with Union. Some agents
 * also contribute extra keys derived from their driver or status lists. The report includes
 * chassis checks from HardwareInfoFromWMI and an advanced lighting probe sent over an RPC client.
 * Before building, it sets a manual mode flag, and after building it launches hotkey handling. Any
 * exception during the build is logged and answered with an empty response.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Contracts.Fan;
using Evritra.Modern.Contracts.LedSet;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using GarneVel;
using Evritra.Modern.Plugins.GamingUtilities;
using ContractConstants = Evritra.Modern.Contracts.GSync.ContractConstants;
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.Contracts.GameDetect;
using System.Threading;
using Evritra.VantageService.Utilities.Contract;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    class GroupResponder
    {        
        /// <summary>
        /// Agent singletons are fetched once in the constructor. Creating this responder therefore
        /// constructs any agent not yet created, including GameDetectAgent's background load and
        /// GSyncAgent's native load.
        /// </summary>
        FanAgent _FanPlugin;
        LockerAgent _LockerPlugin;
        GameDetectAgent _GameDetect;
        OverClockAgent _OverClock;
        LedSettingsAgent _LedSettings;
        NetworkSettingsAgent _NetworkSettings;
        GSyncAgent _GSyncPlugin;
        OverDriveAgent _OverDrive;

        public GroupResponder()
        {
            _FanPlugin = FanAgent.GetInstance();
            _LockerPlugin = LockerAgent.GetInstance();
            _GameDetect = GameDetectAgent.GetInstance();
            _OverClock = OverClockAgent.GetInstance();
            _LedSettings = LedSettingsAgent.GetInstance();
            _NetworkSettings = NetworkSettingsAgent.GetInstance();
            _GSyncPlugin = GSyncAgent.GetInstance();
            _OverDrive = OverDriveAgent.GetInstance();
        }

        /// <summary>
        /// Fallback reply for failures: complete at 100 percent, with empty Data and DataType and
        /// no contract version set.
        /// </summary>
        public BrokerResponseTask GetEmptyResponse()
        {
            return new BrokerResponseTask()
            {
                ContractResponse = new ContractResponse()
                {
                    Response = new ResponseData()
                    {
                        Data = string.Empty,
                        DataType = string.Empty
                    }
                },
                PercentageComplete = 100,
                IsComplete = true,
                KeepAliveMinutes = int.MaxValue
            };
        }

        /// <summary>
        /// Thin wrapper that creates an RpcClient bound to a fixed identifier and forwards request
        /// strings to it.
        /// </summary>
        public class ContractAgent
        {
            private readonly RpcClient _rpcClient;

            public ContractAgent()
            {
                // Each ContractAgent creates its own client, and GetAdvancedLightingCapbility
                // builds a new agent on every call.
                _rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            }

            public string MakeRequest(string request, RpcClient.ProgressCallBack progressCallBack = null)
            {
                return _rpcClient.MakeRequest(request, progressCallBack);
            }
        }

        /// <summary>
        /// Adds the ledAdvancedSetFeature key, defaulting to "false" and switched to "true" only
        /// when the lighting contract's reply says so. If the request throws, the error is logged
        /// and no entry is added at all.
        /// </summary>
        private void GetAdvancedLightingCapbility(CapabilityResponse allSystemResponse)
        {
            var capability = new Capability();
            capability.Key = "ledAdvancedSetFeature";
            capability.Value = bool.FalseString.ToLower();
            try
            {
                var request =
                new Request() { Contract = "Gaming.AdvancedLighting", Command = "Get-Capability", Payload = string.Empty };
                var agent = new ContractAgent();
                var response = agent.MakeRequest(request.ToJson());
                Logger.Log(Logger.LogSeverity.Info, "GetAdvancedLightingCapbility {0}", response);

                // The pattern looks for backslash-escaped quotes, so it matches only this exact
                // key-then-value sequence with no spacing between the parts. Any other formatting
                // leaves the value as "false".
                if (response.Contains("\\\"key\\\":\\\"ledAdvancedSetFeature\\\",\\\"value\\\":\\\"true\\\""))
                {
                    capability.Value = bool.TrueString.ToLower();
                }
                allSystemResponse.capabilityList.Add(capability);
            }
            catch (Exception ea)
            {
                Logger.Log(Logger.LogSeverity.Error, "GetAdvancedLightingCapbility:"+ea.Message);
            }
        }

        private Task<BrokerResponseTask> GetAndReplyWithAllSystemCapabilityAsync(ContractRequest request)
        {

            // When the manual flag is not yet set, it is set and the thread blocks for one second
            // before probing. While the flag stays set, later calls go straight on.
            if (!ModeControl.Instance.manualset)
            {
                ModeControl.Instance.manualset = true;
                System.Threading.Thread.Sleep(1000);
            }

            CapabilityResponse response = new CapabilityResponse();
            ContractResponse contractResponse = null;

            // Chassis keys are added only when true; a false result adds no key rather than a
            // "false" entry.
            if (HardwareInfoFromWMI.IsDesktop())
            {
                Capability cap = new Capability();
                cap.Key = @"desktopType";
                cap.Value = bool.TrueString.ToLower();
                response.capabilityList.Add(cap);
            }

            if (HardwareInfoFromWMI.IsLiteGaming())
            {
                Capability cap = new Capability();
                cap.Key = @"liteGaming";
                cap.Value = bool.TrueString.ToLower();
                response.capabilityList.Add(cap);
            }

            GetAdvancedLightingCapbility(response);

            CapabilityResponse FanResponse = _FanPlugin.GetCapability();
            // Union uses the default equality comparer for Capability, and it also drops
            // duplicates already present in the first list.
            response.capabilityList = response.capabilityList.Union(FanResponse.capabilityList).ToList();    

            CapabilityResponse LockerResponse = _LockerPlugin.GetCapability();
            // The locker agent contributes only flag bits; its capabilityList is not merged.
            response.Capabilities = response.Capabilities | LockerResponse.Capabilities;

            CapabilityResponse OverClockResponse = _OverClock.GetCapability();
            Logger.Log(Logger.LogSeverity.Info, OverClockResponse.capabilityList.ToString());
            response.capabilityList = response.capabilityList.Union(OverClockResponse.capabilityList).ToList();
            // Status keys are probed only when overclocking reports some flag or list entry.
            // XtuService and nvDriver then become "true" when their status is "Install" and
            // "false" otherwise; other keys are ignored.
            if (OverClockResponse.Capabilities != CapabilityType.None || OverClockResponse.capabilityList.Count != 0)
            {                
                var OverClockStatus = _OverClock.GetXtuStatus();
                foreach (var item in OverClockStatus.GamingCommonListItem)
                {
                   if (item.Key == "XtuService" || item.Key == "nvDriver")
                   {
                        Capability cap = new Capability();
                        cap.Key = item.Key;
                        cap.Value = item.Value == @"Install" ? bool.TrueString.ToLower() : bool.FalseString.ToLower();
                        response.capabilityList.Add(cap);
                   }
               }
            }

            CapabilityResponse GameDetectResponse = _GameDetect.GetCapability();
            // Game detection contributes only flag bits. If its helper is not loaded yet, it
            // returns an empty response and adds nothing.
            response.Capabilities = response.Capabilities | GameDetectResponse.Capabilities;

            LedCapabiltyResponse LedResponse = _LedSettings.GetCapability();
            // Any non-empty LED status list sets LedSetMask, whatever its entries. LedDriver and
            // GPUDriver map "1" to "true" and anything else to "false", while ledlayoutversion is
            // copied through as text.
            if(LedResponse.StatusList!= null && LedResponse.StatusList.Count() > 0)
            {
                response.Capabilities = response.Capabilities | CapabilityType.LedSetMask;
                foreach (var item in LedResponse.StatusList)
                {
                    if (item.Key == "LedDriver" || item.Key == "GPUDriver")
                    {
                        Capability cap = new Capability();
                        cap.Key = item.Key;
                        cap.Value = item.Value == @"1" ? bool.TrueString.ToLower() : bool.FalseString.ToLower();
                        response.capabilityList.Add(cap);
                    }
                    if (item.Key == "ledlayoutversion")
                    {
                        Capability cap = new Capability();
                        cap.Key = item.Key;
                        cap.Value = item.Value;
                        response.capabilityList.Add(cap);
                    }
                }
            }

            CapabilityResponse NetworkSettingResponse = _NetworkSettings.GetCapability();
            // This is an exact equality test. The network block runs only when the reported flags
            // are precisely NetworkSettingsFbnet, not when that bit is one of several.
            if(NetworkSettingResponse.Capabilities == CapabilityType.NetworkSettingsFbnet)
            {
                response.Capabilities = response.Capabilities | NetworkSettingResponse.Capabilities;
                GamingCommonListResponse status = _NetworkSettings.GetDriverStatus();
                foreach(var item in status.GamingCommonListItem)
                {
                    if (item.Key == "FbnetFilter")
                    {
                        Capability cap = new Capability();
                        cap.Key = item.Key;
                        cap.Value = item.Value == @"Install" ? bool.TrueString.ToLower() : bool.FalseString.ToLower();
                        response.capabilityList.Add(cap);
                    }
                }
                // InitDriver runs on every capability request that takes this branch, after the
                // driver status has been read.
                _NetworkSettings.InitDriver();
            }

            // These are instance checks, unlike the static chassis checks above.
            HardwareInfoFromWMI HwInfor = new HardwareInfoFromWMI();

            if(HwInfor.IsSupportLedSwitchButton())
            {
                response.Capabilities = response.Capabilities | CapabilityType.LedSwitchButtonFeature;
            }
            
            if(HwInfor.IsSupportGameRecordButton())
            {
                response.Capabilities = response.Capabilities | CapabilityType.GameSwitchButtonFeature;
            }

            CapabilityResponse gsync = _GSyncPlugin.IsSupportGSync();
            // GSync adds its flag bit, while the DGPU hot-plug and overdrive results below add
            // keyed entries through Union.
            response.Capabilities = response.Capabilities | gsync.Capabilities;

            CapabilityResponse dGPUResponse = _GSyncPlugin.GetDGPUPlugCapability();
            response.capabilityList = response.capabilityList.Union(dGPUResponse.capabilityList).ToList();

            CapabilityResponse oveOverdriveResp = _OverDrive.IsSupportOverDrive();
            response.capabilityList = response.capabilityList.Union(oveOverdriveResp.capabilityList).ToList();

            // Runs as a side effect of every successful capability build, before the report is
            // serialized.
            ControlManager.getInstance().LaunchHotkey();

            String result = Serializer.Serialize<CapabilityResponse>(response);

            // The full serialized report is logged at Info level.
            Logger.Log(Logger.LogSeverity.Info, result);

            contractResponse = new ContractResponse()
            {
                ContractVersion = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.ContractVersion,
                Response = new ResponseData()
                {
                    Data = result,
                    DataType = Evritra.Modern.Contracts.GameCommon.ContractConstants.Get.DataTypeCapabilityResponse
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

        /// <summary>
        /// Catches anything thrown while building the report, including from the agents, and
        /// replies with GetEmptyResponse so the caller always receives a completed task.
        /// </summary>
        public async Task<BrokerResponseTask> GetAllSystemCapabilityAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, System.Threading.CancellationToken cancellationToken)
        {
            BrokerResponseTask responseTask = null;
            try
            {
                responseTask = await GetAndReplyWithAllSystemCapabilityAsync(request);
            }
            catch(Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, e.Message);
                responseTask = GetEmptyResponse();
            }
            return responseTask;
        }
    }
}
