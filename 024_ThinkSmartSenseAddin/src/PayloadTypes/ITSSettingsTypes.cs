/*
 * Defines the JSON payload classes exchanged with callers and one shared table of the contract's
 * string constants. The payload classes derive from Serialization<T>, which supplies the ToJson
 * the handlers call. Newtonsoft JsonProperty attributes fix the wire names independently of the C#
 * property names. Capabilities and settings are plain key/value string pairs.
 * SmartSenseContractConstants supplies the key strings and command names that the dispatcher and
 * the handlers compare against, so changing a value here changes routing and the wire format
 * together.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ThinkSmartSenseAddin.PayloadTypes
{
    /// <summary>
    /// Reply to the capability command, serialized as {"CapabilityList":[{"key":"Gen","value":"3"},
    /// ...]}. Entries appear in the order they were added.
    /// </summary>
    public class CapabilityResponse : Serialization<CapabilityResponse>
    {
        public CapabilityResponse()
        {
            // Created empty so handlers can Add straight away; the public setter still lets a
            // caller replace the list or set it to null.
            CapabilityList = new List<Capability>();
        }
        [JsonProperty("CapabilityList")]
        public List<Capability> CapabilityList { set; get; }
    }

    /// <summary>
    /// One key/value pair. Both halves are strings, so callers convert numbers and bools with
    /// ToString before storing them.
    /// </summary>
    public class Capability
    {
        public Capability()
        {
            Key = string.Empty;
            // bool.ToString gives "False", so an entry whose Value is never set reads as not
            // supported rather than null.
            Value = false.ToString();
        }

        /// <summary>
        /// Lower-case wire names "key" and "value", shared with Setting, differ from the PascalCase
        /// names used by the wrapper lists.
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Although the property is called Value, it is written to JSON under "ErrorCode"; for example,
    /// Value "1" gives {"ErrorCode":"1"}.
    /// </summary>
    public class CommonResponse : Serialization<CommonResponse>
    {
        [JsonProperty("ErrorCode")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Lazily built single instance holding every contract string, read through Get. There is no
    /// explicit constructor, so the implicit public one exists. An instance made with new directly
    /// keeps only the get-only initialized strings and leaves every private-set property null,
    /// because only Get's initializer assigns those.
    /// </summary>
    public sealed class SmartSenseContractConstants
    {
        /// <summary>
        /// Null until Get is first read; after that it holds the instance that every later read
        /// returns.
        /// </summary>
        private static SmartSenseContractConstants _contractConstants;
        
        /// <summary>
        /// Get-only auto-properties with initializers are set by the constructor itself, so they
        /// need no entry in Get's object initializer. ContractName is the outer key in
        /// RequestDispatcher.ContractHandlerMap.
        /// </summary>
        public string ContractName { get; } = "SystemManagement.SmartSense";
        public string ContractVersion { get; } = "2.0.0.0";
        
        public static SmartSenseContractConstants Get
        {
            get
            {
                // The first access builds the instance. Every later access skips this block and
                // returns the same object, so its values are fixed from that first call on.
                if (_contractConstants == null)
                {
                    // Private setters can be assigned here because the object initializer runs
                    // inside the class. The wire key is the assigned string, not the property
                    // name: szVideoPause is "Video", szAutoAdjustDistance is "AutoAdjust", and
                    // both szControlPanel and CommandNameOpenControlPanel hold "OpenControlPanel".
                    _contractConstants = new SmartSenseContractConstants
                    {
                        CommandNameGetSmartSenseSetting = "Get-SmartSenseSetting",
                        CommandNameSetSmartSenseSetting = "Set-SmartSenseSetting",
                        CommandNameGetNeverMode = "Get-NeverMode",
                        CommandNameOpenControlPanel = "OpenControlPanel",
                        CommandNameGetAutoKBDBacklight = "Get-AutoKBDBacklight",
                        CommandNameAutoKBDLightIM = "Get-AutoKBDLightIM",

                        szSmartSenseFeature = "SmartSenseFeature",
                        szIsSmartSenseEnabled = "IsSmartSenseEnabled",
                        szWalkingMode = "WalkingMode",
                        szBrowsingMode = "BrowsingMode",
                        szBrowsingModeTime = "BrowsingModeTime",
                        szFacedownMode = "FacedownMode",
                        szNeverMode = "NeverMode",
                        szHPD = "HPDSetting",
                        szHPDCapability = "HumanPresenceDetection",
                        szEllipticHPDSupported = "IsElipticHPDSupported",
                        szControlPanel = "OpenControlPanel",
                        szAutoKeyboardBacklightControl = "AutoKeyboardBacklightControl",
                        szAutoModeEnabled = "IsAutoModeEnabled",
                        szAutoModeOn = "IsAutoModeOn",

                        CommandNameGetICSetting = "Get-IntelligentCoolingSetting",
                        CommandNameSetICSetting = "Set-IntelligentCoolingSetting",
                        CommandNamePSCMonitor = "Monitor-PSCState",
                        String_MachineGen = "Gen",
                        szDYTCVersion = "DYTCVersion",
                        szIsITSSvcRunning = "ITSSvcRunning",
                        szIsPMDrvInstalled = "PMDrvInstalled",
                        szIsEMDrvInstalled = "EMDrvInstalled",

                        szMWS = "MWS",
                        szSTD = "STD",
                        szCQL = "CQL",
                        szTIO = "TIO",
                        szMYH = "MYH",
                        szSTP = "STD",
                        szCQH = "CQH",
                        szDCC = "DCC",
                        szSFN = "SFN",
                        szDMC = "DMC",
                        szFHP = "FHP",
                        szIFC = "IFC",
                        szMMC = "MMC",
                        szMSC = "MSC",
                        szPSC = "PSC",
                        szAMT = "AMT",
                        szAutomatic = "Auto",
                        szOptimized = "Optimized",
                        szCool = "Cool",
                        szPerformance = "Performance",
                        szTablet = "Tablet",
                        szTent = "Tent",
                        szLayflat = "Layflat",
                        szToast = "Toast",
                        szITSDescriptionType = "ITSDescriptionType",
                        szDGPUOFF = "dGPUOFF",

                        regPathSmartSensePlugin = @"SOFTWARE\Evritra\ImController\PluginData\ThinkSmartSensePlugin",

                        //HPDSettings------Start
                        CommandName_GetHPDSettings = "Get-HPDSettings",
                        CommandName_SetHPDSetting = "Set-HPDSetting",

                        CommandName_GetHPDAdvancedSettings = "Get-HPDAdvancedSettings",
                        CommandName_SetHPDAdvancedSetting = "Set-HPDAdvancedSetting",
                        CommandName_GetSystemDisplayOFFTime = "Get-SystemDisplayOFFTime",
                        CommandName_ResetHPDSettings = "Reset-HPDSettings",

                        szGlobal = "Global",
                        szApproach = "Approach",
                        szApproachDistance = "ApproachDistance",
                        szPresentLeave = "PresentLeave",
                        szLeaveWait = "LeaveWait",
                        szDisplayTimer = "DisplayTimer",
                        keyName_DisplayTimer_AC = "DisplayTimerAC",
                        keyName_DisplayTimer_DC = "DisplayTimerDC",
                        szFacialFeatureRegistered = "FacialFeatureRegistered",
                        szVideoPause = "Video",
                        szAutoAdjustDistance = "AutoAdjust",
                        szSite = "Site",
                        szCameraDetectAssistCapability = "CameraDetectCapability",
                        szCameraDetectAssist = "CameraDetect",
                        szLeaveDistance = "LeaveDistance",
                        szSensorType = "SensorType",
                        szSensorVersion = "SensorVersion",
                        szOverrideWindowsTimer = "OverrideWindowsTimer",
                        szAdvancedAttentionTrackingSetting = "AdvancedSetting",
                        szADWithExtDisp = "ADWithExtDisp",
                        szFaceSensing = "FaceSensing",
                        szLeaveWithExtDisp = "LeaveWithExtDisp",
                        szApproachWithExtDisp = "ApproachWithExtDisp",
                        szCameraAssist = "CameraAssist",
                        szEllipticHPDSetting = "EllipticSetting",
                        szLeave = "Leave",
                        szLeaveTimer = "LeaveTimer",
                        szAttentionTracking = "AttentionTracking",
                        szAttentionTrackingTimer = "AttentionTrackingTimer",
                        szAttentionTrackingAC = "AttentionTrackingAC",
                        szAttentionTrackingDim = "AttentionTrackingDim",

                        szRegPathEllipticService = @"SOFTWARE\Elliptic Labs\Virtual Lock Sensor",
                        //HPDSettings------end
                    };
                }
                return _contractConstants;
            }
        }

        /// <summary>
        /// These seven values come from initializers, not from Get. CommandGetCapabilities is the
        /// dispatcher key that reaches CommonCommand.CapabilityHandler.
        /// </summary>
        public string CommandGetCapabilities { get; } = "Get-Capability";
        public string DataTypeSmartSenseResult { get; } = "SmartSenseSettingsResponse";
        public string DataTypeSmartSenseRequest { get; } = "SmartSenseSettingsRequest";
        public string DataTypeCommonResponse { get; } = "CommonResponse";
        public string DataTypeCapabilityResponse { get; } = "CapabilityResponse";
        public string szVersion { get; } = "Version";
        /// <summary>
        /// Relative subkey path with no hive; the caller chooses the hive, and SetITSSetting opens
        /// it under HKEY_CURRENT_USER.
        /// </summary>
        public string registry_path_addin_data { get; } = @"SOFTWARE\Evritra\VantageService\AddinData\ThinkSmartSenseAddin";

        /// <summary>
        /// From here down, every property has a private setter and gets its value only in Get's
        /// initializer.
        /// </summary>
        public string CommandNameGetSmartSenseSetting { get; private set; }
        public string CommandNameSetSmartSenseSetting { get; private set; }
        public string CommandNameGetNeverMode { get; private set; }
        public string CommandNameOpenControlPanel { get; private set; }
        public string CommandNameGetAutoKBDBacklight { get; private set; }
        public string CommandNameAutoKBDLightIM { get; private set; }

        /// <summary>
        /// The sz-prefixed values serve as keys in Capability and Setting entries.
        /// szSmartSenseFeature, szAutoKeyboardBacklightControl and szHPDCapability name the first
        /// three entries of the capability reply.
        /// </summary>
        public string szSmartSenseFeature { get; private set; }
        public string szIsSmartSenseEnabled { get; private set; }
        public string szWalkingMode { get; private set; }
        public string szFacedownMode { get; private set; }
        public string szNeverMode { get; private set; }
        public string szHPD { get; private set; }//Human Presence Detection
        public string szHPDCapability { get; private set; }
        public string szEllipticHPDSupported { get; private set; }
        public string szEllipticHPDSetting { get; private set; }
        public string szControlPanel { get; private set; }
        public string szBrowsingMode { get; private set; }
        public string szBrowsingModeTime { get; private set; }
        public string szAutoKeyboardBacklightControl { get; private set; }
        public string szAutoModeEnabled { get; private set; }
        public string szAutoModeOn { get; private set; }
        
        public string CommandNameGetICSetting { get; private set; }
        public string CommandNameSetICSetting { get; private set; }
        public string CommandNamePSCMonitor { get; private set; }
        /// <summary>
        /// Key "Gen"; in the capability reply its value is the agent's integer machine generation
        /// as decimal text.
        /// </summary>
        public string String_MachineGen { get; private set; }
        /// <summary>
        /// Its reported value also gates the dependent capabilities, which need a version of 4 or
        /// more.
        /// </summary>
        public string szDYTCVersion { get; private set; }
        public string szIsITSSvcRunning { get; private set; }
        /// <summary>
        /// The PM and EM driver keys are reported side by side; the EM driver is probed only when
        /// the PM driver is absent.
        /// </summary>
        public string szIsPMDrvInstalled { get; private set; }
        public string szIsEMDrvInstalled { get; private set; }

        public string szSTD { get; private set; }//STD Toggle Single-Purpose User Interface for GEN 3 and above platform. (Switches between Standard and Custom mode).
        public string szCQL { get; private set; }//CQL Toggle Single-Purpose User Interface for GEN 3 and above platform. (Switches between Custom switchable off and on).
        public string szTIO { get; private set; }// TIO Toggle Single-Purpose User Interface for GEN 3 and above platform. (Switches between CQL on and Auto TIO on).
        public string szMYH { get; private set; }// M/Y/H Toggle Single-Purpose User Interface for GEN 3 and above platform. Retained for backwards compatibility. (Switches between Custom switchable off, Custom switchable on, and Auto TIO).
        public string szSTP { get; private set; }// STD Presence Standard mode for GEN 2.5 and Pre-GEN3 platform.
        public string szCQH { get; private set; }// CQH Presence Custom Presence + High for GEN 2.5 and Pre-GEN3 platforms.
        public string szDCC { get; private set; }// DCC Presence Custom Presence + Custom for GEN 2.5 and Pre-GEN3 platforms.
        public string szSFN { get; private set; }// SFN Presence Special Fan Noise (Very Very Quiet) for GEN 2.5 and Pre-GEN3 platforms.
        public string szDMC { get; private set; }// DMC Presence Disable Custom (Custom Presence + Max) for GEN 2.5 and Pre-GEN3 platforms.
        public string szFHP { get; private set; }// FHP Presence Auto TIO for GEN 3 and above platforms.
        public string szIFC { get; private set; }// IFC Presence Auto TIO for GEN 3 and above platforms.
        /// <summary>
        /// Never sent alone in the capability reply. It is concatenated with szCool, szOptimized or
        /// szPerformance to give "MMCCool", "MMCOptimized" and "MMCPerformance".
        /// </summary>
        public string szMMC { get; private set; }// MMC Presence Max Mode Control for GEN 3 and above platforms.
        public string szMSC { get; private set; }// MSC Presence Max Speed Check.
        public string szPSC { get; private set; }// PSC Presence Power State Change for GEN 3 and above platforms.
        public string szAMT { get; private set; }
        public string szMWS { get; private set; }
        public string szAutomatic { get; private set; }// Automatic Return Contract Mode as Automatic.
        public string szOptimized { get; private set; }// Optimized Return Contract Mode as Optimized.
        /// <summary>
        /// SetITSSetting.SetMMCSetting compares its argument to szCool, szOptimized and
        /// szPerformance with ==. Only these exact, case-sensitive strings select a mode.
        /// </summary>
        public string szCool { get; private set; }// Cool Return Contract Mode as Cool.
        public string szPerformance { get; private set; }// Performance Return Contract Mode as Performance.
        public string szTablet { get; private set; }// PSC	Return Contract Mode as Tablet.
        public string szTent { get; private set; }//	PSC	Return Contract Mode as Tent.
        public string szLayflat { get; private set; }//	PSC	Return Contract Mode as Layflat.
        public string szToast { get; private set; }
        public string szITSDescriptionType { get; private set; }
        /// <summary>
        /// Verbatim relative path; like registry_path_addin_data it carries no hive, which is
        /// chosen wherever it is opened.
        /// </summary>
        public string regPathSmartSensePlugin { get; private set; }
        /// <summary>
        /// Capability key with mixed case, "dGPUOFF"; anything matching on it must keep that exact
        /// casing.
        /// </summary>
        public string szDGPUOFF { get; private set; }

        //HPDSettings------Start
        public string CommandName_GetHPDSettings { get; private set; }
        /// <summary>
        /// Get- and Set-HPDSetting(s), the two advanced commands and the reset command are keys in
        /// RequestDispatcher's map, each routed to its own HPDCommand handler.
        /// </summary>
        public string CommandName_SetHPDSetting { get; private set; }
        public string CommandName_GetHPDAdvancedSettings { get; private set; }
        public string CommandName_SetHPDAdvancedSetting { get; private set; }
        public string CommandName_GetSystemDisplayOFFTime { get; private set; }
        public string CommandName_ResetHPDSettings { get; private set; }


        /// <summary>
        /// Only the assigned strings matter to code that compares against them. Renaming a property
        /// keeps the wire value; changing a string does not.
        /// </summary>
        public string szGlobal { get; private set; }
        public string szApproach { get; private set; }
        public string szApproachDistance { get; private set; }
        public string szPresentLeave { get; private set; }
        public string szLeaveWait { get; private set; }
        public string szDisplayTimer { get; private set; }
        public string keyName_DisplayTimer_AC { get; private set; }
        public string keyName_DisplayTimer_DC { get; private set; }
        public string szFacialFeatureRegistered { get; private set; }
        public string szVideoPause { get; private set; }
        public string szAutoAdjustDistance { get; private set; }
        public string szSite { get; private set; }
        public string szCameraDetectAssistCapability { get; private set; }
        public string szCameraDetectAssist { get; private set; }
        public string szLeaveDistance { get; private set; }
        public string szSensorType { get; private set; }
        public string szSensorVersion { get; private set; }
        public string szOverrideWindowsTimer { get; private set; }
        public string szAdvancedAttentionTrackingSetting { get; private set; }
        public string szADWithExtDisp { get; private set; }
        public string szFaceSensing { get; private set; }
        public string szLeaveWithExtDisp { get; private set; }
        public string szApproachWithExtDisp { get; private set; }
        public string szCameraAssist { get; private set; }
        public string szLeave { get; private set; }
        public string szLeaveTimer { get; private set; }
        public string szAttentionTracking { get; private set; }
        public string szAttentionTrackingTimer { get; private set; }
        public string szAttentionTrackingAC { get; private set; }
        public string szAttentionTrackingDim { get; private set; }
        /// <summary>
        /// Verbatim string, so the backslash and the space in the path are kept exactly as written.
        /// </summary>
        public string szRegPathEllipticService { get; private set; }
        //HPDSettings------end
    }

    /// <summary>
    /// The request is nested two levels deep:
    /// {"SettingList":[{"Setting":[{"key":"...","value":"..."}]}]}, that is, a list of groups, each
    /// holding its own list of Setting pairs.
    /// </summary>
    public class SmartSenseSettingsRequest : Serialization<SmartSenseSettingsRequest>
    {
        private List<SettingList> itemsField;

        public SmartSenseSettingsRequest()
        {
            // Starts with an empty list, so a request built in code can be filled without a null
            // check.
            itemsField = new List<SettingList>();
        }

        [JsonProperty("SettingList")]
        public List<SettingList> SettingList
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }
    }

    /// <summary>
    /// One group inside SmartSenseSettingsRequest. Its class name equals the request's property
    /// name, but in JSON the group's own list sits under "Setting".
    /// </summary>
    public class SettingList
    {
        public SettingList()
        {
            settingField = new List<Setting>();
        }

        private List<Setting> settingField;

        [JsonProperty("Setting")]
        public List<Setting> Setting
        {
            get { return this.settingField; }
            set { this.settingField = value; }
        }
    }

    /// <summary>
    /// Has no constructor, so Key and Value stay null until assigned, unlike Capability, whose
    /// defaults are "" and "False".
    /// </summary>
    public class Setting
    {
        private string keyField;
        private string valueField;

        [JsonProperty("key")]
        public string Key
        {
            get
            {
                return this.keyField;
            }
            set
            {
                this.keyField = value;
            }
        }

        [JsonProperty("value")]
        public string Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }
    }

    /// <summary>
    /// Uses the same "SettingList" name as the request but holds a flat list of Setting pairs with
    /// no grouping level: {"SettingList":[{"key":"...","value":"..."}]}.
    /// </summary>
    public class SmartSenseSettingsResponse : Serialization<SmartSenseSettingsResponse>
    {
        public SmartSenseSettingsResponse()
        {
            this.SettingList = new List<Setting>();
        }

        [JsonProperty("SettingList")]
        public List<Setting> SettingList { set; get; }
    }
}
