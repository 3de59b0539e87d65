/*
 * Keeps the display's color temperature in line with an eye-care mode, a user display color and an
 * optional sunset-to-sunrise schedule, through whichever of three backends Init finds usable.
 * Requests enter through SetCurrentSettings, Reset and ResetDisplay, which change state under
 * UpdateLock and then either write a target triple into CTs and signal _hNotify, or only update
 * state. A worker thread in WaitSettingsChanged wakes on that signal, reads the backend's actual
 * temperature and applies the triple. State is persisted by UpdateReg under the add-in registry
 * key and reloaded by GetRegSettings at start and by BGChanged when the BG key changes. Registry
 * watcher threads, system time and display events, and two timers drive UpdateSunsetSunRise and
 * CheckCT, which switch eye mode at schedule boundaries or repair drifted temperatures.
 */
using Evritra.CertificateValidation;
using Evritra.RuntimeFullPathDllImport;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.EventHub.Subscription;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using SmartInteractAddin.PayloadTypes.EyeCareMode;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using PlatformInterface;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Singleton reached only through Instance, so every caller shares one set of fields, one
    /// worker thread and one set of registry watchers. Most mutating paths take UpdateLock; the CTs
    /// triple has its own lock.
    /// </summary>
    public sealed class NightLight
    {
        #region fields

        /// <summary>
        /// Default display temperature, used as the reset target when eye mode is off and as the
        /// start value of _nOOBEValueFor3, which is the upper bound of every accepted temperature.
        /// </summary>
        private static readonly int DEFAULTOOBE = 6500;

        /// <summary>
        /// Default eye-care temperature; legacy (non-version-3) replies report it whenever eye mode
        /// is on, and degrade logic treats _nUserSetColor equal to it as eye mode on.
        /// </summary>
        private static readonly int DEFAULTECMVALUE = 4500;

        /// <summary>
        /// Guards only the three elements of _cTs; it is separate from UpdateLock so the worker can
        /// read the triple while a request still holds UpdateLock.
        /// </summary>
        private static object _ctLock = new object();

        /// <summary>
        /// Public lock that serializes request handling, schedule recomputation, BG reloads and the
        /// CheckCT and PollColorTemperature corrections against each other.
        /// </summary>
        public static object UpdateLock = new object();

        /// <summary>
        /// Windows night-light state key; SetImmediateButton overwrites its Data value on first
        /// run.
        /// </summary>
        private static string nightLightStateRegPath = @"Software\Microsoft\Windows\CurrentVersion\CloudStore\Store\Cache\DefaultAccount\$$windows.data.bluelightreduction.bluelightreductionstate\Current";
        /// <summary>
        /// Read by IsWindows11OrGreater for the build number.
        /// </summary>
        private static string windowsCurrentVersionRegistryKey = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion";
        /// <summary>
        /// Legacy plugin keys; UpdateRegisterFromPlugin and UpdateBGRegisterFromPlugin copy from
        /// them only while the matching add-in key does not exist yet.
        /// </summary>
        private static string pluginRegPath = @"Software\Evritra\IMController\PluginData\EvritraVisionProtectionPlugin";

        private static string pluginRegBGPath = @"Software\Evritra\IMController\PluginData\EvritraVisionProtectionPlugin\BG";

        /// <summary>
        /// Main persisted state key: UpdateReg writes it, GetRegSettings and BGChanged read it.
        /// </summary>
        private static string addinRegPath = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ECM";

        /// <summary>
        /// Watched by a StartRegMonitor thread that calls BGChanged; SetCurrentSettings toggles
        /// FromBG here so that the watcher fires.
        /// </summary>
        private static string addinRegBGPath = @"Software\Evritra\VantageService\AddinData\SmartInteractAddin\ECM\BG";

        /// <summary>
        /// Value names under the add-in key. Temp_UserSet holds the eye-care temperature and
        /// Temp_Display the display temperature, both as DWORDs read back with an (int) cast.
        /// </summary>
        private static string regTempuserSet = @"Temp_UserSet";

        private static string regTempDisplay = @"Temp_Display";

        private static string regEyeModeState = "EyeModeState";

        private static string regMyScheduleState = "MyScheduleState";

        private static string regUserSetStatus = "UserSetECMStatus";

        private static string regFirstRun = "FirstRun";

        private static string regVersion3 = "Version3";

        private static string regFromBG = "FromBG";

        private static string regEffectLabel = "EffectLabel";

        private static string regECMUpgradeDone = "ECMUpgradeDone";

        /// <summary>
        /// Keys used in the SettingList replies next to the shared keys from
        /// CTempContractConstants.Get.
        /// </summary>
        private static string varOOBEValue = "OOBEValue";

        private static string varDisplayCT = "DisplayCT";

        private static string varDisplayCTReset = "DisplayCTReset";

        private static string varCapability = "Capability";

        private static string varAPICapability = "APICapability";

        private static string windowsBuildNumberRegistryValue = "CurrentBuildNumber";

        /// <summary>
        /// Upper bound of accepted temperatures and the display reset target; it keeps DEFAULTOOBE
        /// because nothing in this class assigns it later.
        /// </summary>
        private int _nOOBEValueFor3 = DEFAULTOOBE;

        /// <summary>
        /// Temperature last chosen as active; legacy callers see it as ColorTemperature when eye
        /// mode is off, and it becomes the second element of several queued triples.
        /// </summary>
        private int _nUserSetColor = DEFAULTOOBE;

        /// <summary>
        /// Temperature applied while eye mode is on; stored as Temp_UserSet.
        /// </summary>
        private int _nUserSetECMColor = DEFAULTECMVALUE;

        /// <summary>
        /// Temperature applied while eye mode is off in version-3 mode; stored as Temp_Display.
        /// </summary>
        private int _nUserSetDisplayColor = DEFAULTOOBE;
        /// <summary>
        /// Reset to -1 at the start of SetEyeMode and SetMySchedule and by Reset; only a successful
        /// UpdateReg sets it to 0, and SetCurrentSettings returns it as the error code.
        /// </summary>
        private int _errorCode = -1;

        private bool _isEyeModeOn = false;

        /// <summary>
        /// True when eye mode was turned on by an explicit EyeModeState request; schedule-driven
        /// switch-offs leave eye mode on while this is true.
        /// </summary>
        private bool _userSetECMStatus = false;

        /// <summary>
        /// Set to 1 by every SetCurrentSettings call and persisted; Reset with uninstall restores
        /// the default temperature only when it is nonzero.
        /// </summary>
        private int _effectLabel;

        /// <summary>
        /// Generation number for CheckCT threads: each display or device event increments it, and
        /// an older CheckCT loop stops once the number it was started with no longer matches.
        /// </summary>
        private int _nUpdateNum;

        /// <summary>
        /// One-shot timer armed by UpdateSunsetSunRise for the next sunrise or sunset; disposed
        /// when the schedule is turned off.
        /// </summary>
        private Timer _mScheduleTimer = null;

        /// <summary>
        /// Repeating 30-minute refresh of sunrise and sunset, alive only while the schedule is on.
        /// </summary>
        private System.Timers.Timer _mUpdateSunRiseSunSetTimer = null;

        private DateTime _dtSunrise;

        private DateTime _dtSunset;

        /// <summary>
        /// Short time strings (format "t") returned to callers; emptied when location permission is
        /// lost.
        /// </summary>
        private string _strSunrise = string.Empty;

        private string _strSunset = string.Empty;

        /// <summary>
        /// True while the current time lies between sunset and the following sunrise, as last
        /// computed with the schedule on.
        /// </summary>
        private bool _bInSchedule = false;

        private bool _bLocationPermission = false;

        /// <summary>
        /// False while a background task waits for coordinates; GetCurrentSettings and
        /// UpdateSunsetSunRise poll it for up to 50 × 200 ms = 10 s before going on anyway.
        /// </summary>
        private bool _bLocationInit = true;
        /// <summary>
        /// Set when a backend reads 0; it makes the next SetEyeMode or schedule pass reapply the
        /// target even when the on/off state seems unchanged.
        /// </summary>
        private bool _isSetFailed = false;

        private bool _bFirstRun = true;

        /// <summary>
        /// Held in fields so that the delegates handed to PInvokeHelper.CallbackRegistryInterfaces
        /// stay reachable while native code may still call them.
        /// </summary>
        private CallbackDelegate _timechangDelegate;

        private CallbackDelegate2 _devicechangeDelegate;

        private ColorCalibration _colorCalibration = null;

        private IntelInterfaceClient _intelInterfaceClient = null;

        private ADLInterfaceClient _adlInterfaceClient = null;

        /// <summary>
        /// Whether the last request named a 3.X source; persisted as the string "True" or "False".
        /// It selects between the two state models used throughout.
        /// </summary>
        private bool _bVersion3 = false;

        /// <summary>
        /// True when the previous request was version 3 and the current one is not; SetMySchedule
        /// then rederives eye mode from _nUserSetColor.
        /// </summary>
        private bool _bDegrade = false;

        /// <summary>
        /// True when the current request contains a RemoveECM key; it switches the third element of
        /// queued triples to 1 or 3 and suppresses some reapplications.
        /// </summary>
        private bool _bRemove = false;

        private bool _bFromBG = false;

        /// <summary>
        /// Result of WhiteList.GetVersionSupported; when true the ColorCalibration backend is used
        /// and the other backends are not even initialized.
        /// </summary>
        private bool _isInWhiteList;

        private bool _isIntelIGCLSupport = false;

        private bool _isIntelCUISupport = false;

        private bool _isAMDSupport = false;

        private bool _isInAllowList = false;

        private bool _isAMDDriverVersionMeet = false;

        private bool _isThinkOrGaming = false;

        private bool _timechangeSign = false;

        private bool _pluginToAddinOnceLabel = false;

        private static object _locationLock = new object();

        /// <summary>
        /// Target triple {target, current, flag}. The worker overwrites the current element with a
        /// fresh reading, and the ColorCalibration backend receives flag % 2, so 1 and 3 give 1
        /// while 0 and 2 give 0.
        /// </summary>
        private int[] _cTs = new int[3] { DEFAULTOOBE, DEFAULTOOBE, 0 };

        /// <summary>
        /// Static, unlike the other state; GetScheduleState exposes it without the instance, and
        /// UpdateReg persists it as MyScheduleState.
        /// </summary>
        private static bool _isMyScheduleOn = false;

        /// <summary>
        /// Lowest build number that IsWindows11OrGreater accepts.
        /// </summary>
        private const int WIN11Number = 22000;

        private EventWaitHandle _regNotify = null;
        /// <summary>
        /// Assigned by WaitSettingsChanged when the worker thread starts and auto-reset, so several
        /// Set calls before the worker waits again collapse into one wake-up; producers null-check
        /// it because it stays null until then.
        /// </summary>
        private EventWaitHandle _hNotify = null;
        /// <summary>
        /// Manual-reset so that one Set releases every thread waiting on it: the worker and each
        /// registry watcher.
        /// </summary>
        private EventWaitHandle _hTerminate = null;
        const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// Predefined Win32 hive handles and RegNotifyChangeKeyValue filter bits; StartRegMonitor
        /// ORs the four filters into 0x0F.
        /// </summary>
        private static uint HKEY_CURRENT_USER = 0x80000001;
        private static uint HKEY_LOCAL_MACHINE = 0x80000002;
        private static int REG_NOTIFY_CHANGE_NAME = 0x00000001;
        private static int REG_NOTIFY_CHANGE_ATTRIBUTES = 0x00000002;
        private static int REG_NOTIFY_CHANGE_LAST_SET = 0x00000004;
        private static int REG_NOTIFY_CHANGE_SECURITY = 0x00000008;

        /// <summary>
        /// Last seen permission tuple (device, service and three app entries);
        /// UpdateLocationMonitor compares against it so repeated registry notifications with no
        /// real change do nothing.
        /// </summary>
        private Tuple<LocationPermissionCheck.LocationPermission?,
                      LocationPermissionCheck.LocationPermission?,
                      LocationPermissionCheck.LocationPermission?,
                      LocationPermissionCheck.LocationPermission?,
                      LocationPermissionCheck.LocationPermission?> _curPermission;

        #endregion fields

        #region ctor/dtor

        private NightLight()
        {
            Init();
        }

        /// <summary>
        /// Sets _hTerminate so the worker and all registry watcher threads leave their waits, then
        /// removes the SystemEvents handlers and uninitializes whichever API backends were flagged
        /// as supported.
        /// </summary>
        ~NightLight()
        {
            LogUtil.Logger.Info("NightLight Destructor!");
            if (_hTerminate != null)
            {
                _hTerminate.Set();
            }
            ResetUpdateSunRiseSunSetTimer();
            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
            if (_isInWhiteList)
            {
                SystemEvents.DisplaySettingsChanged -= this.SystemEvents_DisplaySettingsChanged;
            }
            if (_isIntelIGCLSupport || _isIntelCUISupport)
            {
                if (_intelInterfaceClient != null)
                {
                    _intelInterfaceClient.UnInitialize();
                }
            }
            if (_isAMDSupport)
            {
                if (_adlInterfaceClient != null)
                {
                    _adlInterfaceClient.UnInitialize();
                }
            }
        }

        /// <summary>
        /// Creation is deferred to the static constructor of Nested, which runs on the first read
        /// of this property, so Init runs once and on the first caller's thread.
        /// </summary>
        public static NightLight Instance => Nested.Instance;

        #endregion ctor/dtor

        #region properties

        /// <summary>
        /// The getter returns the shared array itself, so a caller that needs a stable snapshot
        /// must copy it, as the worker does with Clone. The setter copies the first three elements
        /// into that array and so needs an array of at least three.
        /// </summary>
        private int[] CTs
        {
            get
            {
                lock (_ctLock)
                {
                    return _cTs;
                }
            }
            set
            {
                lock (_ctLock)
                {
                    _cTs[0] = value[0];
                    _cTs[1] = value[1];
                    _cTs[2] = value[2];
                }
            }
        }

        /// <summary>
        /// Static accessor for the schedule flag, usable before or without touching Instance.
        /// </summary>
        public static bool GetScheduleState()
        {
            return _isMyScheduleOn;
        }

        /// <summary>
        /// Registers or unregisters, through EventHelper, interest in session unlock and logon
        /// triggers; SetMySchedule toggles it with the schedule and GetRegSettings registers it
        /// once after the upgrade label is first written.
        /// </summary>
        public void RegisterUndelayedSessionChangeEvent(bool register)
        {
            LogUtil.Logger.Info($"RegisterUndelayedSessionChangeEvent, register is : {register}");
            var v = new UndelayedSessionChangeSubArgs()
            {
                Triggers = new[]
                {
                    SessionChangeTrigger.SessionUnlock,SessionChangeTrigger.SessionLogon
                }
            };
            if (register)
                EventHelper.RegisterEvent(v);
            else
                EventHelper.UnRegisterEvent(v);
        }

        #endregion properties

        #region public methods

        /// <summary>
        /// Reads the current temperature from the first available backend (0 if none), queues a
        /// restore triple according to version-3 and uninstall mode, clears the matching state,
        /// asks for keep-alive and persists. The worker applies the queued triple asynchronously
        /// after this returns.
        /// </summary>
        public void Reset(bool uninstall = false)
        {
            int ct = 0;
            ResetUpdateSunRiseSunSetTimer();
            // Backend precedence used everywhere: ColorCalibration first, then either of the two
            // client-API paths, then the ADL client.
            if (_isInWhiteList)
            {
                ct = (int)_colorCalibration.GetColorTemperature(true);
            }
            else if (_isIntelIGCLSupport || _isIntelCUISupport)
            {
                ct = (int)_intelInterfaceClient.GetColorTemperature();
            }
            else if (_isAMDSupport)
            {
                ct = (int)_adlInterfaceClient.GetColorTemperature();
            }
            if (!_bVersion3)
            {
                if (!uninstall)
                {
                    // Legacy reset goes back to DEFAULTOOBE from the last active color; flag 1
                    // marks a RemoveECM request.
                    CTs = new int[3] { DEFAULTOOBE, _nUserSetColor, _bRemove ? 1 : 0 };
                    if (_hNotify != null)
                    {
                        _hNotify.Set();
                    }
                }
                else
                {
                    LogUtil.Logger.Info($"Uninstall Reset {DEFAULTOOBE}, {_nUserSetColor}");
                    // On uninstall the display is touched only when something differs from
                    // default: for example _nUserSetColor 5000 or eye mode on queues {6500, 5000,
                    // 1}, while 6500 with eye mode off queues nothing.
                    if (_nUserSetColor != _nOOBEValueFor3 || _isEyeModeOn)
                    {
                        CTs = new int[3] { DEFAULTOOBE, _nUserSetColor, 1 };
                        if (_hNotify != null)
                        {
                            _hNotify.Set();
                        }
                    }
                }
                // Legacy reset clears both stored temperatures and the schedule, so the UpdateReg
                // below persists defaults.
                _errorCode = -1;
                _isEyeModeOn = false;
                _userSetECMStatus = false;
                _nUserSetColor = DEFAULTOOBE;
                _nUserSetECMColor = DEFAULTECMVALUE;
                _nUserSetDisplayColor = _nOOBEValueFor3;
                _isMyScheduleOn = false;
                _bInSchedule = false;
            }
            else
            {
                if (!uninstall)
                {
                    // Version-3 reset with eye mode on returns to DEFAULTECMVALUE and leaves eye
                    // mode on; only the eye-care color is reset.
                    if (_isEyeModeOn)
                    {
                        CTs = new int[3] { DEFAULTECMVALUE, _nUserSetECMColor, _bRemove ? 1 : 0 };
                        if (_hNotify != null)
                        {
                            _hNotify.Set();
                        }
                        _nUserSetColor = DEFAULTECMVALUE;
                    }
                    else
                    {
                        // With eye mode off, the display color is reapplied only when the measured
                        // value differs, for example display 5000 and reading 6500 queues {5000,
                        // 6500, 2}.
                        if (!_bRemove && ct != _nUserSetDisplayColor)
                        {
                            CTs = new int[3] { _nUserSetDisplayColor, ct, _bRemove ? 3 : 2 };
                            if (_hNotify != null)
                            {
                                _hNotify.Set();
                            }
                        }
                    }
                    _nUserSetECMColor = DEFAULTECMVALUE;
                }
                else
                {
                    // Uninstall in version-3 mode reverts to the default only when some request
                    // has taken effect since the last reset, then clears every field including the
                    // effect label.
                    if (_effectLabel != 0)
                    {
                        CTs = new int[3] { _nOOBEValueFor3, _isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor, 1 };
                        if (_hNotify != null)
                        {
                            _hNotify.Set();
                        }
                    }
                    _nUserSetECMColor = DEFAULTECMVALUE;
                    _nUserSetDisplayColor = _nOOBEValueFor3;
                    _isEyeModeOn = false;
                    _userSetECMStatus = false;
                    _isMyScheduleOn = false;
                    _bInSchedule = false;
                    _nUserSetColor = DEFAULTOOBE;
                    _effectLabel = 0;
                }
            }
            LogUtil.Logger.Info($"Reset -> RequestKeepAlive, MyScheduleState is : {_isMyScheduleOn}");
            // Keep-alive is requested after the schedule flag may have changed so the host sees
            // the new state, and UpdateReg writes the cleared values.
            CommonRequest.RequestKeepAlive();
            UpdateReg();
        }

        /// <summary>
        /// Reverts only the display color: with eye mode off it queues _nOOBEValueFor3; with eye
        /// mode on it only makes sure the eye-care color is what the backend shows. In both cases
        /// the stored display color becomes the default.
        /// </summary>
        public void ResetDisplay()
        {
            if (!_isEyeModeOn)
            {
                // When removing, the queue is skipped if the display color is already the default,
                // avoiding a needless backend write.
                if (!_bRemove || _nUserSetDisplayColor != _nOOBEValueFor3)
                {
                    CTs = new int[3] { _nOOBEValueFor3, _nUserSetDisplayColor, _bRemove ? 1 : 0 };
                    if (_hNotify != null)
                    {
                        _hNotify.Set();
                    }
                }
                _nUserSetColor = DEFAULTOOBE;
            }
            else
            {
                int ct = 0;
                if (_isInWhiteList)
                {
                    ct = (int)_colorCalibration.GetColorTemperature(true);
                }
                else if (_isIntelIGCLSupport || _isIntelCUISupport)
                {
                    ct = (int)_intelInterfaceClient.GetColorTemperature();
                }
                else if (_isAMDSupport)
                {
                    ct = (int)_adlInterfaceClient.GetColorTemperature();
                }
                // Eye mode stays on; the backend is corrected only if its reading has drifted from
                // the eye-care color.
                if (ct != _nUserSetECMColor)
                {
                    CTs = new int[3] { _nUserSetECMColor, ct, _bRemove ? 3 : 2 };
                    if (_hNotify != null)
                    {
                        _hNotify.Set();
                    }
                }
            }
            _nUserSetDisplayColor = _nOOBEValueFor3;
            UpdateReg();
        }

        /// <summary>
        /// Capability probe that returns mostly empty values. With wait and the ADL backend it
        /// first reapplies the stored temperature directly, without the worker, and with the
        /// schedule on it starts a background location fetch.
        /// </summary>
        public SettingList GetApiCapability(bool wait = true)
        {
            LogUtil.Logger.Info("GetApiCapability Entry()");
            if (wait)
            {
                int ct = 0;
                if (wait && _isAMDSupport)
                {
                    ct = (int)_adlInterfaceClient.GetColorTemperature();
                    if (_isEyeModeOn)
                    {
                        if (ct != _nUserSetECMColor)
                        {
                            _adlInterfaceClient.SetColorTemperature(_nUserSetECMColor, ct);
                        }
                    }
                    else
                    {
                        if (ct != _nUserSetDisplayColor)
                        {
                            _adlInterfaceClient.SetColorTemperature(_nUserSetDisplayColor, ct);
                        }
                    }
                }
            }
            if (_isMyScheduleOn)
            {
                SunTimes.Instance.GetLatitude();
                _bLocationInit = false;
                // Waits while both SunTimes coordinates still read 360, checking every 200 ms for
                // at most 100 tries (20 s), then releases waiters of _bLocationInit and recomputes
                // the schedule if eye mode is on.
                var task = new Task(() =>
                {
                    int times = 100;
                    while (times > 0)
                    {
                        if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                        {
                            times--;
                            Thread.Sleep(200);
                            continue;
                        }
                        else
                        {
                            LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                            break;
                        }
                    }
                    _bLocationInit = true;
                    if (_isEyeModeOn)
                    {
                        lock (UpdateLock)
                        {
                            UpdateSunsetSunRise();
                        }
                    }
                });
                task.Start();
            }
            // Only APICapability carries a value here: "True" when the device is not Think/Gaming
            // and any of the three API backends is usable.
            return new SettingList()
            {
                Items = new List<Setting>()
                 {
                     GetSingleSetting(varCapability, string.Empty),
                     GetSingleSetting(varAPICapability, (!_isThinkOrGaming && (_isIntelIGCLSupport || _isIntelCUISupport ||_isAMDSupport)) ? "True" : "False"),
                     GetSingleSetting(varOOBEValue, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarEyeModeState, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarMyScheduleState, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarInSchedule, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarSunsetTime, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarSunriseTime, string.Empty),
                     GetSingleSetting(CTempContractConstants.Get.VarColorTemperature, string.Empty),
                     GetSingleSetting(varDisplayCT, string.Empty),
                 }
            };
        }

        /// <summary>
        /// Builds the state reply for a caller that may be on the legacy or the version-3 model,
        /// waiting up to 10 s for a pending location fetch first. Any exception yields an empty
        /// SettingList.
        /// </summary>
        public SettingList GetCurrentSettings(bool wait = true, bool version3 = false)
        {
            LogUtil.Logger.Info("GetCurrentSettings Entry()");
            try
            {
                if (wait)
                {
                    int i = 0;
                    while (!_bLocationInit)
                    {
                        if (i < 50)
                        {
                            i += 1;
                            Thread.Sleep(200);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                lock (UpdateLock)
                {
                    // Degrade case: state was last written by a version-3 caller but this caller
                    // is legacy, so eye mode is reported as whether the active color equals
                    // DEFAULTECMVALUE; for example _nUserSetColor 4500 reports EyeModeState True.
                    bool bDegrade = (_bVersion3 && !version3);
                    bool isEyeModeOn = bDegrade ? _nUserSetColor == DEFAULTECMVALUE : _isEyeModeOn;
                    // ColorTemperature differs per model: version-3 callers get the eye-care
                    // color, legacy callers get DEFAULTECMVALUE with eye mode on or otherwise the
                    // active color.
                    var settings = new SettingList()
                    {
                        Items = new List<Setting>()
                        {
                        GetSingleSetting(varCapability, GetDriverAvailable()? "Support" : "NotAvaliable"),
                        GetSingleSetting(varAPICapability, (_isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport) ? "True" : "False"),
                        GetSingleSetting(varOOBEValue, _nOOBEValueFor3.ToString()),
                        GetSingleSetting(CTempContractConstants.Get.VarEyeModeState, isEyeModeOn.ToString()),
                        GetSingleSetting(CTempContractConstants.Get.VarMyScheduleState, _isMyScheduleOn? "True" : "False"),
                        GetSingleSetting(CTempContractConstants.Get.VarInSchedule, _bInSchedule? "True": "False"),
                        GetSingleSetting(CTempContractConstants.Get.VarSunsetTime, _strSunset),
                        GetSingleSetting(CTempContractConstants.Get.VarSunriseTime, _strSunrise),
                        GetSingleSetting(CTempContractConstants.Get.VarColorTemperature, version3? _nUserSetECMColor.ToString() : (isEyeModeOn ? DEFAULTECMVALUE.ToString() : _nUserSetColor.ToString())),
                        GetSingleSetting(varDisplayCT, _nUserSetDisplayColor.ToString()),
                        },
                    };
                    LogUtil.Logger.Info($"GetCurrentSettings: Version 3 : {version3}, degrade: {bDegrade}, EyeMode State {isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor} mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}");
                    return settings;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("GetCurrentSettings exception: " + e.Message);
            }
            return new SettingList();
        }

        /// <summary>
        /// Applies a request under UpdateLock, then builds the reply outside it. The request flags
        /// (RemoveECM, Source) are read before any item is handled, so every handler sees the new
        /// _bRemove and _bVersion3. Items are then applied in request order, so a later IsReset or
        /// DisplayCTReset undoes earlier items of the same request.
        /// </summary>
        public SettingList SetCurrentSettings(SettingList req)
        {
            LogUtil.Logger.Info("SetCurrentSettings Entry!");
            lock (UpdateLock)
            {
                // Any request counts as having taken effect, which later lets Reset with uninstall
                // restore the default.
                _effectLabel = 1;

                bool version3 = false;
                int index = req.Items.FindIndex(o => o.Key == "RemoveECM");
                if (index >= 0)
                {
                    _bRemove = true;
                }
                else
                {
                    _bRemove = false;
                }

                // Source is matched case-insensitively: a value containing "3.x" selects the
                // version-3 model and one containing "bg" marks a BG-originated request.
                index = req.Items.FindIndex(o => o.Key == "Source");
                if (index >= 0)
                {
                    string value = req.Items[index].Value;
                    if (value.ToUpper().Contains("3.X"))
                    {
                        version3 = true;
                    }
                    if (value.ToUpper().Contains("BG"))
                    {
                        _bFromBG = true;
                    }
                }
                // Computed before _bVersion3 is overwritten, since it compares the previous model
                // with the new one.
                _bDegrade = (_bVersion3 && !version3) ? true : false;
                _bVersion3 = version3;
                foreach (var a in req.Items)
                {

                    if (a.Key == CTempContractConstants.Get.VarEyeModeState)
                    {
                        // Any value other than "true" in any case means false.
                        bool state = a.Value.ToLower() == "true" ? true : false;
                        _userSetECMStatus = state;
                        SetEyeMode(state, false, _bFromBG);
                        continue;
                    }

                    if (a.Key == CTempContractConstants.Get.VarMyScheduleState)
                    {
                        bool myschedule = a.Value.ToLower() == "true" ? true : false;
                        SetMySchedule(myschedule);
                        continue;
                    }
                    if (a.Key == CTempContractConstants.Get.VarColorTemperature)
                    {
                        // Int32.Parse throws on a non-numeric value; there is no try here, so the
                        // exception leaves SetCurrentSettings, and the lock statement releases
                        // UpdateLock on the way out.
                        SetColorTemp(Int32.Parse(a.Value));
                        continue;
                    }
                    if (a.Key == varDisplayCT)
                    {
                        SetColorTemp(Int32.Parse(a.Value), false);
                        continue;
                    }
                    if (a.Key == CTempContractConstants.Get.VarIsReset)
                    {
                        if (a.Value.ToLower() == "true")
                        {
                            Reset();
                        }
                        continue;
                    }
                    if (a.Key == varDisplayCTReset)
                    {
                        if (a.Value.ToLower() == "true")
                        {
                            ResetDisplay();
                        }
                        continue;
                    }

                }
                // Flipping FromBG between 0 and 1 changes the watched BG key, which wakes the
                // StartRegMonitor thread and runs BGChanged, which reloads the values UpdateReg
                // has just written.
                if (_bFromBG)
                {
                    _bFromBG = false;
                    using (var hkey = Registry.CurrentUser.CreateSubKey(addinRegBGPath))
                    {
                        if (hkey != null)
                        {
                            int fromBg = (int)hkey.GetValue(regFromBG, 0);
                            hkey.SetValue(regFromBG, fromBg == 0 ? 1 : 0);
                            hkey.Close();
                        }
                    }
                }
            }
            try
            {
                // Built outside UpdateLock, so it may reflect changes made by other threads after
                // the request was applied. On an exception the reply is an empty SettingList.
                var settings = new SettingList()
                {
                    Items = new List<Setting>()
                    {
                        GetSingleSetting(CTempContractConstants.Get.VarErrorCode, _errorCode.ToString()),
                        GetSingleSetting(CTempContractConstants.Get.VarEyeModeState, _isEyeModeOn? "True" : "False"),
                        GetSingleSetting(CTempContractConstants.Get.VarMyScheduleState, _isMyScheduleOn? "True" : "False"),
                        GetSingleSetting(CTempContractConstants.Get.VarInSchedule, _bInSchedule? "True": "False"),
                        GetSingleSetting(CTempContractConstants.Get.VarSunsetTime, _strSunset),
                        GetSingleSetting(CTempContractConstants.Get.VarSunriseTime, _strSunrise),
                        GetSingleSetting(varDisplayCT, _nUserSetDisplayColor.ToString()),
                        GetSingleSetting(CTempContractConstants.Get.VarColorTemperature, _bVersion3 ? _nUserSetECMColor.ToString() : (_isEyeModeOn? DEFAULTECMVALUE.ToString(): _nUserSetColor.ToString())),
                    }
                };
                LogUtil.Logger.Info($"SetCurrentSettings: EyeMode State {_isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor}, mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}");
                return settings;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SetCurrentSettings exception: " + e.Message);
            }

            return new SettingList();
        }

        #endregion public methods

        #region Internal Methods

        /// <summary>
        /// Recomputes sunrise and sunset from SunTimes and, with the schedule on, switches eye mode
        /// for the current phase and arms the one-shot timer for the next boundary. Most callers
        /// hold UpdateLock; it returns at once when location permission is missing and the device
        /// is not currently in schedule.
        /// </summary>
        public void UpdateSunsetSunRise()
        {
            if (!_bLocationPermission && !_bInSchedule)
            {
                LogUtil.Logger.Info("UpdateSunsetSunRise: location permission deny!");
                return;
            }

            int i = 0;
            while (!_bLocationInit)
            {
                if (i < 50)
                {
                    i += 1;
                    Thread.Sleep(200);
                }
                else
                {
                    break;
                }
            }

            // Three phases follow: before today's sunrise (night, pairing yesterday's sunset with
            // today's sunrise), between sunrise and sunset (day), and after sunset (night, pairing
            // with tomorrow's sunrise).
            DateTime dtnow = DateTime.Now;
            DateTime sunrise = DateTime.Now;
            DateTime sunset = DateTime.Now;
            bool alwaysDark = false;
            bool alwaysBright = false;
            int intervalTime = 0;
            try
            {
                SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, dtnow, ref sunrise, ref sunset, ref alwaysDark, ref alwaysBright);
                if (DateTime.Compare(dtnow, sunrise) < 0)
                {
                    _dtSunrise = sunrise;
                    _strSunrise = sunrise.ToString("t");
                    // Before sunrise the relevant sunset is yesterday's, so the displayed window
                    // spans midnight.
                    SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, dtnow.AddDays(-1), ref sunrise, ref sunset, ref alwaysDark, ref alwaysBright);
                    _dtSunset = sunset;
                    _strSunset = sunset.ToString("t");
                    if (_isMyScheduleOn)
                    {
                        _bInSchedule = true;
                        if (!_isEyeModeOn || _isSetFailed == true)
                        {
                            SetEyeMode(true, true);
                        }

                        // The timer fires 2 s past the boundary so that the recomputation in
                        // ScheduleTimerCallback already sees the next phase; period -1 makes the
                        // timer one-shot, and each pass rearms it.
                        intervalTime = (int)(_dtSunrise - dtnow).TotalMilliseconds + 2000;
                        if (_mScheduleTimer == null)
                        {
                            _mScheduleTimer = new Timer(ScheduleTimerCallback, string.Empty, intervalTime, -1);
                        }
                        else
                        {
                            _mScheduleTimer.Change(intervalTime, -1);
                        }
                    }
                }
                else
                {
                    _dtSunset = sunset;
                    _strSunset = sunset.ToString("t");
                    SunTimes.Instance.CalculateSunRiseSetTimes(SunTimes.Instance.MLatitude, SunTimes.Instance.MLongitude, dtnow.AddDays(1), ref sunrise, ref sunset, ref alwaysDark, ref alwaysBright);
                    _dtSunrise = sunrise;
                    _strSunrise = sunrise.ToString("t");
                    // Daytime branch: eye mode is turned off only when the schedule turned it on,
                    // or when a previous apply failed, and the timer is armed for sunset.
                    if (DateTime.Compare(dtnow, _dtSunset) < 0)
                    {
                        if (_isMyScheduleOn)
                        {
                            _bInSchedule = false;
                            if ((_isEyeModeOn && !_userSetECMStatus) || _isSetFailed == true)
                            {
                                SetEyeMode(false, true);
                            }
                            intervalTime = (int)(_dtSunset - dtnow).TotalMilliseconds + 2000;
                            if (_mScheduleTimer == null)
                            {
                                _mScheduleTimer = new Timer(ScheduleTimerCallback, string.Empty, intervalTime, -1);
                            }
                            else
                            {
                                _mScheduleTimer.Change(intervalTime, -1);
                            }
                        }
                    }
                    else
                    {
                        // After sunset, for example now 20:00 with tomorrow's sunrise at 06:30,
                        // the interval is 10.5 h = 37,800,000 ms plus 2000.
                        if (_isMyScheduleOn)
                        {
                            _bInSchedule = true;
                            if (!_isEyeModeOn || _isSetFailed == true)
                            {
                                SetEyeMode(true, true);
                            }
                            intervalTime = (int)(_dtSunrise - dtnow).TotalMilliseconds + 2000;
                            if (_mScheduleTimer == null)
                            {
                                _mScheduleTimer = new Timer(ScheduleTimerCallback, string.Empty, intervalTime, -1);
                            }
                            else
                            {
                                _mScheduleTimer.Change(intervalTime, -1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("UpdateSunsetSunRise exception: " + e.Message);
            }
            LogUtil.Logger.Info($"UpdateSunsetSunRise: sunrise:{_strSunrise}, sunset:{_strSunset},isEyeModeOn:{_isEyeModeOn}, IsSchedule:{_isMyScheduleOn}, isInschedule:{_bInSchedule}, intervalTime: {intervalTime}");

        }

        /// <summary>
        /// Called by each permission-key watcher thread on any registry change. _locationLock
        /// serializes the watchers, and nothing happens unless the five-part permission changed
        /// since the last call.
        /// </summary>
        private void UpdateLocationMonitor()
        {
            lock (_locationLock)
            {
                try
                {
                    var permission = LocationPermissionCheck.GetDetailedLocationPermission();
                    LogUtil.Logger.Info($"Location permission: device:{permission.Item1} service:{permission.Item2} vantage:{permission.Item3} vantage beta:{permission.Item4} vantage LE:{permission.Item5}");
                    if (_curPermission == null)
                    {
                        _curPermission = permission;
                    }
                    else
                    {
                        if (_curPermission.Item1 == permission.Item1 &&
                            _curPermission.Item2 == permission.Item2 &&
                            _curPermission.Item3 == permission.Item3 &&
                            _curPermission.Item4 == permission.Item4 &&
                            _curPermission.Item5 == permission.Item5)
                        {
                            return;
                        }
                        else
                        {
                            _curPermission = permission;
                        }
                    }
                    // Permission counts as granted when device and service both allow and at least
                    // one of the three app entries allows.
                    if (_curPermission.Item1 == LocationPermissionCheck.LocationPermission.Allow &&
                        _curPermission.Item2 == LocationPermissionCheck.LocationPermission.Allow &&
                        (_curPermission.Item3 == LocationPermissionCheck.LocationPermission.Allow ||
                        _curPermission.Item4 == LocationPermissionCheck.LocationPermission.Allow ||
                        _curPermission.Item5 == LocationPermissionCheck.LocationPermission.Allow
                        )
                        )
                    {
                        _bLocationPermission = true;
                        if (_isMyScheduleOn)
                        {
                            // With the schedule on, a granted permission starts a fresh location
                            // fetch followed by a locked recomputation, like the one in
                            // GetApiCapability.
                            SunTimes.Instance.GetLatitude();
                            _bLocationInit = false;
                            var task = new Task(() =>
                            {
                                int times = 100;
                                while (times > 0)
                                {
                                    if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                                    {
                                        times--;
                                        Thread.Sleep(200);
                                        continue;
                                    }
                                    else
                                    {
                                        LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                                        break;
                                    }
                                }
                                _bLocationInit = true;
                                lock (UpdateLock)
                                {
                                    UpdateSunsetSunRise();
                                }
                            });
                            task.Start();
                        }
                    }
                    else
                    {
                        // Denial only clears the times shown to callers; unlike
                        // GetLocationPermission, eye mode is left as it is.
                        _bLocationPermission = false;
                        _strSunrise = string.Empty;
                        _strSunset = string.Empty;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error("UpdateLocationMonitor exception: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Start-up permission check run from GetRegSettings with the temperature read at start
        /// (ct). Unlike UpdateLocationMonitor it records the tuple unconditionally, and on denial
        /// it also turns off schedule-driven eye mode.
        /// </summary>
        private void GetLocationPermission(int ct = 6500)
        {
            try
            {
                var permission = LocationPermissionCheck.GetDetailedLocationPermission();
                LogUtil.Logger.Info($"Location permission: device:{permission.Item1} service:{permission.Item2} vantage:{permission.Item3} vantage beta:{permission.Item4} vantage LE:{permission.Item5}");
                _curPermission = permission;

                if (_curPermission.Item1 == LocationPermissionCheck.LocationPermission.Allow &&
                        _curPermission.Item2 == LocationPermissionCheck.LocationPermission.Allow &&
                        (_curPermission.Item3 == LocationPermissionCheck.LocationPermission.Allow ||
                        _curPermission.Item4 == LocationPermissionCheck.LocationPermission.Allow ||
                        _curPermission.Item5 == LocationPermissionCheck.LocationPermission.Allow
                        )
                    )
                {
                    _bLocationPermission = true;
                    if (_isMyScheduleOn)
                    {
                        SunTimes.Instance.GetLatitude();
                        _bLocationInit = false;
                        var task = new Task(() =>
                      {
                          int times = 100;
                          while (times > 0)
                          {
                              if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                              {
                                  times--;
                                  Thread.Sleep(200);
                                  continue;
                              }
                              else
                              {
                                  LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                                  break;
                              }
                          }
                          _bLocationInit = true;
                          lock (UpdateLock)
                          {
                              UpdateSunsetSunRise();
                          }
                      });
                        task.Start();
                    }
                }
                else
                {
                    _bLocationPermission = false;
                    _strSunrise = string.Empty;
                    _strSunset = string.Empty;
                    if (_isEyeModeOn && !_userSetECMStatus)
                    {
                        // If the screen currently shows the eye-care color (for example ct 4500
                        // with eye-care color 4500), SetEyeMode queues the change back; otherwise
                        // the display is not touched and only the flag and EyeModeState are
                        // written.
                        if (ct == _nUserSetECMColor)
                        {
                            SetEyeMode(false);
                        }
                        else
                        {
                            _isEyeModeOn = false;
                            // In version-3 mode the active color becomes the display color; in
                            // legacy mode it is kept.
                            _nUserSetColor = _bVersion3 ? _nUserSetDisplayColor : _nUserSetColor;
                            using (var hkey = Registry.CurrentUser.CreateSubKey(addinRegPath))
                            {
                                if (hkey != null)
                                {
                                    hkey.SetValue(regEyeModeState, _isEyeModeOn ? 1 : 0);
                                    hkey.Close();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("get location permission exception: " + e.Message);
            }
        }
        /// <summary>
        /// Worker loop, started once by Init on its own thread. Each wake-up on _hNotify snapshots
        /// CTs, replaces the current element with a fresh backend reading and calls the backend's
        /// setter; _hTerminate or a missing backend ends the loop and disposes the event.
        /// </summary>
        private void WaitSettingsChanged()
        {
            try
            {
                using (EventWaitHandle hNotify = _hNotify = new EventWaitHandle(false, EventResetMode.AutoReset))
                {
                    WaitHandle[] wait = new WaitHandle[] { hNotify, _hTerminate };

                    while (true)
                    {
                        int index = WaitHandle.WaitAny(wait);

                        if (0 == index)
                        {
                            // Cloned under _ctLock so the values cannot change between the reads
                            // below; because the event is auto-reset, this snapshot is the latest
                            // triple even after several Sets.
                            int[] notify = (int[])CTs.Clone();
                            int nTemp = 0;

                            if (_isInWhiteList)
                            {
                                nTemp = (int)_colorCalibration.GetColorTemperature(false);
                            }
                            else if (_isIntelIGCLSupport || _isIntelCUISupport)
                            {
                                // A reading of 0 triggers one uninitialize/initialize cycle and a
                                // second read; if that also reads 0, _isSetFailed makes later
                                // eye-mode and schedule passes reapply their target.
                                nTemp = (int)_intelInterfaceClient.GetColorTemperature();
                                if (nTemp == 0)
                                {
                                    LogUtil.Logger.Info("Intel - Get Color Temperature failed, ReInitialize");
                                    _intelInterfaceClient.UnInitialize();
                                    _intelInterfaceClient.Initialize();
                                    nTemp = (int)_intelInterfaceClient.GetColorTemperature();
                                    if (nTemp == 0)
                                    {
                                        _isSetFailed = true;
                                    }
                                }
                            }
                            else if (_isAMDSupport)
                            {
                                nTemp = (int)_adlInterfaceClient.GetColorTemperature();
                            }
                            else
                            {
                                LogUtil.Logger.Info("ECM is not supported!");
                                break;
                            }

                            // The backend setters receive the measured current value, not the one
                            // the producer guessed when it queued the triple.
                            if (nTemp != notify[1])
                            {
                                notify[1] = nTemp;
                            }

                            if (_isInWhiteList)
                            {
                                // Only the ColorCalibration backend gets the flag, reduced modulo
                                // 2: producers write 3 at start-up and 2 for corrections, which
                                // become 1 and 0.
                                _colorCalibration.SetColorTemperature(notify[0], notify[1], notify[2] % 2);
                            }
                            else if (_isIntelIGCLSupport || _isIntelCUISupport)
                            {
                                _intelInterfaceClient.SetColorTemperature(notify[0], notify[1]);
                            }
                            else if (_isAMDSupport)
                            {
                                _adlInterfaceClient.SetColorTemperature(notify[0], notify[1]);
                            }
                            else
                            {
                                break;
                            }
                            LogUtil.Logger.Info($"set Color {notify[0]}, {notify[1]}");
                        }
                        else if (1 == index)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("WaitSettingsChanged exception: " + e.Message);
            }
        }

        /// <summary>
        /// Runs only for the ColorCalibration backend, on its own thread from Init: every 5 s for
        /// at most 60 rounds (5 minutes) it checks whether the screen reads _nOOBEValueFor3 while a
        /// non-default color is wanted.
        /// </summary>
        private void PollColorTemperature()
        {
            int count = 0;
            while (count < 60)
            {
                Thread.Sleep(5000);
                lock (UpdateLock)
                {
                    int ct = 0;
                    if (_isInWhiteList)
                    {
                        ct = (int)_colorCalibration.GetColorTemperature(false);
                    }
                    else if (_isIntelIGCLSupport || _isIntelCUISupport)
                    {
                        ct = (int)_intelInterfaceClient.GetColorTemperature();
                    }
                    else if (_isAMDSupport)
                    {
                        ct = (int)_adlInterfaceClient.GetColorTemperature();
                    }

                    int utemp = _bVersion3 ? (_isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor) : (_isEyeModeOn ? DEFAULTECMVALUE : _nUserSetColor);
                    LogUtil.Logger.Info($"current ct: {ct}, user set ct: {utemp}, count {count}");
                    // Example: eye mode on, eye-care color 4500 and a reading of 6500 queue {4500,
                    // 6500, 2} and stop the loop; a desired color equal to the default with eye
                    // mode off needs no repair.
                    if (_isEyeModeOn || (utemp != _nOOBEValueFor3))
                    {
                        if (ct == _nOOBEValueFor3)
                        {
                            CTs = new int[3] { utemp, ct == 0 ? utemp : ct, 2 };
                            if (_hNotify != null)
                            {
                                _hNotify.Set();
                            }

                            break;
                        }
                    }
                    count += 1;
                }
            }
        }

        /// <summary>
        /// Chooses backends and, when any is usable on a non-Think/Gaming device, starts the
        /// worker, migrates and loads persisted state, then starts the watchers, events, timers and
        /// polling. Later dispatches use the same precedence: ColorCalibration, then the client
        /// APIs, then ADL.
        /// </summary>
        private void Init()
        {
            LogUtil.Logger.Info("Night Light Entry!");
            _isInWhiteList = WhiteList.GetVersionSupported();
            _isThinkOrGaming = MachineInfoAgent.IsThinkOrGaming();
            if (_isInWhiteList && _colorCalibration == null)
            {
                _colorCalibration = new ColorCalibration();
            }
            if (!_isInWhiteList && !_isThinkOrGaming)
            {
                if (_intelInterfaceClient == null)
                {
                    _intelInterfaceClient = new IntelInterfaceClient();
                }

                if (_adlInterfaceClient == null)
                {
                    _adlInterfaceClient = new ADLInterfaceClient();
                }

                // Return value 0 enables the IGCL path directly; 1 enables the CUI path only on
                // allow-listed machines with build 22000 or later; other values enable neither.
                int nRet = _intelInterfaceClient.Initialize();
                if (nRet == 0)
                {
                    LogUtil.Logger.Info("IGCLInterfaceClient Init Success!");
                    _isIntelIGCLSupport = true;
                }
                else if (nRet == 1)
                {
                    LogUtil.Logger.Info("CuiInterfaceClient Init Success!");
                    _isInAllowList = MachineAllowList.IsMachineInAllowList();
                    if (_isInAllowList && IsWindows11OrGreater())
                    {
                        _isIntelCUISupport = true;
                    }
                }
                // The ADL client is initialized even when a client-API path succeeded, and it is
                // enabled only if its driver check also passes.
                var nRet2 = _adlInterfaceClient.Initialize();
                if (nRet2 == 0)
                {
                    LogUtil.Logger.Info("AdlInterfaceClient Init Success!");
                    _isAMDDriverVersionMeet = _adlInterfaceClient.CheckDriverVersion();
                    if (_isAMDDriverVersionMeet)
                    {
                        LogUtil.Logger.Info("AMD Graphics Card Driver Version >= 20.50");
                        _isAMDSupport = true;
                    }
                }
            }
            if (!_isThinkOrGaming)
            {
                if (_isInWhiteList || _isIntelIGCLSupport || _isIntelCUISupport || _isAMDSupport)
                {
                    // Created before any thread that waits on it starts, because the worker and
                    // each StartRegMonitor thread put it in their wait arrays.
                    _hTerminate = new EventWaitHandle(false, EventResetMode.ManualReset);

                    var thread = new Thread(() => { WaitSettingsChanged(); });
                    thread.Start();

                    // Order matters: migration runs while the add-in key may still be missing,
                    // SetECMUpgradeLabel then creates that key and sets the one-time label, and
                    // GetRegSettings reads both.
                    UpdateRegisterFromPlugin();
                    UpdateBGRegisterFromPlugin();
                    SetECMUpgradeLabel();
                    GetRegSettings();
                    // The device permission key is watched in the 64-bit HKLM view, the service
                    // and app keys in the 32-bit HKCU view; every change reruns
                    // UpdateLocationMonitor.
                    StartRegMonitor(HKEY_LOCAL_MACHINE, LocationPermissionCheck.strDeviceRS, PInvokeHelper.RegSAM.WOW64_64Key, UpdateLocationMonitor);
                    StartRegMonitor(HKEY_CURRENT_USER, LocationPermissionCheck.strServiceRS, PInvokeHelper.RegSAM.WOW64_32Key, UpdateLocationMonitor);
                    StartRegMonitor(HKEY_CURRENT_USER, LocationPermissionCheck.strCompanionRS, PInvokeHelper.RegSAM.WOW64_32Key, UpdateLocationMonitor);
                    StartRegMonitor(HKEY_CURRENT_USER, LocationPermissionCheck.strCompanionBetaRS, PInvokeHelper.RegSAM.WOW64_32Key, UpdateLocationMonitor);
                    StartRegMonitor(HKEY_CURRENT_USER, LocationPermissionCheck.strEnterpriseRS, PInvokeHelper.RegSAM.WOW64_32Key, UpdateLocationMonitor);

                    // The BG key is created first because StartRegMonitor only watches a key that
                    // RegOpenKeyEx can open.
                    var v = Registry.CurrentUser.CreateSubKey(addinRegBGPath);
                    if (v != null)
                    {
                        v.Close();
                    }
                    StartRegMonitor(HKEY_CURRENT_USER, addinRegBGPath, PInvokeHelper.RegSAM.WOW64_64Key, BGChanged);

                    SystemEvents.TimeChanged += SystemEvents_TimeChanged;
                    if (_isInWhiteList)
                    {
                        SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
                    }
                    // Native time-change monitor on its own thread, paired with the callbacks
                    // registered just below for time and device changes.
                    var thread2 = new Thread(() => { PInvokeHelper.TimeChangedMonitorInterfaces(IntPtr.Zero, IntPtr.Zero, string.Empty, 0); });
                    thread2.Start();
                    _timechangDelegate = new CallbackDelegate(TimeChangedEvent);
                    _devicechangeDelegate = new CallbackDelegate2(DeviceChangedEvent);
                    PInvokeHelper.CallbackRegistryInterfaces(_timechangDelegate, _devicechangeDelegate);
                    if (_isMyScheduleOn)
                    {
                        SetUpdateSunRiseSunSetTimer();
                    }
                    if (_isInWhiteList)
                    {
                        var thread3 = new Thread(() => { PollColorTemperature(); });
                        thread3.Start();
                    }
                    LogUtil.Logger.Info(string.Format("OOBEValueFor3: {0} bPrevious3: {1} EyeMode State {2}, UserSetColor {3}, UserSetECMColor: {4}, MySchedule {5}"
                        , _nOOBEValueFor3, _bVersion3, _isEyeModeOn, _nUserSetColor, _nUserSetECMColor, _isMyScheduleOn));
                }
            }
        }

        /// <summary>
        /// Creates the 30-minute (1,800,000 ms) auto-reset timer only once; a second call while it
        /// exists does nothing.
        /// </summary>
        private void SetUpdateSunRiseSunSetTimer()
        {
            if (_mUpdateSunRiseSunSetTimer == null)
            {
                _mUpdateSunRiseSunSetTimer = new System.Timers.Timer();
                _mUpdateSunRiseSunSetTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.UpdateSunRiseSunSetTimerEvent);
                _mUpdateSunRiseSunSetTimer.Interval = 30 * 60 * 1000;
                _mUpdateSunRiseSunSetTimer.AutoReset = true;
                _mUpdateSunRiseSunSetTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Disposes and clears the refresh timer, so a later SetUpdateSunRiseSunSetTimer builds a
        /// new one.
        /// </summary>
        private void ResetUpdateSunRiseSunSetTimer()
        {
            if (_mUpdateSunRiseSunSetTimer != null)
            {
                _mUpdateSunRiseSunSetTimer.Dispose();
                _mUpdateSunRiseSunSetTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every 30 minutes and recomputes the schedule.
        /// </summary>
        private void UpdateSunRiseSunSetTimerEvent(object source, System.Timers.ElapsedEventArgs e)
        {
            LogUtil.Logger.Info("UpdateSunRiseSunSetTimerEvent Work");
            UpdateSunsetSunRise();
        }

        /// <summary>
        /// Queries WMI Win32_VideoController and returns true at the first adapter whose name
        /// contains one of three vendor substrings, matched case-insensitively, and whose Status is
        /// "OK" or whose StatusInfo parses to 3. Any exception, such as a missing property, is
        /// logged and gives false.
        /// </summary>
        private bool GetDriverAvailable()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("select * from Win32_VideoController"))
                {
                    foreach (ManagementObject ob in s.Get())
                    {
                        if (ob["Name"].ToString().ToLowerInvariant().Contains("intel") ||
                            ob["Name"].ToString().ToLowerInvariant().Contains("amd") ||
                            ob["Name"].ToString().ToLowerInvariant().Contains("radeon"))
                        {
                            if (String.Compare(ob["Status"].ToString(), "OK") == 0 ||
                                int.Parse(ob["StatusInfo"].ToString()) == 3)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("GetDriverAvailable exception: " + e.Message);
            }
            return false;
        }

        private Setting GetSingleSetting(string key, string value)
        {
            return new Setting() { Key = key, Value = value };
        }

        /// <summary>
        /// Starts one thread per watched key. The thread opens the key with notify access plus the
        /// given registry view, arms an asynchronous subtree change notification on an auto-reset
        /// event, runs action on each signal and rearms, since a registration signals only once. An
        /// empty subKey or a failed open ends the thread after logging the open result.
        /// </summary>
        private void StartRegMonitor(uint hive, string subKey, PInvokeHelper.RegSAM samDesired, Action action)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(subKey))
                    {
                        return;
                    }
                    IntPtr hKey = IntPtr.Zero;
                    int notifyFilter = REG_NOTIFY_CHANGE_NAME | REG_NOTIFY_CHANGE_ATTRIBUTES | REG_NOTIFY_CHANGE_LAST_SET | REG_NOTIFY_CHANGE_SECURITY;
                    int nRet = PInvokeHelper.RegOpenKeyEx(hive, subKey, PInvokeHelper.RegOption.NonVolatile, PInvokeHelper.RegSAM.Notify | samDesired, ref hKey);
                    LogUtil.Logger.Info($"**********start reg monitor: {nRet} {hive} {samDesired} {subKey}");
                    if (0 == nRet)
                    {
                        try
                        {
                            using (AutoResetEvent hEvent = new AutoResetEvent(false))
                            {
                                WaitHandle[] wait = new WaitHandle[] { hEvent, _hTerminate };
                                PInvokeHelper.RegNotifyChangeKeyValue(hKey, true, notifyFilter, hEvent.SafeWaitHandle.DangerousGetHandle(), true);
                                while (true)
                                {
                                    int index = WaitHandle.WaitAny(wait);

                                    if (0 == index)
                                    {
                                        action();
                                        PInvokeHelper.RegNotifyChangeKeyValue(hKey, true, notifyFilter, hEvent.SafeWaitHandle.DangerousGetHandle(), true);
                                    }
                                    else if (1 == index)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogUtil.Logger.Error(" Notify change:" + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Error(" StartRegMonitor" + e.Message);
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Reloads state that another writer put under the add-in key, under UpdateLock. It only
        /// updates fields and queues nothing for the worker; the schedule state is not reread.
        /// </summary>
        private void BGChanged()
        {
            try
            {
                lock (UpdateLock)
                {
                    using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(addinRegPath))
                    {
                        if (hKey != null)
                        {
                            int tempUserset = (int)hKey.GetValue(regTempuserSet, -1);
                            int tempDisplay = (int)hKey.GetValue(regTempDisplay, -1);
                            _isEyeModeOn = (int)(hKey.GetValue(regEyeModeState, 0)) == 1 ? true : false;
                            _bVersion3 = ((string)(hKey.GetValue(regVersion3, string.Empty))) == "True" ? true : false;
                            _userSetECMStatus = (int)(hKey.GetValue(regUserSetStatus, 0)) == 1 ? true : false;

                            // Same 1200.._nOOBEValueFor3 gate as start-up, rounding down to
                            // hundreds, for example 4567 becomes 4500; a missing value reads -1
                            // and is deleted like any out-of-range one.
                            if (tempUserset >= 1200 && tempUserset <= _nOOBEValueFor3)
                            {
                                tempUserset = tempUserset / 100 * 100;
                                if (_bVersion3)
                                {
                                    _nUserSetECMColor = tempUserset;
                                    if (_isEyeModeOn)
                                    {
                                        _nUserSetColor = tempUserset;
                                    }
                                    else
                                    {
                                        _nUserSetColor = DEFAULTOOBE;
                                    }
                                }
                                else
                                {
                                    _nUserSetColor = tempUserset;
                                }
                            }
                            else
                            {
                                hKey.DeleteValue(regTempuserSet, false);
                            }
                            // The stored display value is applied only in version-3 mode; in
                            // legacy mode an in-range value is read and left unused.
                            if (tempDisplay >= 1200 && tempDisplay <= _nOOBEValueFor3)
                            {
                                tempDisplay = tempDisplay / 100 * 100;
                                if (_bVersion3)
                                {
                                    _nUserSetDisplayColor = tempDisplay;
                                    if (!_isEyeModeOn)
                                    {
                                        _nUserSetColor = tempDisplay;
                                    }
                                }
                            }
                            else
                            {
                                hKey.DeleteValue(regTempDisplay, false);
                            }
                            hKey.Close();
                        }
                    }
                    if (_regNotify != null)
                    {
                        _regNotify.Set();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("RegChanged " + e.Message);
            }
        }

        /// <summary>
        /// Repairs the temperature after a display or device change: it waits 500 ms, then for up
        /// to 10 rounds of 500 ms compares the backend reading with the expected color and queues a
        /// correction each time they differ. It stops early once a newer event changes _nUpdateNum.
        /// </summary>
        private void CheckCT(object updateNum)
        {
            try
            {
                Thread.Sleep(500);
                int i = 10;
                while (i > 0 && (int)updateNum == _nUpdateNum)
                {
                    lock (UpdateLock)
                    {
                        i--;
                        int ct = 0;
                        if (_isInWhiteList)
                        {
                            ct = (int)_colorCalibration.GetColorTemperature(false);
                        }
                        else if (_isIntelIGCLSupport || _isIntelCUISupport)
                        {
                            ct = (int)_intelInterfaceClient.GetColorTemperature();
                        }
                        else if (_isAMDSupport)
                        {
                            ct = (int)_adlInterfaceClient.GetColorTemperature();
                        }
                        // In legacy mode with eye mode off the expected value is DEFAULTOOBE,
                        // which equals _nOOBEValueFor3, so the check below skips correction.
                        int utemp = _bVersion3 ? (_isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor) : (_isEyeModeOn ? _nUserSetECMColor : DEFAULTOOBE);
                        LogUtil.Logger.Info($"current ct: {ct}, user set ct: {utemp}, count {i}, updateNum {updateNum}");
                        if (_isEyeModeOn || (utemp != _nOOBEValueFor3))
                        {
                            if (ct != utemp)
                            {
                                // Example: version 3, eye mode off, display color 5000 and a
                                // reading of 6500 queue {5000, 6500, 2}; a reading of 0 is
                                // replaced by the expected value.
                                CTs = new int[3] { utemp, ct == 0 ? utemp : ct, 2 };
                                if (_hNotify != null)
                                {
                                    _hNotify.Set();
                                }
                            }
                        }
                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("CheckCT Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Accepts 1200.._nOOBEValueFor3 inclusive, so 1100 or 7000 are logged and ignored. Unlike
        /// the stored values it does not round to hundreds. Exceptions are swallowed, leaving
        /// _errorCode at whatever it was.
        /// </summary>
        private void SetColorTemp(int temp, bool isECM = true)
        {
            try
            {
                if (temp < 1200 || temp > _nOOBEValueFor3)
                {
                    LogUtil.Logger.Info($"Receive value out of range {temp}, don't do anything");
                    return;
                }

                UpdateColorTemp(temp, isECM);
                UpdateReg();
            }
            catch (Exception)
            {

            }

        }

        /// <summary>
        /// Switches eye mode and queues the matching triple. In legacy mode the triple is always
        /// queued; in version-3 mode it is queued only on a real state change or after a failed
        /// apply. The result is then persisted.
        /// </summary>
        private void SetEyeMode(bool enabled, bool bdelay = false, bool fromBG = false)
        {
            _errorCode = -1;
            try
            {
                // The flag written to the triples comes from _bRemove; the bdelay argument has no
                // effect past this line.
                bdelay = _bRemove;
                if (!_bVersion3)
                {
                    if (enabled)
                    {
                        _isEyeModeOn = true;
                        CTs = new int[3] { _nUserSetECMColor, _nUserSetColor, bdelay ? 1 : 0 };
                    }
                    else
                    {
                        _isEyeModeOn = false;
                        CTs = new int[3] { DEFAULTOOBE, _nUserSetColor, bdelay ? 1 : 0 };
                        // Turning eye mode off in legacy mode also resets the stored display color
                        // to DEFAULTOOBE.
                        _nUserSetDisplayColor = DEFAULTOOBE;
                    }
                    if (_hNotify != null)
                    {
                        _hNotify.Set();
                    }
                }
                else
                {
                    if (enabled)
                    {
                        if (!_isEyeModeOn || _isSetFailed == true)
                        {
                            _isSetFailed = false;
                            CTs = new int[3] { _nUserSetECMColor, _nUserSetColor, bdelay ? 1 : 0 };
                            if (_hNotify != null)
                            {
                                _hNotify.Set();
                            }
                        }
                        _isEyeModeOn = true;
                        // In version-3 mode _nUserSetColor follows whichever color is active: the
                        // eye-care color when on, the display color when off.
                        _nUserSetColor = _nUserSetECMColor;
                    }
                    else
                    {
                        if (_isEyeModeOn || _isSetFailed)
                        {
                            _isSetFailed = false;
                            // A BG-originated switch-off restores the default display color
                            // instead of the stored one.
                            if (fromBG)
                            {
                                _nUserSetDisplayColor = DEFAULTOOBE;
                            }
                            CTs = new int[3] { _nUserSetDisplayColor, _nUserSetColor, bdelay ? 1 : 0 };
                            if (_hNotify != null)
                            {
                                _hNotify.Set();
                            }
                        }
                        _isEyeModeOn = false;
                        _nUserSetColor = _nUserSetDisplayColor;
                    }
                }
                UpdateReg();
                LogUtil.Logger.Info($"SetEyeCareMode: Version 3 : {_bVersion3}, EyeMode State {_isEyeModeOn}, nUserSetColor {_nUserSetColor}, nUserSetECMColor {_nUserSetECMColor} nUserSetDisplayColor {_nUserSetDisplayColor} mySchedule {_isMyScheduleOn}, In Schedule {_bInSchedule}");

            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sets the schedule flag and requests keep-alive. Turning it off tears down timers and
        /// session registration and drops schedule-driven eye mode; turning it on starts a
        /// background location fetch, recomputation and the 30-minute refresh. Unless removing, it
        /// then reconciles the screen with the expected color and persists.
        /// </summary>
        private void SetMySchedule(bool value)
        {
            _errorCode = -1;

            _isMyScheduleOn = value;
            LogUtil.Logger.Info($"RequestKeepAlive, MyScheduleState is : {_isMyScheduleOn}");

            CommonRequest.RequestKeepAlive();
            if (_bDegrade)
            {
                // A legacy caller after a version-3 one gets eye mode derived from the active
                // color matching DEFAULTECMVALUE.
                _isEyeModeOn = _nUserSetColor == DEFAULTECMVALUE ? true : false;
            }
            if (!value)
            {
                LogUtil.Logger.Info("SetMySchedule RegisterUndelayedSessionChangeEvent");
                RegisterUndelayedSessionChangeEvent(false);
                _bInSchedule = false;
                if (_mScheduleTimer != null)
                {
                    _mScheduleTimer.Dispose();
                    _mScheduleTimer = null;
                }
                // Eye mode that the user turned on explicitly stays on when the schedule is
                // disabled.
                if (_isEyeModeOn && !_userSetECMStatus)
                {
                    SetEyeMode(false);
                }
                ResetUpdateSunRiseSunSetTimer();
            }
            else
            {
                LogUtil.Logger.Info("SetMySchedule RegisterUndelayedSessionChangeEvent");
                RegisterUndelayedSessionChangeEvent(true);

                SunTimes.Instance.GetLatitude();
                _bLocationInit = false;
                // This task takes UpdateLock, which SetCurrentSettings still holds, so its
                // recomputation runs only after the current request finishes.
                var task = new Task(() =>
                {
                    int times = 100;
                    while (times > 0)
                    {
                        if (SunTimes.Instance.MLatitude == 360 && SunTimes.Instance.MLongitude == 360)
                        {
                            times--;
                            Thread.Sleep(200);
                            continue;
                        }
                        else
                        {
                            LogUtil.Logger.Info($"latitude:{SunTimes.Instance.MLatitude}, longitude: {SunTimes.Instance.MLongitude}");
                            break;
                        }
                    }
                    _bLocationInit = true;
                    lock (UpdateLock)
                    {
                        UpdateSunsetSunRise();
                    }
                });
                task.Start();
                SetUpdateSunRiseSunSetTimer();
            }

            if (!_bRemove)
            {
                int ct = 0;
                if (_isInWhiteList)
                {
                    ct = (int)_colorCalibration.GetColorTemperature(false);
                }
                else if (_isIntelIGCLSupport || _isIntelCUISupport)
                {
                    ct = (int)_intelInterfaceClient.GetColorTemperature();
                }
                else if (_isAMDSupport)
                {
                    ct = (int)_adlInterfaceClient.GetColorTemperature();
                }
                // Unlike CheckCT, this does not branch on the model: the expected value is the
                // eye-care color when on and the display color when off.
                int utemp = _isEyeModeOn ? this._nUserSetECMColor : this._nUserSetDisplayColor;
                if (ct != utemp)
                {
                    CTs = new int[3] { utemp, ct, 2 };
                    if (_hNotify != null)
                    {
                        _hNotify.Set();
                    }
                }
            }
            UpdateReg();
        }

        /// <summary>
        /// Fires at a sunrise or sunset boundary; UpdateSunsetSunRise switches eye mode for the new
        /// phase and rearms this one-shot timer for the next one.
        /// </summary>
        private void ScheduleTimerCallback(object state)
        {
            lock (UpdateLock)
            {
                UpdateSunsetSunRise();
                if (_isMyScheduleOn && _regNotify != null)
                {
                    _regNotify.Set();
                }
            }
        }

        /// <summary>
        /// Wraps the counter to 0 before the increment could overflow, then starts CheckCT with the
        /// new number; a thread started for the previous number, say 7, ends at its next check once
        /// the counter reads 8.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            if (_nUpdateNum >= int.MaxValue)
            {
                _nUpdateNum = 0;
            }
            Thread thread = new Thread(new ParameterizedThreadStart(CheckCT));
            thread.Start(++_nUpdateNum);
            LogUtil.Logger.Info($"Receive Display Change Event: {_nUpdateNum}");
        }

        /// <summary>
        /// Handed to a new thread so the SystemEvents thread is not blocked by UpdateLock and the
        /// 500 ms sleep in TimeChangedEvent.
        /// </summary>
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            LogUtil.Logger.Info("Receive Time Change Event c#");
            var thread = new Thread(() => { TimeChangedEvent(); });
            thread.Start();
        }

        /// <summary>
        /// Native device-change callback; it starts a CheckCT generation only for the
        /// ColorCalibration backend, though the counter is wrapped in every case.
        /// </summary>
        private void DeviceChangedEvent()
        {
            if (_nUpdateNum >= int.MaxValue)
            {
                _nUpdateNum = 0;
            }
            if (_isInWhiteList)
            {
                Thread thread = new Thread(new ParameterizedThreadStart(CheckCT));
                thread.Start(++_nUpdateNum);
                LogUtil.Logger.Info($"Receive Device Change Event: {_nUpdateNum}");
            }
        }

        /// <summary>
        /// Reached from both the managed TimeChanged handler and the native time-change callback;
        /// it recomputes the schedule under UpdateLock and holds the lock for another 500 ms before
        /// clearing _timechangeSign.
        /// </summary>
        private void TimeChangedEvent()
        {
            LogUtil.Logger.Info("Receive Time Change Event");
            try
            {
                lock (UpdateLock)
                {
                    if (_timechangeSign)
                    {
                        LogUtil.Logger.Info("another task is running, don't do anything");
                        return;
                    }
                    _timechangeSign = true;
                    UpdateSunsetSunRise();
                    if (_isMyScheduleOn && _regNotify != null)
                    {
                        _regNotify.Set();
                    }
                    Thread.Sleep(500);
                    _timechangeSign = false;
                }
            }
            catch (Exception e)
            {
                // The flag is cleared on failure too, so a later time change is not skipped.
                _timechangeSign = false;
                LogUtil.Logger.Error("TimeChangedEvent exception: " + e.Message);
            }

        }

        /// <summary>
        /// Builds six bytes from a fixed seed, the local base UTC offset with daylight saving, and
        /// the seconds elapsed since a fixed date divided by a constant. The elapsed count is split
        /// into four 7-bit digits, for example 20000 gives 32, 28, 1 and 0, and each is added to
        /// one byte. When a sum reaches 256, 128 is subtracted and 1 is carried to the next digit,
        /// so a byte of 240 plus 32 becomes 144 with a carry.
        /// </summary>
        private byte[] CaculateCurrentValue()
        {
            DateTime caseDate = DateTime.ParseExact("2018/01/12 11:00:00", "yyyy/MM/dd hh:mm:ss", CultureInfo.InvariantCulture);
            TimeZoneInfo localZone = TimeZoneInfo.Local;
            int isDLS = DateTime.Now.IsDaylightSavingTime() ? 1 : 0;
            float second = 26.85f;
            byte[] currentValue = new byte[] { 0x97, 0xea, 0xe2, 0xe9, 0x01, 0};
            // tz is derived from the base offset minus one during daylight saving, then feeds the
            // offset applied to the first byte; moving that byte out of 128..255 adjusts it by 128
            // and tz by one before tz is added to the second byte.
            int tz = 8 - localZone.BaseUtcOffset.Hours - isDLS;
            int offset = (int)(tz * 3600 / second - tz * 128);
            if (currentValue[0] + offset >= 256)
            {
                currentValue[0] = (byte)(currentValue[0] + offset - 128);
                tz++;
            }
            else if (currentValue[0] + offset < 128)
            {
                currentValue[0] = (byte)(currentValue[0] + offset + 128);
                tz--;
            }
            else
            {
                currentValue[0] = (byte)(currentValue[0] + offset);
            }
            currentValue[1] += (byte)tz;
            TimeSpan ts2 = DateTime.Now - caseDate;
            int ct = (int)(ts2.TotalSeconds / second);
            int temp0 = ct % 128;
            int temp1 = ct / 128 % 128;
            int temp2 = ct / 128 / 128 % 128;
            int temp3 = ct / 128 / 128 / 128 % 128;
            if (currentValue[0] + temp0 >= 256)
            {
                currentValue[0] = (byte)(currentValue[0] + temp0 - 128);
                temp1++;
            }
            else
            {
                currentValue[0] = (byte)(currentValue[0] + temp0);
            }
            if (currentValue[1] + temp1 >= 256)
            {
                currentValue[1] = (byte)(currentValue[1] + temp1 - 128);
                temp2++;
            }
            else
            {
                currentValue[1] = (byte)(currentValue[1] + temp1);
            }

            if (currentValue[2] + temp2 >= 256)
            {
                currentValue[2] = (byte)(currentValue[2] + temp2 - 128);
                temp3++;
            }
            else
            {
                currentValue[2] = (byte)(currentValue[2] + temp2);
            }
            currentValue[3] = (byte)(currentValue[3] + temp3);
            return currentValue;
        }

        /// <summary>
        /// Writes the Windows night-light state blob under nightLightStateRegPath, built from fixed bytes, the
        /// current FILETIME and CaculateCurrentValue. enabled adds two bytes; without them the blob
        /// is the off form. It is only called with false, on first run.
        /// </summary>
        private void SetImmediateButton(bool enabled)
        {
            try
            {
                // Opened writable; if the key does not exist nothing is written and no error is
                // logged.
                using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(nightLightStateRegPath, true))
                {
                    if (hKey != null)
                    {
                        List<byte> dataList = new List<byte>();
                        byte[] data = new byte[] { 0x02, 0, 0, 0 };
                        dataList.AddRange(data);
                        // Eight bytes of the current local time as a FILETIME, so each write
                        // carries a new timestamp.
                        byte[] fileTime = BitConverter.GetBytes(DateTime.Now.ToFileTime());
                        dataList.AddRange(fileTime);
                        byte[] data2 = new byte[] { 0x00, 0, 0, 0, 0x43, 0x42, 0x01, 0 };
                        dataList.AddRange(data2);
                        if (enabled)
                        {
                            byte[] dataOn = new byte[] { 0x10, 0 };
                            dataList.AddRange(dataOn);
                        }
                        byte[] data3 = new byte[] { 0xd0, 0x0a, 0x02, 0xc6, 0x14, 0x80, 0x80, 0x80, 0x80 };
                        dataList.AddRange(data3);
                        byte[] currentValue = CaculateCurrentValue();
                        dataList.AddRange(currentValue);
                        byte[] resArry = dataList.ToArray();

                        hKey.SetValue("Data", resArry);
                        hKey.Close();
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("SetImmediateButton exception: " + e.Message);
            }
        }

        /// <summary>
        /// Records a requested temperature and queues it for the worker. In legacy mode any color
        /// request also turns eye mode and the user flag off and becomes the display color; in
        /// version-3 mode it fills the eye-care or display slot per isECM, applied at once whatever
        /// the eye mode state.
        /// </summary>
        private void UpdateColorTemp(int temp, bool isECM)
        {
            try
            {
                if (!_bVersion3)
                {
                    CTs = new int[3] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                    _isEyeModeOn = false;
                    _userSetECMStatus = false;
                    _nUserSetDisplayColor = temp;
                }
                else
                {
                    if (isECM)
                    {
                        CTs = new int[3] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                        _nUserSetECMColor = temp;
                    }
                    else if (!isECM)
                    {
                        CTs = new int[3] { temp, _nUserSetColor, _bRemove ? 1 : 0 };
                        _nUserSetDisplayColor = temp;
                    }
                }
                // Set after the triple is built, so the queued current element is the previous
                // active color; the worker replaces that element with a real reading anyway.
                _nUserSetColor = temp;
                if (_hNotify != null)
                {
                    _hNotify.Set();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("UpdateColorTemp exception: " + e.Message);
            }
        }
        /// <summary>
        /// Persists the seven tracked values under the add-in key, creating it if needed.
        /// _errorCode becomes 0 only when all writes succeed; an exception is logged and leaves it
        /// unchanged.
        /// </summary>
        private void UpdateReg()
        {
            try
            {
                using (var hkey = Registry.CurrentUser.CreateSubKey(addinRegPath))
                {
                    if (hkey != null)
                    {
                        hkey.SetValue(regEyeModeState, _isEyeModeOn ? 1 : 0);
                        hkey.SetValue(regTempuserSet, _nUserSetECMColor);
                        hkey.SetValue(regTempDisplay, _nUserSetDisplayColor);
                        hkey.SetValue(regMyScheduleState, _isMyScheduleOn ? 1 : 0);
                        hkey.SetValue(regUserSetStatus, _userSetECMStatus ? 1 : 0);
                        hkey.SetValue(regVersion3, _bVersion3.ToString());
                        hkey.SetValue(regEffectLabel, _effectLabel);
                        hkey.Close();
                        _errorCode = 0;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("UpdateReg exception: " + e.Message);
            }
        }
        /// <summary>
        /// One-time migration: values present under the plugin key are copied one by one, and only
        /// when the add-in key does not exist yet, so once migrated or written the add-in values
        /// take precedence.
        /// </summary>
        private void UpdateRegisterFromPlugin()
        {
            using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(pluginRegPath))
            {
                RegistryKey hKey2 = Registry.CurrentUser.OpenSubKey(addinRegPath);
                if (hKey2 == null && hKey != null && hKey2 == null)
                {
                    hKey2 = Registry.CurrentUser.CreateSubKey(addinRegPath);
                    if (hKey2 != null)
                    {
                        if (hKey.GetValue(regTempuserSet) != null)
                        {
                            hKey2.SetValue(regTempuserSet, hKey.GetValue(regTempuserSet));
                        }
                        if (hKey.GetValue(regTempDisplay) != null)
                        {
                            hKey2.SetValue(regTempDisplay, hKey.GetValue(regTempDisplay));
                        }
                        if (hKey.GetValue(regEyeModeState) != null)
                        {
                            hKey2.SetValue(regEyeModeState, hKey.GetValue(regEyeModeState));
                        }
                        if (hKey.GetValue(regMyScheduleState) != null)
                        {
                            hKey2.SetValue(regMyScheduleState, hKey.GetValue(regMyScheduleState));
                        }
                        if (hKey.GetValue(regUserSetStatus) != null)
                        {
                            hKey2.SetValue(regUserSetStatus, hKey.GetValue(regUserSetStatus));
                        }
                        if (hKey.GetValue(regFirstRun) != null)
                        {
                            hKey2.SetValue(regFirstRun, hKey.GetValue(regFirstRun));
                        }
                        if (hKey.GetValue(regVersion3) != null)
                        {
                            hKey2.SetValue(regVersion3, hKey.GetValue(regVersion3));
                        }
                        if (hKey.GetValue(regEffectLabel) != null)
                        {
                            hKey2.SetValue(regEffectLabel, hKey.GetValue(regEffectLabel));
                        }
                        hKey2.Close();
                        hKey.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Same one-time migration for the FromBG value, done only when the plugin BG key holds it
        /// and the add-in BG key is missing.
        /// </summary>
        private void UpdateBGRegisterFromPlugin()
        {
            using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(pluginRegBGPath))
            {
                RegistryKey hKey2 = Registry.CurrentUser.OpenSubKey(addinRegBGPath);
                if (hKey2 == null && hKey != null)
                {
                    hKey2 = Registry.CurrentUser.CreateSubKey(addinRegBGPath);
                    if (hKey2 != null && hKey.GetValue(regFromBG) != null)
                    {
                        hKey2.SetValue(regFromBG, hKey.GetValue(regFromBG));

                        hKey2.Close();
                        hKey.Close();
                    }
                }
            }
        }
        /// <summary>
        /// Writes ECMUpgradeDone = 1 only when it is absent, and only then sets
        /// _pluginToAddinOnceLabel, so the session registration in GetRegSettings happens once per
        /// user profile. It creates the add-in key, which is why migration runs before it.
        /// </summary>
        private void SetECMUpgradeLabel()
        {
            try
            {
                using (var hkey = Registry.CurrentUser.CreateSubKey(addinRegPath))
                {
                    if (hkey != null && hkey.GetValue(regECMUpgradeDone) == null)
                    {
                        hkey.SetValue(regECMUpgradeDone, 1);
                        hkey.Close();
                        _pluginToAddinOnceLabel = true;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("UpdateRegValue exception: " + e.Message);
            }
        }
        /// <summary>
        /// Loads persisted state at start-up. It reads the backend's current temperature first,
        /// restores schedule, user flag, colors and model, writes the night-light state on first
        /// run, checks location permission with that temperature, and for ColorCalibration queues
        /// the restored color. When the add-in key is missing it only checks permission and records
        /// FirstRun as "False".
        /// </summary>
        private void GetRegSettings()
        {
            using (RegistryKey hKey = Registry.CurrentUser.OpenSubKey(addinRegPath, true))
            {
                if (hKey != null)
                {
                    int intialCt = 0;
                    if (_isInWhiteList)
                    {
                        intialCt = (int)_colorCalibration.GetColorTemperature(true);
                    }
                    else if (_isIntelIGCLSupport || _isIntelCUISupport)
                    {
                        intialCt = (int)_intelInterfaceClient.GetColorTemperature();
                        // A zero reading at start marks the apply as failed so the first schedule
                        // pass reapplies eye mode.
                        if (intialCt == 0)
                        {
                            _isSetFailed = true;
                        }
                    }
                    else if (_isAMDSupport)
                    {
                        intialCt = (int)_adlInterfaceClient.GetColorTemperature();
                    }

                    _isMyScheduleOn = (int)(hKey.GetValue(regMyScheduleState, 0)) == 1 ? true : false;
                    _userSetECMStatus = (int)(hKey.GetValue(regUserSetStatus, 0)) == 1 ? true : false;
                    CommonRequest.RequestKeepAlive();
                    if (_pluginToAddinOnceLabel)
                    {
                        RegisterUndelayedSessionChangeEvent(true);
                    }
                    int tempUserset = (int)hKey.GetValue(regTempuserSet, -1);
                    int tempDisplay = (int)hKey.GetValue(regTempDisplay, -1);
                    _isEyeModeOn = (int)(hKey.GetValue(regEyeModeState, 0)) == 1 ? true : false;
                    _bVersion3 = ((string)(hKey.GetValue(regVersion3, string.Empty))) == "True" ? true : false;
                    _effectLabel = (int)(hKey.GetValue(regEffectLabel, 0));

                    // The stored ECM value and the display value below both accept
                    // 1200.._nOOBEValueFor3, as SetColorTemp does. Both are
                    // rounded down to hundreds, and out-of-range values are deleted.
                    if (tempUserset >= 1200 && tempUserset <= _nOOBEValueFor3)
                    {
                        tempUserset = tempUserset / 100 * 100;
                        if (_bVersion3)
                        {
                            _nUserSetECMColor = tempUserset;
                            if (_isEyeModeOn)
                            {
                                _nUserSetColor = tempUserset;
                            }
                        }
                        else
                        {
                            // In legacy mode the stored eye-care value also becomes the display
                            // color, unless eye mode was on by explicit user choice.
                            if (!_isEyeModeOn || (_isEyeModeOn && !_userSetECMStatus))
                            {
                                _nUserSetDisplayColor = tempUserset;
                            }
                            _nUserSetECMColor = tempUserset;
                            _nUserSetColor = tempUserset;
                        }
                    }
                    else
                    {
                        hKey.DeleteValue(regTempuserSet, false);
                    }
                    if (tempDisplay >= 1200 && tempDisplay <= _nOOBEValueFor3)
                    {
                        tempDisplay = tempDisplay / 100 * 100;
                        if (_bVersion3)
                        {
                            _nUserSetDisplayColor = tempDisplay;
                            if (!_isEyeModeOn)
                            {
                                _nUserSetColor = tempDisplay;
                            }
                        }
                        else
                        {
                            // In legacy mode an in-range display value overrides the active color
                            // set just above.
                            _nUserSetColor = tempDisplay;
                            _nUserSetDisplayColor = tempDisplay;
                        }
                    }
                    else
                    {
                        hKey.DeleteValue(regTempDisplay, false);
                    }
                    // A missing FirstRun falls back to the current field value, which is "True" on
                    // the first start, so the first run writes "False" and then the off-form
                    // night-light state.
                    _bFirstRun = ((string)(hKey.GetValue(regFirstRun, _bFirstRun.ToString()))) == "True" ? true : false;
                    if (_bFirstRun)
                    {
                        _bFirstRun = false;
                        hKey.SetValue(regFirstRun, _bFirstRun.ToString());
                        SetImmediateButton(false);
                    }
                    hKey.Close();
                    GetLocationPermission(intialCt);
                    // The color to restore depends on the model: version 3 picks the eye-care or
                    // display color, legacy picks DEFAULTECMVALUE or the active color.
                    int utemp = _bVersion3 ? (_isEyeModeOn ? _nUserSetECMColor : _nUserSetDisplayColor) : (_isEyeModeOn ? DEFAULTECMVALUE : _nUserSetColor);
                    if (_isInWhiteList)
                    {
                        if (_isEyeModeOn || (utemp != intialCt))
                        {
                            // Example: version 3, eye mode off, display 5000 and a start reading
                            // of 6500 queue {5000, 6500, 3}; flag 3 reaches the ColorCalibration
                            // backend as 1.
                            CTs = new int[3] { utemp, intialCt == 0 ? utemp : intialCt, 3 };
                            if (_hNotify != null)
                            {
                                _hNotify.Set();
                            }
                        }
                    }
                    LogUtil.Logger.Info($"current ct: {intialCt}, user set ct: {utemp}");
                }
                else
                {
                    GetLocationPermission(DEFAULTOOBE);

                    _bFirstRun = false;

                    using (var hkey = Registry.CurrentUser.CreateSubKey(addinRegPath))
                    {
                        if (hkey != null)
                        {
                            hkey.SetValue(regFirstRun, _bFirstRun.ToString());

                            hkey.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads CurrentBuildNumber from HKLM and compares it numerically with 22000; a missing key
        /// or value gives false.
        /// </summary>
        private bool IsWindows11OrGreater()
        {
            bool bWindows11OrGreater = false;
            using (RegistryKey hKey = Registry.LocalMachine.OpenSubKey(windowsCurrentVersionRegistryKey))
            {
                if (hKey != null)
                {
                    var buildNumber = hKey.GetValue(windowsBuildNumberRegistryValue);
                    if (buildNumber != null && Convert.ToInt32(buildNumber) >= WIN11Number)
                    {
                        bWindows11OrGreater = true;
                    }
                    hKey.Close();
                }
            }
            return bWindows11OrGreater;
        }

        #endregion Internal Methods
        /// <summary>
        /// Holder whose explicit static constructor delays creating the instance until Nested is
        /// first touched, which the CLR runs once and thread-safely.
        /// </summary>
        private class Nested
        {
            internal static readonly NightLight Instance;

            static Nested()
            {
                Instance = new NightLight();
            }
        }

        /// <summary>
        /// P/Invoke declarations for kernel32 event and wait calls and advapi32 registry open and
        /// change-notify calls, resolved only from System32.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

            [DllImport("kernel32.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern uint WaitForMultipleObjects(uint nCount, IntPtr[] lpHandles, bool bWaitAll, uint dwMilliseconds);

            [DllImport("kernel32.dll", SetLastError = true)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

            [DllImport("Advapi32.dll")]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int RegNotifyChangeKeyValue(IntPtr hKey, bool watchSubtree, int notifyFilter,
                                              IntPtr hEvent, bool asynchronous);

            [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
            [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
            internal static extern int RegOpenKeyEx(
            UInt32 hKey,
            string lpSubKey,
            RegOption dwOptions,
            RegSAM samDesired,
            ref IntPtr phkResult);

            /// <summary>
            /// Option flags passed as dwOptions to RegOpenKeyEx; StartRegMonitor uses the
            /// PInvokeHelper counterpart of NonVolatile.
            /// </summary>
            [FlagsAttribute]
            public enum RegOption
            {
                NonVolatile = 0x00000000,

                Volatile = 0x00000001,

                CreateLink = 0x00000002,

                BackupRestore = 0x00000004,

                OpenLink = 0x00000008,
            }

            /// <summary>
            /// Access rights for RegOpenKeyEx; WOW64_32Key and WOW64_64Key select the 32-bit or
            /// 64-bit registry view, and Notify is the right that change notification needs.
            /// </summary>
            [FlagsAttribute]
            public enum RegSAM
            {
                QueryValue = 0x00000001,
                SetValue = 0x00000002,
                CreateSubKey = 0x00000004,
                EnumerateSubKeys = 0x00000008,
                Notify = 0x00000010,
                CreateLink = 0x00000020,
                WOW64_32Key = 0x00000200,
                WOW64_64Key = 0x00000100,
                WOW64_Res = 0x00000300,
                Read = 0x00020019,
                Write = 0x00020006,
                Execute = 0x00020019,
                AllAccess = 0x000f003f
            }
        }

        enum OSVersion
        {
            Other,
            RS3,
            RS4
        }

    }
}
