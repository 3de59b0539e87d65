/*
 * Keeps one shared copy of a camera's live video-effect settings and device status, and moves them
 * to and from a service through an injected ILvfRpcClient. Each device call opens a terminal
 * handle with RpcClientInitialize, fills one of two reused payload objects, makes a single
 * request, copies the results into plain properties and closes the handle. Any nonzero return code
 * goes through NotifyIfAnyError, which logs it and raises OnServiceErrorOccurred. A one-second
 * timer, wired in the constructor, can poll GetLvfConfiguration and raise the state-change events.
 * The JSON calls (InitAppFeature, GetEffectsScope, GetLLESupported) send an "init" command string
 * and parse the reply.
 */
using System;
using System.Threading;
using System.Text;
using ObmeRio.Consts;
using ObmeRio.Repositories;
using ObmeRio.Models;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using ObmeRio.Interfaces;
using ObmeRio.Service;
using System.Timers;

namespace ObmeRio.RpcClient
{
    public class LvfPropertyAPI
    {
        /// <summary>
        /// Codes returned by the RPC service or set by this class, logged by name in
        /// NotifyIfAnyError. GetLvfConfiguration assigns raw 1, 2 and 3, which fall on
        /// LVFNotSupported, UpdateDriver and NTServiceSupport in this enum.
        /// </summary>
        public enum ErrorMessages
        {
            Success = 0,
            LVFNotSupported = 1,
            UpdateDriver = 2,
            NTServiceSupport = 3,
            LVFParameters = 4,
            BatteryNotAdequate = 5,
            FailedBrightness = 6,
            FailedContrast = 7,
            FailedSharpness = 8,
            FailedNoiseReduction = 9,
            Failed_Configure_SplitDisplay = 10,
            PostProcessing = 11,
            PPDisabled = 12,
            Denied_Camera_Access = 13,
            Another_app_Camera_Access = 14,
            CameraDisabled = 15,
            /// <summary>
            /// Service-side failure codes, well outside the 0 to 15 range of the feature-specific
            /// codes.
            /// </summary>
            ERR_UNEXPECTED_ERROR = 15000,
            ERR_PROCESS_FAILED = 15001,
            Unknown = -1
        }

        /// <summary>
        /// GUID strings used as top-level keys in the JSON object that InitAppFeature returns.
        /// GetEffectsScope reads value ranges under the first, and GetLLESupported only tests
        /// whether the second is present.
        /// </summary>
        public const string FeatureId_VideoEnhance = "{DC7F3C07-7278-E11A-0C66-9DC0538A0F33}";
        public const string FeatureId_EffectSwitcher = "{CF03E4B3-CB8F-4049-8B9C-C1CDA2D7E1F5}";

        /// <summary>
        /// Polls GetLvfConfiguration through _TimerDMFTListening_Elapsed. The constructor sets the
        /// interval and the handler but does not start it.
        /// </summary>
        public System.Timers.Timer _TimerDMFTListening;

        /// <summary>
        /// Must be assigned before any device or JSON call. Every method below dereferences it
        /// first, and a null here surfaces as an exception that the methods rethrow.
        /// </summary>
        public ILvfRpcClient RPCClient { get; set; }

        /// <summary>
        /// Created eagerly when the type is first used. With the constructor private, Instance() is
        /// the only way to reach the object.
        /// </summary>
        private static LvfPropertyAPI instance = new LvfPropertyAPI();
        private static readonly Mutex _mutex = new Mutex();
        public static LvfPropertyAPI Instance()
        {
            return instance;
        }

        /// <summary>
        /// Shared by SetDeviceProperty and GetDeviceProperty. Each method overwrites every field
        /// before its request, so one call's values do not carry into the other.
        /// </summary>
        LVFCTRL_POSTPROCESSING_RPCPAYLOAD objRPCLVF = new LVFCTRL_POSTPROCESSING_RPCPAYLOAD();

        /// <summary>
        /// Request and response buffer for GetLvfConfiguration, refilled with fixed reserved values
        /// and zeroed fields on each call.
        /// </summary>
        LVF_CONFIGURATION_PAYLOAD objlvfConfig = new LVF_CONFIGURATION_PAYLOAD();

        private LvfPropertyAPI()
        {
            // Interval is 1000 ms. System.Timers.Timer raises Elapsed on a thread-pool thread, so
            // polled events fire off the caller's thread.
            _TimerDMFTListening = new System.Timers.Timer(1000);
            _TimerDMFTListening.Elapsed += _TimerDMFTListening_Elapsed;


        }

