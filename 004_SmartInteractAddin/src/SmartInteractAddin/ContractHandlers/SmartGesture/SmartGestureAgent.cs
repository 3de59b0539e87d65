/*
 * Keeps the per-user on/off state of three gesture inputs (touchpad, touch panel, Tof), passes it
 * to SmartGestureWrapper, and starts or stops the gesture monitor. A single lazily built instance
 * first checks device support and the UI package, then reads capabilities and the saved states
 * from the registry. SetFeatureStatus changes one state, saves all three and decides the monitor
 * again. Recover and Reset repeat or undo that setup when the package is installed or removed.
 * After each monitor decision, CommonRequest.RequestKeepAlive makes the host's keep-alive follow
 * the monitor flag.
 */
using System;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using Microsoft.Win32;

namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureAgent
    {
        private const string SmartGestureRegPath = "SOFTWARE\\Evritra\\VantageService\\AddinData\\SmartInteractAddin\\SmartGesture";
        private const string PadStatusKey = "PadStatus";
        private const string PanelStatusKey = "PanelStatus";
        private const string TofStatusKey = "TofStatus";
        private const string TofCapKey = "TofCap";
        /// <summary>
        /// Static so that GetAliveStatus can read it without an instance. It is read and written
        /// under _updateLock.
        /// </summary>
        private static bool _monitorRunning = false;

        /// <summary>
        /// Capabilities stay 0 until UpdateStatus runs, and UpdateStatus runs only after both the
        /// device check and the package check pass.
        /// </summary>
        private int _padCap;
        private int _panelCap;
        private int _tofCap;
        /// <summary>
        /// Pad and panel default to on and Tof to off. These defaults survive when the registry key
        /// or a value is missing, because they are passed as GetValue fallbacks.
        /// </summary>
        private int _padStatus = 1;
        private int _panelStatus = 1;
        private int _tofStatus;
        private static object _updateLock = new Object();

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds only one instance, even when the first calls
        /// happen at the same time. The constructor's checks therefore run once per process.
        /// </summary>
        private static Lazy<SmartGestureAgent> _instance = new Lazy<SmartGestureAgent>(() => new SmartGestureAgent());

        /// <summary>
        /// _deviceSupport is the bitwise OR of the two flags. For example, touch 1 and Tof 0 give
        /// 1, which passes the "== 1" checks below.
        /// </summary>
        private int _deviceSupport = 0;
        private int _tofSuppport = 0;
        private int _touchSupport = 0;
        private bool _vantageSatisfied = false;

        private SmartGestureAgent()
        {
            Initialize();
        }

        /// <summary>
        /// Holds the outcome of the last setup attempt: either a reason string or "Succeed".
        /// </summary>
        public string ErrorDescription { get; private set; }

        public static SmartGestureAgent GetInstance()
        {
            return _instance.Value;
        }

        /// <summary>
        /// Static so that CommonRequest can ask without building the agent.
        /// </summary>
        public static Boolean GetAliveStatus()
        {
           
            lock (_updateLock)
            {
                return _monitorRunning;
            }
        }

        /// <summary>
        /// Copies all six values inside one lock, so the caller gets a consistent snapshot even
        /// while SetFeatureStatus runs.
        /// </summary>
        public void GetFeatureStatus(ref int padCap, ref int panelCap, ref int tofCap, ref int padstatus, ref int panelstatus, ref int tofstatus)
        {
            try
            {
                lock (_updateLock)
                {
                    padCap = _padCap;
                    panelCap = _panelCap;
                    tofCap = _tofCap;
                    padstatus = _padStatus;
                    panelstatus = _panelStatus;
                    tofstatus = _tofStatus;
                }
            }catch(Exception ex)
            {
                LogUtil.Logger.Error("GetFeatureStatus:" + ex.Message);
            }
            
        }

        /// <summary>
        /// Returns false without changing anything if the device is unsupported or the package
        /// check has not passed. The type value is matched against SmartGestureWrapper.TouchPad,
        /// TouchPanel and Tof. An unknown type changes no field, but still saves the states and
        /// forwards (type, value) to the wrapper. The monitor should run while at least one input
        /// is both capable and on. For example, pad cap 1 with pad status 1 starts it even when
        /// panel and Tof are off. Setting the last such input to 0 stops it.
        /// </summary>
        public bool SetFeatureStatus(int type, int value)
        {
            if (_deviceSupport != 1 || !_vantageSatisfied)
            {
                LogUtil.Logger.Info("Device is not supported or Vantage is not satisfied");
                return false;
            }
            lock (_updateLock)
            {
                switch (type)
                {
                    case SmartGestureWrapper.TouchPad:
                        _padStatus = value;
                        break;
                    case SmartGestureWrapper.TouchPanel:
                        _panelStatus = value;
                        break;
                    case SmartGestureWrapper.Tof:
                        _tofStatus = value;
                        break;
                    default:
                        break;
                }
                // All three states are written to the registry, not only the one that changed.
                UpdateReg();
                SmartGestureWrapper.UpdateGestureSettings(type, value);

                if ((_padCap == 1 && _padStatus == 1) || (_panelCap == 1 && _panelStatus == 1) || (_tofCap == 1 && _tofStatus == 1))
                {
                    // The monitor starts only when it is not already running, so repeated sets do
                    // not start it twice. The stop branch below runs whatever the flag's current
                    // value.
                    if (_monitorRunning == false)
                    {
                        SmartGestureWrapper.StartGestureMonitor();
                        _monitorRunning = true;
                        LogUtil.Logger.Info("Start monitor");
                    }
                }
                else
                {
                    SmartGestureWrapper.StopGestureMonitor();
                    _monitorRunning = false;
                    LogUtil.Logger.Info("Stop monitor");
                }
            }

            // This runs after the lock is released. RequestKeepAlive reads the flag through
            // GetAliveStatus, which takes _updateLock again.
            CommonRequest.RequestKeepAlive();
            return true;
        }

        /// <summary>
        /// Runs the package check and UpdateStatus again after an install. Device support is taken
        /// from construction and is not checked again.
        /// </summary>
        public void Recover()
        {
            if (_deviceSupport != 1)
            {
                return;
            }
            _vantageSatisfied = SmartGestureHelper.UIInstallCheck(SmartGestureHelper.VantageFamilyName);
            if (!_vantageSatisfied)
            {
                LogUtil.Logger.Info("Vantage is not installed or the version is smaller than 3.11");
                ErrorDescription = "Vantage is not installed or the version is smaller than 3.11";
                return;
            }
            UpdateStatus();
            ErrorDescription = "Succeed";
        }

        /// <summary>
        /// Clearing _vantageSatisfied makes SetFeatureStatus refuse changes until Recover succeeds.
        /// Stored states and capabilities are kept, and Recover reloads them.
        /// </summary>
        public void Reset()
        {
            lock (_updateLock)
            {
                _vantageSatisfied = false;
                ErrorDescription = "Vantage is not installed";
                _monitorRunning = false;
            }

            // After the flag is cleared, RequestKeepAlive cancels keep-alive unless the
            // night-light schedule is on.
            SmartGestureWrapper.StopGestureMonitor();
            LogUtil.Logger.Info("Stop monitor");
            CommonRequest.RequestKeepAlive();
        }

        /// <summary>
        /// Called from AddinEntry.OnExiting when the host shuts the add-in down.
        /// </summary>
        public void Uninit()
        {
            SmartGestureWrapper.UninitTofFusion();
            LogUtil.Logger.Info("Uninit");
        }

        /// <summary>
        /// Capabilities are queried only for the supported kinds and then masked with the support
        /// flags. For example, touch 1 and Tof 0, with the wrapper reporting pad 1 and panel 0,
        /// give pad 1, panel 0 and Tof 0, whatever _tofCap held before.
        /// </summary>
        private void UpdateStatus()
        {
            if (_touchSupport == 1)
            {
                SmartGestureWrapper.GetTouchCapability(ref _padCap, ref _panelCap);
            }
            if (_tofSuppport == 1)
            {
                SmartGestureWrapper.GetTofCapability(ref _tofCap);
            }
            _padCap &= _touchSupport;
            _panelCap &= _touchSupport;
            _tofCap &= _tofSuppport;
            LogUtil.Logger.Info(string.Format("get capability:  pad: {0}, panel {1}, tof {2}", _padCap, _panelCap, _tofCap));
            lock (_updateLock)
            {
                try
                {
                    // OpenSubKey returns null when the key does not exist yet, for example before
                    // the first SetFeatureStatus, and the defaults stay. The (int) cast throws if
                    // a value has another registry type. The catch then logs, and states read
                    // before that point are kept.
                    using (RegistryKey smartGestureKey = Registry.CurrentUser.OpenSubKey(SmartGestureRegPath))
                    {
                        if (smartGestureKey != null)
                        {
                            _padStatus = (int)smartGestureKey.GetValue(PadStatusKey, _padStatus);
                            _panelStatus = (int)smartGestureKey.GetValue(PanelStatusKey, _panelStatus);
                            _tofStatus = (int)smartGestureKey.GetValue(TofStatusKey, _tofStatus);
                            smartGestureKey.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("get reg value failed:" + ex.Message);
                }
                LogUtil.Logger.Info(string.Format("get status: pad: {0}, panel: {1}, tof: {2}", _padStatus, _panelStatus, _tofStatus));
                // All three states go to the wrapper, even for inputs without a capability.
                SmartGestureWrapper.UpdateGestureSettings(SmartGestureWrapper.TouchPad, _padStatus);
                SmartGestureWrapper.UpdateGestureSettings(SmartGestureWrapper.TouchPanel, _panelStatus);
                SmartGestureWrapper.UpdateGestureSettings(SmartGestureWrapper.Tof, _tofStatus);

                if ((_padCap == 1 && _padStatus == 1) || (_panelCap == 1 && _panelStatus == 1) || (_tofCap == 1 && _tofStatus == 1))
                {
                    if (_monitorRunning == false)
                    {
                        SmartGestureWrapper.StartGestureMonitor();
                        _monitorRunning = true;
                        LogUtil.Logger.Info("Start monitor");
                    }
                }
                else
                {
                    SmartGestureWrapper.StopGestureMonitor();
                    _monitorRunning = false;
                    LogUtil.Logger.Info("Stop monitor");
                }
                // This call happens while _updateLock is held. It works because Monitor locks are
                // reentrant on the same thread.
                CommonRequest.RequestKeepAlive();
            }
        }

        /// <summary>
        /// CreateSubKey opens the key, or creates it if it is missing. SetValue with an int stores
        /// each state as a DWORD, which UpdateStatus later reads back with its (int) cast. Failures
        /// are logged at Info level and do not stop SetFeatureStatus.
        /// </summary>
        private void UpdateReg()
        {
            try
            {
                using (RegistryKey smartGestureKey = Registry.CurrentUser.CreateSubKey(SmartGestureRegPath))
                {
                    if (smartGestureKey != null)
                    {
                        smartGestureKey.SetValue(PadStatusKey, _padStatus);
                        smartGestureKey.SetValue(PanelStatusKey, _panelStatus);
                        smartGestureKey.SetValue(TofStatusKey, _tofStatus);
                        smartGestureKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("update reg failed:" + ex.Message);
            }
        }

        /// <summary>
        /// The steps run in order: device check, package check, then UpdateStatus. An early return
        /// leaves the monitor stopped and _vantageSatisfied false, so SetFeatureStatus refuses
        /// until a later Recover succeeds.
        /// </summary>
        private void Initialize()
        {
            SmartGestureHelper.IsDeviceMatch(ref _touchSupport, ref _tofSuppport);
            _deviceSupport = _touchSupport | _tofSuppport;
            if (_deviceSupport != 1)
            {
                LogUtil.Logger.Info("Device is not supported");
                ErrorDescription = "Device is not supported";
                return;
            }
            _vantageSatisfied = SmartGestureHelper.UIInstallCheck(SmartGestureHelper.VantageFamilyName);
            if (!_vantageSatisfied)
            {
                LogUtil.Logger.Info("Vantage is not installed or the version is smaller than 3.11");
                ErrorDescription = "Vantage is not installed or the version is smaller than 3.11";
                return;
            }
            UpdateStatus();
            ErrorDescription = "Succeed";
        }
    }
}
