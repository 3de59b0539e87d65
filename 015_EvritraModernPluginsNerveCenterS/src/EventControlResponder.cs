/*
 * Turns operating-system notifications into ControlManager events for the plugin. The first read
 * of Instance builds a single object, and building it does four things: it starts a background
 * thread that waits on a game-detect handle, watches a current-user registry value, registers a
 * suspend/resume callback with the power API, and starts a window message pump whose handler is
 * WindowsMesasge. Power, device-change and session messages are decoded there, sometimes written
 * to the registry, and mapped to EventType values passed to ControlManager.HandleEvent. The broker
 * and event-client handlers do the same for install, uninstall, logon, device and session events
 * that arrive as EventReaction objects. The monitor-on path replays PowerNotifyCallback and
 * signals the game-detect handle, so the message handler and the thread share that handle.
 */
using Evritra.Modern.Contracts.Broker;
using Evritra.Modern.Contracts.GameDetect;
using Evritra.Modern.Contracts.SystemEvent.EventClient;
using Evritra.Modern.CoreTypes.Events.EnergyStar;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.Plugins.GamingUtilities;
using static Evritra.Modern.Plugins.GamingUtilities.Win32;
using Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    /// <summary>
    ///  Listens for window messages, sleep/wake notifications and system events and forwards them to the control manager.
    /// </summary>
    class EventControlResponder
    {
        /// <summary>
        /// DEVICE_NOTIFY_CALLBACK tells PowerRegisterSuspendResumeNotification that the recipient
        /// is a callback structure rather than a window handle.
        /// </summary>
        private const uint DEVICE_NOTIFY_CALLBACK = 2;
        /// <summary>
        /// Event codes received as the type argument of PowerNotifyCallback; any other code is
        /// logged and ignored.
        /// </summary>
        private const int PBT_APMSUSPEND = 4;
        private const int PBT_APMRESUMESUSPEND = 7;
        private const int PBT_APMRESUMEAUTOMATIC = 18;

        /// <summary>
        /// Message identifiers switched on in WindowsMesasge. The power-broadcast wparam is
        /// compared with PbtPowerSettingChange and the session-change wparam with WtsSessionUnlock.
        /// </summary>
        private const int WmPowerBroadcast = 0x0218;
        private const int WmDeviceChange = 0x0219;
        private const int WmWtsSessionChange = 0x02B1;
        private const int PbtPowerSettingChange = 0x8013;
        private const int WtsSessionUnlock = 0x8;
        /// <summary>
        /// Possible values of the 32-bit data in an AC/DC power source change; any other value
        /// raises no event.
        /// </summary>
        private const uint PowerSourceAC = 0;
        private const uint PowerSourceDC = 1;
        /// <summary>
        /// Only a device header of this type is re-read as a device interface record that carries a
        /// class GUID.
        /// </summary>
        private const uint DbtDevtypDeviceInterface = 5;
        /// <summary>
        /// Compared with DbtEventValue in OnDeviceChanged, where arrival and removal lead to the
        /// same event.
        /// </summary>
        private const int DbtDeviceArrival = 0x8000;
        private const int DbtDeviceRemoveComplete = 0x8004;

        /// <summary>
        /// Local-machine key where the latest power source is stored as 0 for AC or 1 for DC.
        /// </summary>
        private const string ACDCModeChangeEventPath = @"SOFTWARE\Evritra\ImController\PluginData\GamingPlugin\Event\Common\ACDCModeChangeEvent";
        private const string ACDCModeValueName = "ACDCMode";
        /// <summary>
        /// Current-user value watched by RegisterAutoSettingsStatusEvent; a nonzero value means
        /// game detection should be enabled.
        /// </summary>
        private const string AutoEnableKeyLockPath = @"SOFTWARE\Evritra\ImController\PluginData\GamingPlugin\Data\AutoEnableSettings\AutoEnableKeyLock";
        private const string AutoEnableKeyLockValue = "AutoEnableKeyLock";

        /// <summary>
        /// Lazily created single instance; creation is guarded by SynObject.
        /// </summary>
        private static EventControlResponder _instance = null;
        private ControlManager _controlManageInstance;
        private WindowsMessageWatcher msgWatcher;
        /// <summary>
        /// Kept as a field, so the structure and its callback delegate stay referenced by the
        /// instance while the native registration can call back.
        /// </summary>
        private DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS _recipient;
        private CancellationTokenSource _stoppedSource;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Auto-reset handle: each Set wakes ThreadGameDetectEvent for one pass. It is created in
        /// RegisterGameDetectEvent, which the constructor runs before the message pump starts, so
        /// WindowsMesasge finds it already assigned.
        /// </summary>
        public EventWaitHandle m_gamedetecthandle;
        /// <summary>
        /// Holds the handle returned by the suspend/resume registration; its release delegate
        /// unregisters that handle, and the finalizer calls Release.
        /// </summary>
        private AutoRelease _registrationHandle = new AutoRelease(h =>
        {
            GamingUtilities.Win32.PowerUnregisterSuspendResumeNotification(h);
            return true;
        });

        private static readonly object SynObject = new object();

        /// <summary>
        /// ControlManager is fetched first because every handler forwards to it. Game-detect setup
        /// and the registry watch come before the power registration and the message pump, which
        /// are the sources of callbacks.
        /// </summary>
        private EventControlResponder()
        {
            _controlManageInstance = ControlManager.getInstance();

            RegisterGameDetectEvent();

            RegisterAutoSettingsStatusEvent();


            try
            {
                _recipient = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
                _recipient.Callback = PowerNotifyCallback;
                _recipient.Context = IntPtr.Zero;
                IntPtr handle = IntPtr.Zero;
                // A nonzero return or an exception is only logged, and construction continues to
                // the message pump. The returned handle is stored even when the call failed.
                uint ret = GamingUtilities.Win32.PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref _recipient, ref handle);
                _registrationHandle.Handle = handle;
                if (ret != 0)
                {
                    Logger.Log(Logger.LogSeverity.Debug, "EventControlResponder PowerRegisterSuspendResumeNotification false {0}", ret);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception EventControlResponder PowerRegisterSuspendResumeNotification:" + e.Message);
            }

            //registering window message

            msgWatcher = new WindowsMessageWatcher(WindowsMesasge);
            // From here on, window messages are delivered to WindowsMesasge.
            msgWatcher.StartMessagePump();

        }
        /// <summary>
        /// Runs when the instance is finalized, unregistering the suspend/resume notification
        /// through _registrationHandle.
        /// </summary>
        ~EventControlResponder()
        {
            _registrationHandle.Release();
        }

        public static EventControlResponder Instance
        {
            get
            {
                lock (SynObject)
                {
                    // Creation happens inside the lock, so concurrent first calls build only one
                    // instance. The whole constructor, including the pump start, runs under the
                    // lock.
                    return _instance ?? (_instance = new EventControlResponder());
                }
            }
        }

        /// <summary>
        /// Static callback for the native registration; it reaches ControlManager through
        /// getInstance because it has no instance. Both resume codes raise SystemResume, and only
        /// automatic resume first restarts data collection with "Resume". Suspend stops the timer
        /// before raising SystemSuspend. It always returns 0, and it is also called directly from
        /// the monitor-power handling with zero context and setting.
        /// </summary>
        static int PowerNotifyCallback(IntPtr context, int type, IntPtr setting)
        {

            Logger.Log(Logger.LogSeverity.Debug, "Device notify callback called: {0}", type);

            switch (type)
            {
                case PBT_APMRESUMEAUTOMATIC:
                case PBT_APMRESUMESUSPEND:


                    if (type == PBT_APMRESUMEAUTOMATIC)
                        ControlManager.getInstance().DataCollectionTimer("Resume");

                    ControlManager.getInstance().HandleEvent(EventType.SystemResume);

                    break;
                case PBT_APMSUSPEND:
                    ControlManager.getInstance().StopTimer();
                    ControlManager.getInstance().HandleEvent(EventType.SystemSuspend);

                    break;
                default:
                    break;
            }

            return 0;
        }
        /// <summary>
        /// Returns false for the three handled message kinds and true for all others; the "handled
        /// message end" log appears only in the false case. Exceptions in the power and device
        /// branches are caught, so those messages still return false.
        /// </summary>
        public bool WindowsMesasge(int msg, int wparam, IntPtr lparam)
        {
            bool ret = true;
           
            switch (msg)
            {
                case WmPowerBroadcast:
                    try
                    {
                        Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge WM_POWERBROADCAST {0:X}", wparam);

                        // Only power-setting-change broadcasts are decoded; other power broadcast
                        // codes are just logged.
                        if (wparam == PbtPowerSettingChange)
                        {

                            // lparam points at a POWERBROADCAST_SETTING; the setting GUID selects
                            // the branch, and Data holds that setting's value.
                            POWERBROADCAST_SETTING param = ConvertUnmanagedPtrtoPwrBroadcastSetting(lparam);

                            Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge PBT_POWERSETTINGCHANGE GUID {0}", param.PowerSetting);

                            if (param.PowerSetting.Equals(GUID_ACDC_POWER_SOURCE))
                            {
                                
                                // Reads the first four data bytes in machine byte order. For
                                // example, bytes 01 00 00 00 on a little-endian machine give 1,
                                // which selects the DC case.
                                UInt32 mode = BitConverter.ToUInt32(param.Data, 0);
                                Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge GUID_ACDC_POWER_SOURCE powcondition {0}", mode);

                                switch (mode)
                                {
                                    case PowerSourceAC:

                                        // The registry value is written before HandleEvent. If
                                        // CreateSubKey or SetValue throws, the catch below logs it
                                        // and the AC or DC event is not raised.
                                        RegistryKey regKey = Registry.LocalMachine.CreateSubKey(ACDCModeChangeEventPath);
                                        if (regKey != null)
                                        {
                                            regKey.SetValue(ACDCModeValueName, 0, RegistryValueKind.DWord);
                                            regKey.Close();
                                        }
                                        _controlManageInstance.HandleEvent(EventType.AC);

                                        break;
                                    case PowerSourceDC:

                                        RegistryKey regKey1 = Registry.LocalMachine.CreateSubKey(ACDCModeChangeEventPath);
                                        if (regKey1 != null)
                                        {
                                            regKey1.SetValue(ACDCModeValueName, 1, RegistryValueKind.DWord);
                                            regKey1.Close();
                                        }
                                        _controlManageInstance.HandleEvent(EventType.DC);
                                        
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else if (param.PowerSetting.Equals(GUID_ACTIVE_POWERSCHEME))
                            {
                                
                                // get active scheme guid
                                Guid guidActivated = new Guid(param.Data);

                                Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge GUID_ACTIVE_POWERSCHEME Active GUID {0}", guidActivated.ToString());

                                // A PowerScheme event is forwarded only once IsFinished reports
                                // true; otherwise the change is only logged.
                                if(_controlManageInstance.IsFinished())
                                {
                                    _controlManageInstance.HandleEvent(EventType.PowerScheme);
                                }

                            }
                            else if (param.PowerSetting.Equals(GUID_MONITOR_POWER_ON))
                            {
                                UInt32 powcondition = BitConverter.ToUInt32(param.Data, 0);

                                Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge GUID_MONITOR_POWER_ON powcondition={0} IsFinished={1}", powcondition, _controlManageInstance.IsFinished());

                                // Gated on IsFinished. A value of 1 replays the automatic-resume
                                // path (restart data collection, SystemResume) and wakes the
                                // game-detect thread, 0 replays the suspend path, and other values
                                // do nothing.
                                if (_controlManageInstance.IsFinished())
                                {

                                    if(powcondition == 1)
                                    {
                                        PowerNotifyCallback(IntPtr.Zero, PBT_APMRESUMEAUTOMATIC, IntPtr.Zero);

                                        // game detect enable event
                                        m_gamedetecthandle.Set();

                                    }
                                    else if (powcondition == 0)
                                    {
                                        PowerNotifyCallback(IntPtr.Zero, PBT_APMSUSPEND, IntPtr.Zero);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Log(Logger.LogSeverity.Error, "WindowsMesasge:" + e.Message);
                    }

                    // Every power broadcast returns false, whether or not its setting was
                    // recognized.
                    ret = false;
                    break;
                case WmDeviceChange:
                    
                    Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge WM_DEVICECHANGE {0}", wparam);

                    // A zero lparam skips decoding, but the message still counts as handled.
                    if (lparam != IntPtr.Zero)
                    {
                        try
                        {

                            Guid devGuid = System.Guid.Empty;
                            

                            // The common header is read first to learn the record type; only for a
                            // device interface is the same pointer re-read as the larger
                            // structure.
                            DEV_BROADCAST_HDR param = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lparam, typeof(DEV_BROADCAST_HDR));
                            Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge dbch_DeviceType {0}", param.dbch_DeviceType);

                            if (param.dbch_DeviceType == DbtDevtypDeviceInterface)
                            {
                                DEV_BROADCAST_DEVICEINTERFACE devInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lparam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
                                devGuid = devInterface.dbcc_classguid;

                                Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge WM_DEVICECHANGE devGuid {0}", devGuid.ToString());

                                // Mouse-class notifications raise MouseChange without checking
                                // wparam, so arrival and removal are treated alike.
                                if (devGuid.Equals(GUID_DEVCLASS_MOUSE))
                                {
                                    _controlManageInstance.HandleEvent(EventType.MouseChange);
                                }
                                else if (devGuid.Equals(GUID_DEVINTERFACE_DISPLAY))
                                {
                                    // Display changes act only when the GPU plug capability list
                                    // is non-empty. The returned status string is searched for
                                    // "true" to choose DispalyCardOn or DispalyCardOff, and GPU
                                    // info is reloaded in both cases.
                                    if (GSyncAgent.GetInstance().GetDGPUPlugCapability().capabilityList.Count > 0)
                                    {
                                        string dgpuStatus = GSyncAgent.GetInstance().NotifyDGPUStatus();
                                        Logger.Log(Logger.LogSeverity.Debug, "DevGuid GPU status={0}", dgpuStatus);

                                        if (dgpuStatus.Contains("true"))
                                        {
                                            _controlManageInstance.HandleEvent(EventType.DispalyCardOn);
                                        }
                                        else
                                        {
                                            _controlManageInstance.HandleEvent(EventType.DispalyCardOff);
                                        }

                                        GameDetectAgent.GetInstance().ReloadGPUInfo();
                                    }
                                    else
                                    {
                                        Logger.Log(Logger.LogSeverity.Debug, "DevGuid GPU not supported");
                                    }
                                    
                                   
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    ret = false;
                    break;
                case WmWtsSessionChange:
                    Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge WM_WTSSESSION_CHANGE {0}", wparam.ToString());

                        // Only a session unlock is acted on; it follows the same order as
                        // automatic resume, restarting data collection before raising
                        // SystemResume.
                        if(wparam == WtsSessionUnlock)
                        {
                        _controlManageInstance.DataCollectionTimer("Resume");
                        _controlManageInstance.HandleEvent(EventType.SystemResume);
                    }

                    ret = false;
                    break;

            }

            if(!ret)
            {
                Logger.Log(Logger.LogSeverity.Debug, "WindowsMesasge handled message end");
            }

            return ret;
        }



        /// <summary>
        /// Raises VangtageUninstall and returns a response that is already complete at 100 percent
        /// with keep-alive set to int.MaxValue.
        /// </summary>
        public Task<BrokerResponseTask> HandleUninstallAppAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Debug, "HandleUninstallAppAsync");
            _controlManageInstance.HandleEvent(EventType.VangtageUninstall);
            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                KeepAliveMinutes = int.MaxValue
            });
        }

        /// <summary>
        /// Same as HandleUninstallAppAsync but raises VangtageInstall.
        /// </summary>
        public Task<BrokerResponseTask> HandleInstallAppAsync(ContractRequest request, Func<string, bool> intermediateResponseFunction, CancellationToken cancellationToken)
        {
            Logger.Log(Logger.LogSeverity.Debug, "HandleInstallAppAsync");
            _controlManageInstance.HandleEvent(EventType.VangtageInstall);
            return Task.FromResult(new BrokerResponseTask
            {
                IsComplete = true,
                PercentageComplete = 100,
                KeepAliveMinutes = int.MaxValue
            });
        }

        #region System PowerEvent Register

        #region OnCase Methods
        /// <summary>
        /// Only the user-login trigger raises UserLogon; any other trigger is logged and gets the
        /// same fixed response.
        /// </summary>
        public async Task<EventResponse> OnUserLoginOrLogoff(EventReaction eventDetails)
        {

            Logger.Log(Logger.LogSeverity.Debug, "Event OK Return ");

            Logger.Log(Logger.LogSeverity.Debug, "Event Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);
            if (eventDetails.Trigger == Evritra.Modern.CoreTypes.Events.SystemEvent.SystemEventConstants.Get.UserLoginTriggerName)
            {
                _controlManageInstance.HandleEvent(EventType.UserLogon);
            }

            //Event response is realy not needed but required return type
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }

        /// <summary>
        /// Parameter is deserialized only when the install/uninstall trigger matches. Its Event
        /// value then selects VangtageUninstall or VangtageInstall, and any other value raises
        /// nothing.
        /// </summary>
        public async Task<EventResponse> OnVantageUAPInstallUninstall(EventReaction eventDetails)
        {

            Logger.Log(Logger.LogSeverity.Debug, "Event OK Return ");

            Logger.Log(Logger.LogSeverity.Debug, "Event Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);

            if (eventDetails.Trigger == Evritra.Modern.CoreTypes.Events.AppMonitor.AppMonitorEventConstants.Get.AppMonitorInstallUninstallTrigger)
            {
                var appMonitorEventReaction = Serializer.Deserialize<Evritra.Modern.CoreTypes.Events.AppMonitor.AppMonitorEventReaction>(eventDetails.Parameter);
                if (appMonitorEventReaction.Event == Evritra.Modern.CoreTypes.Events.AppMonitor.AppMonitorEventConstants.Get.AppMonitorEventUninstall)
                {
                    _controlManageInstance.HandleEvent(EventType.VangtageUninstall);
                }
                else if (appMonitorEventReaction.Event == Evritra.Modern.CoreTypes.Events.AppMonitor.AppMonitorEventConstants.Get.AppMonitorEventInstall)
                {
                    _controlManageInstance.HandleEvent(EventType.VangtageInstall);
                }
            }

            //Event response is realy not needed but required return type
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }

        /// <summary>
        /// A matching power trigger raises UserLogon, the same event type the login handler raises.
        /// </summary>
        public async Task<EventResponse> OnPowerChangeEvent(EventReaction eventDetails)
        {
            Logger.Log(Logger.LogSeverity.Debug, "OnPowerChangeEvent occured.");
            Logger.Log(Logger.LogSeverity.Debug, "Event Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);
            if (eventDetails.Trigger == Evritra.Modern.CoreTypes.Events.WindowMessage.WindowMessageEventConstants.Get.WindowMessagePowerTriggerName)
            {
                _controlManageInstance.HandleEvent(EventType.UserLogon);
            }

            //Event response is realy not needed but required return type
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }

        /// <summary>
        /// Logs the event details and returns the fixed response without raising any event.
        /// </summary>
        public async Task<EventResponse> OnPowerChanged(EventReaction eventDetails)
        {
            Logger.Log(Logger.LogSeverity.Debug, "OnPowerChanged Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);

            //Event response is realy not needed but required return type
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }

        /// <summary>
        /// For the device trigger, an arrival or remove-complete code whose interface class GUID
        /// equals the fixed string raises MouseChange; the comparison ignores case. Other codes and
        /// GUIDs raise nothing.
        /// </summary>
        public async Task<EventResponse> OnDeviceChanged(EventReaction eventDetails)
        {
            Logger.Log(Logger.LogSeverity.Debug, "OnDeviceChanged Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);
            if (eventDetails.Trigger == Evritra.Modern.CoreTypes.Events.WindowMessage.WindowMessageEventConstants.Get.WindowMessageDeviceTriggerName)
            {
                var devChangeEventReaction = Serializer.Deserialize<Evritra.Modern.CoreTypes.Events.WindowMessage.DeviceChangeEventReaction>(eventDetails.Parameter);
                Logger.Log(Logger.LogSeverity.Debug, "Device Changed EventReaction:" + devChangeEventReaction.DbtEventValue + " Guid:" + devChangeEventReaction.DevInterfaceClassGuid);

                switch (devChangeEventReaction.DbtEventValue)
                {
                    //A device or piece of media has been inserted or removed.
                    case DbtDeviceArrival:
                    case DbtDeviceRemoveComplete:
                        if (devChangeEventReaction.DevInterfaceClassGuid.Equals("378de44c-56ef-11d1-bc8c-00a0c91405dd", StringComparison.OrdinalIgnoreCase))
                        {
                            _controlManageInstance.HandleEvent(EventType.MouseChange);
                        }
                        break;

                    default:
                        break;

                }
            }

            //Event response is realy not needed but required return type
            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }

        /// <summary>
        /// SessionLogoff; 
        /// ConsoleDisconnect;
        /// RemoteDisconnect;
        /// SessionLogon;
        /// ConsoleConnect;
        /// RemoteConnect;
        /// SessionLock;
        /// SessionUnlock;
        /// </summary>
        public async Task<EventResponse> OnSessionChanged(EventReaction eventDetails)
        {

            Logger.Log(Logger.LogSeverity.Debug, "Event OK Return ");

            Logger.Log(Logger.LogSeverity.Debug, "Event Monitor\t" + eventDetails.Monitor + "\t trigger:" + eventDetails.Trigger + "\t dataType:" + eventDetails.DataType + "\t Parameter:" + eventDetails.Parameter);


            if (eventDetails.Trigger == Evritra.Modern.CoreTypes.Events.WindowMessage.WindowMessageEventConstants.Get.WindowMessageSessionTriggerName)
            {
                var sessionChangeEventReaction = Serializer.Deserialize<Evritra.Modern.CoreTypes.Events.WindowMessage.SessionChangeEventReaction>(eventDetails.Parameter);
                Logger.Log(Logger.LogSeverity.Debug, "Session Changed EventReaction:" + sessionChangeEventReaction.SessionId + " WtsValue:" + sessionChangeEventReaction.WtsSessionValue);

                // The numeric WTS value is cast to SessionChangeReason. Only ConsoleDisconnect and
                // SessionLogoff raise UserLogoff, and all other reasons, such as lock or unlock,
                // are ignored here.
                SessionChangeReason wts = (SessionChangeReason)sessionChangeEventReaction.WtsSessionValue;

                switch (wts)
                {
                    case SessionChangeReason.ConsoleDisconnect:
                    case SessionChangeReason.SessionLogoff:
                        _controlManageInstance.HandleEvent(EventType.UserLogoff);
                        break;

                    default:
                        break;
                }
            }

            return await Task.FromResult(new EventResponse
            {
                KeepAliveMinutes = int.MaxValue,
                DataType = null,
                Parameter = null
            });
        }
        #endregion

        #endregion

        #region GameDetectEvent
        /// <summary>
        /// Each call replaces the cancellation source and the wait handle, then starts the wait
        /// loop. The LongRunning option hints that the blocking loop should not occupy an ordinary
        /// pool thread.
        /// </summary>
        public void RegisterGameDetectEvent()
        {
            _stoppedSource = new CancellationTokenSource();
            _cancellationToken = _stoppedSource.Token;
            m_gamedetecthandle = new EventWaitHandle(false, EventResetMode.AutoReset);
            Task.Factory.StartNew(() => { ThreadGameDetectEvent(); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        public void ThreadGameDetectEvent()
        {
            try
            {
                while (true)
                {
                    // WaitAny returns 0 when the cancellation token fires, which ends the loop,
                    // and 1 when the game-detect handle is set. Several Set calls made before the
                    // thread wakes collapse into a single pass.
                    if (WaitHandle.WaitAny(new WaitHandle[] { _cancellationToken.WaitHandle, m_gamedetecthandle }) == 0)
                    {
                        break;
                    }
                    Logger.Log(Logger.LogSeverity.Debug, "Get game detect event!\n");

                    // Any exception in this loop ends the thread for good. regKey is then
                    // left unclosed, and later Set calls wake nothing.
                    RegistryKey regKey = Registry.LocalMachine.CreateSubKey(GameDetectRegString.RegGameEventPath);
                    if (regKey != null)
                    {
                        object attribute = regKey.GetValue(GameDetectRegString.RegGameEventValue);
                        Logger.Log(Logger.LogSeverity.Debug, "RegisterChange, Vaule: " + attribute);

                        // The registry value decides the event: any int of 1 or more, such as 2,
                        // raises GameEnter, and exactly 0 raises GameExit. A missing value, a
                        // non-int value or a negative number raises nothing.
                        if (attribute is int && (int)attribute >= 1)
                        {
                            _controlManageInstance.HandleEvent(EventType.GameEnter);
                        }
                        else if (attribute is int && (int)attribute == 0)
                        {
                            _controlManageInstance.HandleEvent(EventType.GameExit);
                        }
                        regKey.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Debug, "ThreadGameDetectEvent:" + e.Message);
            }
        }
        #endregion

        #region AutoSettingsStatusEvent
        /// <summary>
        /// Runs on each change the registry monitor reports and reads the current-user value again.
        /// A nonzero value means detection should be enabled. SetGameDetectState is called only
        /// when that differs from the current status, so repeated identical notifications make no
        /// call.
        /// </summary>
        private void AutoSettingsStatusEventHandler(Object sendder, EventArrivedEventArgs e)
        {
            bool needEnable = false;
            RegistryHelper registry = RegistryHelper.GetInstance();
            int value = 0;

            registry.GetRegistryInt(Registry.CurrentUser, AutoEnableKeyLockPath, AutoEnableKeyLockValue, out value);

            if (value != 0)
            {
                needEnable = true;
            }

            if (GameDetectAgent.GetInstance().GetGameDetectStatus() != needEnable)
            {
                SetGameDetectStateRequest request = new SetGameDetectStateRequest()
                {
                    benablemonitor = needEnable,
                    monitorflag = 0
                };

                GameDetectAgent.GetInstance().SetGameDetectState(request);
            }
           
        }

        private void RegisterAutoSettingsStatusEvent()
        {
            // The hive is passed by name, and each backslash in the path is doubled, so A\B
            // becomes A\\B. AutoSettingsStatusEventHandler is attached as the handler for the
            // monitor's events.
            new RegistryMonitorHelper().SetRegValueMonitor("HKEY_CURRENT_USER", AutoEnableKeyLockPath.Replace("\\", "\\\\"), AutoEnableKeyLockValue, new EventArrivedEventHandler(AutoSettingsStatusEventHandler));
        }
        #endregion
    }
}