        /// <summary>
        /// Runs one configuration poll. Its return code is dropped, because failures have already
        /// been raised through OnServiceErrorOccurred. Exceptions rethrown by GetLvfConfiguration
        /// are only logged here.
        /// </summary>
        public void _TimerDMFTListening_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                GetLvfConfiguration();
            }
            catch(Exception ex)
            {
                LogUtil.Logger.Debug("_TimerDMFTListening_Elapsed:" + ex.Message);
            }
            return;
        }
        /// <summary>
        /// This property and the effect properties that follow only store values. Nothing reaches
        /// the device until SetDeviceProperty copies them into objRPCLVF, and GetDeviceProperty
        /// overwrites them with what the device reports.
        /// </summary>
        private uint _LvfCurrentFuncMode;
        public uint lvfCurrentFuncMode
        {
            get { return _LvfCurrentFuncMode; }
            set { _LvfCurrentFuncMode = value; }
        }

        private uint _LvfYTnr = 0;
        public uint lvfYTnr
        {
            get { return _LvfYTnr; }
            set { _LvfYTnr = value; }
        }
        private uint _brightness;
        public uint brightness
        {
            get { return _brightness; }
            set { _brightness = value; }
        }

        /// <summary>
        /// Filled by GetDeviceProperty. SetDeviceProperty sends a fixed profile id of 1 and does
        /// not read this value.
        /// </summary>
        private int _poProfileId;
        public int POProfileId
        {
            get { return _poProfileId; }
            set { _poProfileId = value; }
        }

        private int _noiseReductionY = 0;
        public int noiseReductionY
        {
            get { return _noiseReductionY; }
            set { _noiseReductionY = value; }
        }

        private int _noiseReductionCC = 0;
        public int noiseReductionCC
        {
            get { return _noiseReductionCC; }
            set { _noiseReductionCC = value; }
        }

        private int _sharpness;
        public int sharpness
        {
            get { return _sharpness; }
            set { _sharpness = value; }
        }

        private int _saturation;
        public int saturation
        {
            get { return _saturation; }
            set { _saturation = value; }
        }

        private int _contrast;
        public int contrast
        {
            get { return _contrast; }
            set { _contrast = value; }
        }

        /// <summary>
        /// Values from 0 to 100 inclusive count as split display on, according to
        /// IsDiaplaySplitEnabled.
        /// </summary>
        private int _displaySplit = 0;
        public int displaySplit
        {
            get { return _displaySplit; }
            set { _displaySplit = value; }
        }

        private uint _lvfMode;
        public uint lvfMode
        {
            get { return _lvfMode; }
            set { _lvfMode = value; }
        }

        /// <summary>
        /// String form of lvfMode, refreshed whenever SetDeviceProperty or GetDeviceProperty
        /// handles lvfMode.
        /// </summary>
        private string _myLVFMode;
        public string myLVFMode
        {
            get { return _myLVFMode; }
            set { _myLVFMode = value; }
        }

        /// <summary>
        /// Last state seen by GetLvfConfiguration. A device value that differs from this one raises
        /// OnLVFCurrentStateChanged.
        /// </summary>
        private bool _LvfCurrentState;
        public bool lvfCurrentState
        {
            get { return _LvfCurrentState; }
            set { _LvfCurrentState = value; }
        }

        /// <summary>
        /// Together with lvfIsDeviceSupported, this flag decides LvfIsSupported and the 1 or 2
        /// codes raised in GetLvfConfiguration.
        /// </summary>
        private bool _lvfIsCameraSupported;
        public bool lvfIsCameraSupported
        {
            get { return _lvfIsCameraSupported; }
            set { _lvfIsCameraSupported = value; }
        }

        private bool _lvfIsDeviceSupported;
        public bool lvfIsDeviceSupported
        {
            get { return _lvfIsDeviceSupported; }
            set { _lvfIsDeviceSupported = value; }
        }

        /// <summary>
        /// This and the next two properties are refreshed by GetLvfConfiguration. A change in any
        /// of them only marks configChanged, which leads to a log entry.
        /// </summary>
        private uint _powerModeStatus;
        public uint PowerModeStatus
        {
            get { return _powerModeStatus; }
            set { _powerModeStatus = value; }
        }

        private uint _poFuncMode;
        public uint POFuncMode
        {
            get { return _poFuncMode; }
            set { _poFuncMode = value; }
        }

        private uint _batteryPercentage;
        public uint BatteryPercentage
        {
            get { return _batteryPercentage; }
            set { _batteryPercentage = value; }
        }

        /// <summary>
        /// Invoked synchronously by NotifyIfAnyError on the thread making the RPC call. During
        /// polling that is the timer thread.
        /// </summary>
        public event ServiceErrorOccurred OnServiceErrorOccurred;
        public delegate void ServiceErrorOccurred(Int64 errorCode);

        /// <summary>
        /// Raised inside GetLvfConfiguration before lvfCurrentState is updated. A handler that
        /// reads lvfCurrentState still sees the old value.
        /// </summary>
        public event LVFCurrentStateChanged OnLVFCurrentStateChanged;
        public delegate void LVFCurrentStateChanged(bool isWorking);

        /// <summary>
        /// Raised through ThreadPool.QueueUserWorkItem, so it can run after GetDeviceProperty has
        /// already returned.
        /// </summary>
        public event LvfDisplaySplitStateChanged OnLvfDisplaySplitStateChanged;
        public delegate void LvfDisplaySplitStateChanged(bool isEnabled);

        //Property bags: effect-value range
        private int _lightScopeMin;
        /// <summary>
        /// Written directly through out parameters in GetEffectsScope. Brightness sets the light
        /// range, Contrast the intensity range and Saturation the color range.
        /// </summary>
        private int _lightScopeMax;

        private int _intensityScopeMin;
        private int _intensityScopeMax;

        private int _colorScopeMin;
        private int _colorScopeMax;
        public int lightScopeMin
        {
            get { return _lightScopeMin; }
            set { _lightScopeMin = value; }
        }

        public int lightScopeMax
        {
            get { return _lightScopeMax; }
            set { _lightScopeMax = value; }
        }

        public int intensityScopeMin
        {
            get { return _intensityScopeMin; }
            set { _intensityScopeMin = value; }
        }

        public int intensityScopeMax
        {
            get { return _intensityScopeMax; }
            set { _intensityScopeMax = value; }
        }

        public int colorScopeMin
        {
            get { return _colorScopeMin; }
            set { _colorScopeMin = value; }
        }

        public int colorScopeMax
        {
            get { return _colorScopeMax; }
            set { _colorScopeMax = value; }
        }

        //feature switcher -- video enhance & iGlance
        private bool _isLLESupported;


        /// <summary>
        /// Set only by GetLLESupported. It is reset to false at the start of each call.
        /// </summary>
        public bool IsLLESupported
        {
            get { return _isLLESupported; }
            set { _isLLESupported = value; }
        }

        /// <summary>
        /// Collects changes across every field during one GetLvfConfiguration pass. It is cleared
        /// after the change log is written, so unchanged polls write nothing.
        /// </summary>
        private bool configChanged;///GetLvfConfiguration
        /// <summary>
        /// Starts at -10, outside 0 to 100, so the first GetDeviceProperty treats the previous
        /// split as off. A first reading of 50 therefore raises the split event with true, while a
        /// first reading of -1 does not.
        /// </summary>
        private int _TempPrevSplit = -10;//GetLvfConfiguration
        /// <summary>
        /// Inclusive range check: 0 and 100 give true, while -1 and 101 give false.
        /// </summary>
        public bool IsDiaplaySplitEnabled(int splitValue)
        {
            bool ret = false;
            if(splitValue>=0 && splitValue <= 100)//0~100
            {
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Returns true for any nonzero code after logging the caller and the code's ErrorMessages
        /// name and raising OnServiceErrorOccurred. Callers branch on the result, so zero alone
        /// means success.
        /// </summary>
        public bool NotifyIfAnyError(Int64 errCode,string callername)
        {
            if (errCode != 0)
            {
                LogUtil.Logger.Debug(string.Format("Caller={0},DMFTErrcode({1})--\"{2}\"", callername, errCode, Enum.GetName(typeof(ErrorMessages), errCode)));
                OnServiceErrorOccurred?.Invoke(errCode);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Pushes the stored effect properties to the device. It returns -1 when initialization
        /// fails, when GetSupported is false (no request is sent), or when the request reports an
        /// error, and otherwise returns the request's own code. The handle is closed whether or not
        /// the request was sent.
        /// </summary>
        public Int64 SetDeviceProperty()
        {
            Int64 callResult = -1;
            try
            {
                IntPtr hTerminal = IntPtr.Zero;
                // hTerminal receives the handle that the request and the closing call use. A
                // failed initialization returns before any close.
                var ret = RPCClient.RpcClientInitialize(out hTerminal);
                if (NotifyIfAnyError(ret, "SetDeviceProperty_RpcInit"))
                {
                    callResult = -1;
                    return callResult;
                }
                if (RPCClient.GetSupported() == true)
                {
                    objRPCLVF.reserved1 = 0;
                    objRPCLVF.reserved2 = 0;
                    objRPCLVF.reserved3 = 0;
                    objRPCLVF.reserved4 = 0;
                    objRPCLVF.LvfCurrentFuncMode = lvfCurrentFuncMode;
                    objRPCLVF.LvfYTnr = lvfYTnr;

                    objRPCLVF.LvfBrightness = brightness;
                    // The profile id is always sent as 1, whatever POProfileId holds.
                    objRPCLVF.lvfPOProfileId = 1;
                    objRPCLVF.LvfNoiseReductionCC = noiseReductionCC;
                    objRPCLVF.LvfNoiseReductionY = noiseReductionY;
                    objRPCLVF.LvfSharpness = sharpness;
                    objRPCLVF.LvfSaturation = saturation;
                    objRPCLVF.LvfContrast = contrast;
                    objRPCLVF.LvfDisplaySplit = displaySplit;
                    objRPCLVF.LvfMode = lvfMode;
                    // Kept in step with lvfMode so both forms describe the mode just sent.
                    myLVFMode = lvfMode.ToString();

                    callResult = RPCClient.SetDevicePropertyByDeviceIDRequest(hTerminal, objRPCLVF);
                    // A nonzero request code is raised as an error, then replaced with -1 so
                    // callers see one failure value.
                    if (NotifyIfAnyError(callResult, "SetDevicePropery_SetDevicePropertyByDeviceIDRequest"))
                    {
                        callResult = -1;
                    }
                    LogUtil.Logger.Debug(string.Format("SetDeviceProperty:retCode({0})\n", callResult)+
                        string.Format("brightness={0}\n", this.brightness)+
                        string.Format("contrast={0}\n", this.contrast)+
                        string.Format("displaySplit={0}\n", this.displaySplit)+
                        string.Format("sharpness={0},saturation={1}", this.sharpness, this.saturation));


                }
                //Close IGlanceRPCManager
                RPCClient.RpcClientClose(hTerminal);
            }
            catch (Exception ex)
            {
                callResult = -1;
                throw ex;
            }

            return callResult;
        }

        /*
        * CameraProperty class
        */
        public Int64 GetDeviceProperty()
        {
            // Reads the device's current effect settings into the properties and tracks on/off
            // changes of split display. The read happens only after the battery check call returns
            // zero. It returns that call's code, the read's code, or -1 when initialization fails,
            // and the handle is closed at the end.
            Int64 callResult = -1;

            try
            {
                IntPtr hTerminal = IntPtr.Zero;

                if (RPCClient.GetSupported() != true)
                {
                    callResult = -1;
                }
                var ret = RPCClient.RpcClientInitialize(out hTerminal);
                if (NotifyIfAnyError(ret, "GetDeviceProperty_RpcInit"))
                {
                    LogUtil.Logger.Debug("RPCClient.RpcClientInitialize failed");
                    callResult = -1;
                    return callResult;
                }

                var isAdequateBatteryLevel = false;
                if (RPCClient.GetSupported() == true)
                {
                    // Only this call's return code decides whether the property read goes ahead.
                    callResult = RPCClient.IsAdequateBaterryLevelForLvfRequest(hTerminal, out isAdequateBatteryLevel);
                    if (!NotifyIfAnyError(callResult, "GetDeviceProperty_IsAdequateBaterryLevelForLvfRequest"))
                    {
                        //Call IGlanceRPCManager's GetDevicePropertyByDeviceIDRequest
                        objRPCLVF.reserved1 = 8;
                        // Reserved fields get fixed values and all data fields are zeroed, so the
                        // payload no longer carries values from the last SetDeviceProperty.
                        objRPCLVF.reserved2 = 9;
                        objRPCLVF.reserved3 = 10;
                        objRPCLVF.reserved4 = 11;
                        objRPCLVF.LvfCurrentFuncMode = 0;
                        objRPCLVF.LvfYTnr = 0;

                        objRPCLVF.LvfBrightness = 0;
                        objRPCLVF.lvfPOProfileId = 0;
                        objRPCLVF.LvfNoiseReductionY = 0;
                        objRPCLVF.LvfNoiseReductionCC = 0;
                        objRPCLVF.LvfSharpness = 0;
                        objRPCLVF.LvfSaturation = 0;
                        objRPCLVF.LvfContrast = 0;
                        objRPCLVF.LvfDisplaySplit = 0;
                        objRPCLVF.LvfMode = 0;

                        // Results are read back from objRPCLVF itself, so this call writes the
                        // device's values into that object.
                        callResult = RPCClient.GetDevicePropertyByDeviceIDRequest(hTerminal, objRPCLVF);
                        // Logged before the return code is checked, so after a failed read this
                        // shows whatever the payload held.
                        LogUtil.Logger.Debug(string.Format("Current split value by GetDevProtery call={0}", objRPCLVF.LvfDisplaySplit));

                        if (!NotifyIfAnyError(callResult, "GetDeviceProperty_GetdevByDevidRequest"))
                        {
                            //Update the current datas
                            lvfCurrentFuncMode = objRPCLVF.LvfCurrentFuncMode;
                            // Copied back only on a zero return code. After a failed read the
                            // properties keep their earlier values.
                            lvfYTnr = objRPCLVF.LvfYTnr;

                            brightness = objRPCLVF.LvfBrightness;
                            sharpness = objRPCLVF.LvfSharpness;
                            saturation = objRPCLVF.LvfSaturation;
                            POProfileId = objRPCLVF.lvfPOProfileId;
                            noiseReductionCC = objRPCLVF.LvfNoiseReductionCC;
                            noiseReductionY = objRPCLVF.LvfNoiseReductionY;
                            contrast = objRPCLVF.LvfContrast;

                            //Deal with disp-split value change
                            bool prevSplitEnabled = IsDiaplaySplitEnabled(_TempPrevSplit);
                            // Both states are computed before _TempPrevSplit is refreshed, so the
                            // comparison uses the value from the previous call.
                            bool currentSplitEnabled = IsDiaplaySplitEnabled(objRPCLVF.LvfDisplaySplit);
                            if ((_TempPrevSplit != objRPCLVF.LvfDisplaySplit))
                            {
                                LogUtil.Logger.Debug(string.Format("GetDevProperty:Split changed({0}-> {1})",
                                    _TempPrevSplit, objRPCLVF.LvfDisplaySplit));
                            }

                            //Save the value
                            displaySplit = objRPCLVF.LvfDisplaySplit;
                            // Refreshed on every successful read, so each call compares against
                            // the last value read.
                            _TempPrevSplit = objRPCLVF.LvfDisplaySplit; //refresh split value

                            // The event fires only when the split turns on or off. A change from
                            // 30 to 70 is logged without an event, while a change from 70 to 101
                            // raises it with false.
                            if (currentSplitEnabled != prevSplitEnabled)
                            {
                                LogUtil.Logger.Debug("currentSplitEnabled != prevSplitEnabled callback");
                                ThreadPool.QueueUserWorkItem((state) =>
                                {
                                    OnLvfDisplaySplitStateChanged?.Invoke(currentSplitEnabled);
                                });
                            }
                            //Update the last status
                            lvfMode = objRPCLVF.LvfMode;
                            // lvfMode and its string copy are refreshed together, as in
                            // SetDeviceProperty.
                            myLVFMode = lvfMode.ToString();
                            LogUtil.Logger.Debug("GetDeviceProperty:\n"+
                                string.Format("brightness={0}\n", brightness) +
                                string.Format("contrast={0}\n", contrast) +
                                string.Format("displaySplit={0}\n", displaySplit) +
                                string.Format("sharpness={0},saturation={1},lvfCurrentFuncMode={2},lvfmode={3}",
                                              sharpness, saturation, lvfCurrentFuncMode.ToString("x"), lvfMode)); 

                            LogUtil.Logger.Debug($"lvfCurrentFuncMode={lvfCurrentFuncMode}");
                        }
                    }
                }
                //Close IGlanceRPCManager
                RPCClient.RpcClientClose(hTerminal);
            }
            catch (Exception ex)
            {
                callResult = -1;
                throw ex;
            }

            return callResult;
        }

        /// <summary>
        /// GetLvfConfiguration setting
        /// </summary>
        /// <returns></returns>
        public Int64 GetLvfConfiguration()
        {
            // Polls the device's status and support flags and mirrors them into properties. When
            // GetSupported is false, code 3 is raised and returned unless initialization fails.
            // When the request succeeds, the flags decide the result: device unsupported gives 1
            // (even if the camera is unsupported too), a camera-only failure gives 2, and both
            // supported leaves the request's code of 0. These codes are raised again on every poll
            // for as long as the condition lasts.
            Int64 callResult = -1;

            try
            {
                IntPtr hTerminal = IntPtr.Zero;

                if (RPCClient.GetSupported() != true)
                {
                    callResult = 3;
                    NotifyIfAnyError(callResult, "GetLvfConfiguration_!isSupported.Value");
                }
                // An initialization failure returns -1 without raising OnServiceErrorOccurred,
                // unlike the other methods.
                if (RPCClient.RpcClientInitialize(out hTerminal) != 0)
                {
                    LogUtil.Logger.Debug("GetLvfConfiguration: RpcClientInitialize failed!");
                    callResult = -1;
                    return callResult;
                }
                if (RPCClient.GetSupported() == true)
                {
                    //Call IGlanceRPCManager's GetLvfConfigurationRequest
                    objlvfConfig.reserved1 = 8;
                    // Reserved fields get fixed values, and the output fields are cleared before
                    // the request fills them.
                    objlvfConfig.reserved2 = 9;
                    objlvfConfig.reserved3 = 10;
                    objlvfConfig.reserved4 = 11;
                    objlvfConfig.reserved5 = 12;
                    objlvfConfig.reserved6 = 13;
                    objlvfConfig.reserved7 = 14;
                    objlvfConfig.reserved8 = 15;
                    objlvfConfig.reserved9 = 16;
                    objlvfConfig.LvfCurrentState = 0;
                    objlvfConfig.LvfPOFuncMode = 0;
                    objlvfConfig.LvfBatteryPercentage = 0;
                    objlvfConfig.LvfPowerModeStatus = 0;
                    objlvfConfig.LvfIsDeviceSupported = false;
                    objlvfConfig.LvfIsCameraSupported = false;

                    callResult = RPCClient.GetLvfConfigurationRequest(hTerminal, objlvfConfig);
                    if (!NotifyIfAnyError(callResult, "GetLvfConfiguration_GetLvfCfgRequest"))
                    {
                        // Convert.ToBoolean treats any nonzero state as true, so states 1 and 2
                        // both count as on.
                        var isCurrentStateChanged = Convert.ToBoolean(objlvfConfig.LvfCurrentState) != lvfCurrentState;
                        if (isCurrentStateChanged)
                        {
                            // The event carries the new state, and the stored state is updated
                            // only after handlers return.
                            OnLVFCurrentStateChanged?.Invoke(Convert.ToBoolean(objlvfConfig.LvfCurrentState));
                            configChanged = true;
                            lvfCurrentState = Convert.ToBoolean(objlvfConfig.LvfCurrentState);
                        }

                        if (lvfIsCameraSupported != objlvfConfig.LvfIsCameraSupported)
                        {
                            lvfIsCameraSupported = objlvfConfig.LvfIsCameraSupported;
                            configChanged = true;
                        }

                        if (lvfIsDeviceSupported != objlvfConfig.LvfIsDeviceSupported)
                        {
                            configChanged = true;
                            lvfIsDeviceSupported = objlvfConfig.LvfIsDeviceSupported;
                        }

                        if (objlvfConfig.LvfPowerModeStatus != PowerModeStatus)
                        {
                            configChanged = true;
                            PowerModeStatus = objlvfConfig.LvfPowerModeStatus;
                        }

                        if (POFuncMode != objlvfConfig.LvfPOFuncMode)
                        {
                            configChanged = true;
                            POFuncMode = objlvfConfig.LvfPOFuncMode;
                        }

                        if (BatteryPercentage != objlvfConfig.LvfBatteryPercentage)
                        {
                            configChanged = true;
                            BatteryPercentage = objlvfConfig.LvfBatteryPercentage;
                        }
                        if (lvfIsCameraSupported && lvfIsDeviceSupported)
                        {
                            // Set only on a successful request, so LvfIsSupported stays at its
                            // previous value when the request fails.
                            LvfIsSupported = true;
                        }
                        else
                        {
                            if (!lvfIsDeviceSupported)
                            {
                                LvfIsSupported = false;
                                callResult = 1;
                                NotifyIfAnyError(callResult, "GetLvfConfiguration_!lvfIsDeviceSupported");
                            }
                            else if (!lvfIsCameraSupported)
                            {
                                LvfIsSupported = false;
                                callResult = 2;
                                NotifyIfAnyError(callResult, "GetLvfConfigureation!lvfIsCameraSupported");
                            }
                        }

                        if (configChanged)
                        {
                            LogUtil.Logger.Debug("GetLvfConfiguration:\n"+
                                string.Format("objlvfConfig.LvfCurrentState={0}\n", objlvfConfig.LvfCurrentState)+
                                string.Format("LvfCurrentState={0}\n", lvfCurrentState)+
                                string.Format("PowerModeStatus={0}\n", PowerModeStatus)+
                                string.Format("POFuncMode="+POFuncMode.ToString("X4")+"\n")+//hex
                                string.Format("BatteryPercentage={0},lvfIsCameraSupported={1},lvfIsDeviceSupported={2}",
                                              BatteryPercentage,lvfIsCameraSupported, lvfIsDeviceSupported)
                                );
                            configChanged = false;
                        }
                    }
                }
                //Close IGlanceRPCManager
                RPCClient.RpcClientClose(hTerminal);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return callResult;
        }

        /// <summary>
        /// Sends a text command directly through LvfMakeRequest, with no terminal handle. When
        /// GetSupported is false or the command is null or empty, it returns -1 without calling the
        /// client or logging. size is passed by value, so any length LvfMakeRequest writes back is
        /// not seen by callers.
        /// </summary>
        public Int64 GetStatusFromRpcServer(string strCommandString, ref StringBuilder strBRet,int size)
        {
            Int64 callResult = -1;

            try
            {
                //If don't supported or command length is 0, don't get result from IGlanceRPCManager and don't log debug information
                if (RPCClient.GetSupported() == true && strCommandString?.Length > 0)
                {
                    // The length is counted in .NET chars, not bytes.
                    var nchCmdLen = strCommandString.Length;

                    callResult = RPCClient.LvfMakeRequest(strCommandString, nchCmdLen, strBRet, ref size);    //Arguments: Command, Length of the command, Result str, Length of the result str
                    if (!NotifyIfAnyError(callResult, "GetStatusFromRpcServer_GetStatusRequest"))
                    {
                        // The reply buffer is logged only on success. A failure logs the command
                        // and code instead.
                        LogUtil.Logger.Debug("GetStatusFromRpcServer:\nrequest:"+ strCommandString+"\nResponse: " + strBRet?.ToString());
                    }
                    else
                    {
                        LogUtil.Logger.Debug(string.Format("GetStatusFromRpcServer command:{0},ret={1}",strCommandString,callResult));
                    }

                   
                }

                return callResult;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Debug("GetStatusFromRpcServer failed:" + ex.Message);
                throw ex;
            }
        }
        public Int64 InitAppFeature(ref StringBuilder featureGallary)
        {
            // Builds the "init" command from an empty JSON object and returns the service's
            // feature description through featureGallary. When the reply has no "init" key,
            // featureGallary is left unchanged. A nonzero "ErrorCode" in the reply becomes the
            // return value even though the transport call succeeded.
            Int64 callResult = -1;
            try
            {
                //BufferStr = 10KB + 10KB * AppNum
                StringBuilder strbuf = new StringBuilder(1024 * 1024);

                // The reply buffer holds up to 1024 * 1024 characters, matching the size passed
                // below.
                ObmeRio.Models.RpcCommand model = new RpcCommand();
                JObject _jObj = new JObject();
                var strRequestBody = model.GetCommand("init", _jObj);

                // Goes through Instance(), which is the same object as this one.
                callResult = LvfPropertyAPI.Instance().GetStatusFromRpcServer(strRequestBody, ref strbuf, 1024 * 1024);

                if (callResult == (int)ErrorMessages.Success)
                {
                    LogUtil.Logger.Debug("InitAppFeatureGallary: " + strbuf?.ToString());
                    // A reply that is not valid JSON throws here, and the exception is logged and
                    // rethrown.
                    JObject init = JObject.Parse(Convert.ToString(strbuf));
                    if (init["init"] != null)
                    {
                        // Convert.ToString on a JToken yields its JSON text, so callers receive
                        // the nested object as a JSON string to parse again.
                        featureGallary = new StringBuilder(Convert.ToString(init["init"]));
                    }
                    if(init["ErrorCode"] != null)
                    {
                        // The embedded code overrides the zero transport result. For example,
                        // "ErrorCode": 15001 makes the method return 15001.
                        callResult = Convert.ToInt64(init["ErrorCode"]);
                    }
                }
               
            }

            catch (Exception ex)
            {
                LogUtil.Logger.Debug("InitGlanceFeature is failed:" + ex.Message);
                throw ex;
            }
            return callResult;
        }
        #region New team implement about Scope
        public Int64 GetEffectsScope()
        {
            // Reads the minimum and maximum values for brightness, contrast and saturation under
            // FeatureId_VideoEnhance and stores them in the light, intensity and color scope
            // fields. Any range that is missing keeps its earlier value.
            Int64 callResult = -1;

            try
            {
                StringBuilder strbuf = new StringBuilder(1024 * 1024);

                // On success strbuf holds the text of the "init" object, which is parsed again
                // below.
                callResult = LvfPropertyAPI.Instance().InitAppFeature(ref strbuf);
                if (callResult == (int)ErrorMessages.Success)
                {
                    //1 Light
                    var videoEnhanceObj = JObject.Parse(Convert.ToString(strbuf))[FeatureId_VideoEnhance];
                    // No video-enhance entry leaves every scope field unchanged and returns
                    // InitAppFeature's result.
                    if (videoEnhanceObj != null)
                    {
                        JToken brightness = videoEnhanceObj["Brightness"];
                        if (brightness != null)
                        {
                            if (brightness["minValue"] != null)
                                Int32.TryParse(brightness["minValue"].ToString(), out _lightScopeMin);

                            if (brightness["maxValue"] != null)
                                Int32.TryParse(brightness["maxValue"].ToString(), out _lightScopeMax);
                        }
                        //2.Intensity
                        JToken contrast = videoEnhanceObj["Contrast"];
                        if (contrast != null)
                        {
                            if (contrast["minValue"] != null)
                                Int32.TryParse(contrast["minValue"].ToString(), out _intensityScopeMin);

                            if (contrast["maxValue"] != null)
                                Int32.TryParse(contrast["maxValue"].ToString(), out _intensityScopeMax);
                        }
                        //3-Color
                        JToken saturation = videoEnhanceObj["Saturation"];
                        if (saturation != null)
                        {
                            if (saturation["minValue"] != null)
                                Int32.TryParse(saturation["minValue"].ToString(), out _colorScopeMin);

                            if (saturation["maxValue"] != null)
                                Int32.TryParse(saturation["maxValue"].ToString(), out _colorScopeMax);
                        }

                        if (videoEnhanceObj["ErrorCode"] != null)
                        {
                            // A feature-level error code replaces the result, even after some
                            // ranges have already been stored.
                            callResult = Convert.ToInt64(videoEnhanceObj["ErrorCode"]);
                        }
                    }

                }
            }

            catch (Exception ex)
            {
                LogUtil.Logger.Debug("LvfPropertyAPI--GetEffectsScope is failed:" + ex.Message);
                throw ex;
            }
            return callResult;
        }
        #endregion


        /// <summary>
        /// Sets IsLLESupported to true only when the "init" object has a top-level
        /// FeatureId_EffectSwitcher key, whatever its value holds.
        /// </summary>
        public void GetLLESupported()
        {
            // Reset first, so a failed request, a missing key or an exception all leave the flag
            // false.
            _isLLESupported = false;

            try
            {
                //BufferStr = 10KB + 10KB * AppNum
                StringBuilder strbuf = new StringBuilder(1024 * 1024);

                var ret = LvfPropertyAPI.Instance().InitAppFeature(ref strbuf);
                if (ret == (int)ErrorMessages.Success)
                {
                    string retString = strbuf.ToString();
                    LogUtil.Logger.Debug("LvfPropertyAPI--GetLLESupported strFeatureConfig:" + retString);
                    var jLLE = JObject.Parse(retString)[FeatureId_EffectSwitcher];
                    if (jLLE != null)
                    {
                        _isLLESupported = true;
                    }
                }
            }

            catch (Exception ex)
            {
                LogUtil.Logger.Debug("LvfPropertyAPI--GetLLESupported is failed:" + ex.Message);
                throw ex;
            }
        }//end of GetLLESupported

        
        /// <summary>
        /// Written only by GetLvfConfiguration after a successful request. It is true only when
        /// both the camera and the device report support.
        /// </summary>
        private bool _LvfIsSupported;
        public bool LvfIsSupported
        {
            get { return _LvfIsSupported; }
            set { _LvfIsSupported = value; }
        }
    }
}
