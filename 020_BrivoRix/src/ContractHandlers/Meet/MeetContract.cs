/*
 * Runs the meeting mode, which keeps on/off settings for four camera features (low-light enhancer,
 * virtual presenter, auto framing and background blur) and pushes them to the camera services. A
 * client's settings change goes through ModifySettings, which handles preview, auto-enable and
 * then each feature in turn. For each changed feature it records a start tick or a duration, sends
 * telemetry and, while the mode is enabled or previewing, enqueues the new value on that feature's
 * LimitationQueue, whose executor calls the video-enhancement, aware or Mep service. Turning the
 * mode on or off enqueues every feature's stored value, or false. Camera-state events can toggle
 * the mode, closing the previewing client ends preview, and the feature-status scan reports driver
 * errors for the presenter and low-light features.
 */
using System;
using GarneVel.AddinInterface;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using ObmeRio;

using BrivoRix.Common;
using BrivoRix.PayloadTypes;

namespace BrivoRix.ContractHandlers.Meet
{
    /// <summary>
    /// Settings and Metrics come from the base class; Metrics holds a start tick per feature and is
    /// written back through Storage.SetMetrics after every feature change.
    /// </summary>
    public class MeetContract : BaseModeContract<MeetingModeSettings, MeetModeMetrics>
    {
        private readonly IVideoEnhancement _videoEnhancement;
        private readonly IMep _mep;
        private readonly IAwareService _awareService;

        /// <summary>
        /// Each queue pairs a status function for one feature with the executor that applies it;
        /// for low light and presenter, the bool returned by Enqueue is passed back to the caller
        /// as stopDefaultScan.
        /// </summary>
        private readonly LimitationQueue<bool> _lowLightExecutor;
        private readonly LimitationQueue<bool> _virtualPresenterExecutor;
        private readonly LimitationQueue<bool> _autoFramingExecutor;
        private readonly LimitationQueue<bool> _backgroundBlurExecutor;

        public MeetContract(
            IStorage storage, 
            IVideoEnhancement videoEnhancement,  
            IMep mep,
            IAwareService awareService)
            : base(AdaptiveMode.Meet, storage)
        {
            _videoEnhancement = videoEnhancement;
            _mep = mep;
            _awareService = awareService;

            _lowLightExecutor = new LimitationQueue<bool>(GetLowLightEnhancerStatus, LowLightEnhancerExecute);
            _virtualPresenterExecutor = new LimitationQueue<bool>(GetVirtualPresenterStatus, VirtualPresenterExecute);
            _autoFramingExecutor = new LimitationQueue<bool>(GetAutoFramingStatus, AutoFramingExecute);
            _backgroundBlurExecutor = new LimitationQueue<bool>(GetBackgroundBlurStatus,BackgroundBlurExecute);

            // The "Get-Available" command reports which Mep-backed features the camera supports.
            Register("Get-Available", GetAvailable);

            // These subscriptions let the mode react to a client closing, the camera turning on or
            // off, and status scans, not only to client requests.
            VantageManager.OnVantageClosed += OnVantageClosed;
            CameraManager.OnCameraStatesChanged += OnCameraStatesChanged;

            AdaptiveModesEnvironment.OnScanFeatureStatus += OnScanFeatureStatus;
        }

        /// <summary>
        /// A null Settings makes the comparison false, so nothing happens. When the client that
        /// started preview closes, preview is cleared and saved; if the mode is not enabled, the
        /// features are switched off, because preview was the only thing keeping them active.
        /// </summary>
        public void OnVantageClosed(VantageType type)
        {
            if (Settings?.PreviewClient == type)
            {
                if (Settings?.Preview == true)
                {
                    Settings.Preview = false;
                    SaveConfig();

                    if (!Enabled)
                    {
                        OnDisable();
                    }
                }
            }
        }

        /// <summary>
        /// Ignores the payload and callback. Each call asks Mep for both features, and each Mep
        /// check may open its own app-service connection.
        /// </summary>
        public Response GetAvailable(string payload, string clientId, Action<Response> action, ref bool stopDefaultScan)
        {
            return new Response()
            {
                Payload = new MeetingModeAvailable()
                {
                    BackgroundBlur = _mep.IsBackgroundBlurAvailable(),
                    Autoframing = _mep.IsAutoFramingAvailable()
                }.ToJson()
            };
        }

        protected override void Enable(bool enable)
        {
            if (enable)
            {
                OnEnable();
            }
            else
            {
                OnDisable();
            }
        }

        /// <summary>
        /// All features, auto-enable and preview start off, so a fresh install changes nothing on
        /// the camera.
        /// </summary>
        protected override MeetingModeSettings GetDefaultSettings()
        {
            return new MeetingModeSettings()
            {
                AutoFraming = false,
                BackgroundBlur = false,
                LowLightEnhancer = false,
                VirtualPresenter = false,
                AutoEnable = false,
                Preview = false,
            };
        }

        protected override MeetingModeSettings SettingsDeserialize(string source)
        {
            return Serialization<MeetingModeSettings>.FromJson(source);
        }

        /// <summary>
        /// Each helper skips fields that are null in the incoming settings or equal to the current
        /// value, and sets hasUpdate only on a real change. Preview is handled first so that the
        /// feature helpers' Preview == true checks already see the new value. If both low light and
        /// presenter enqueue, the presenter's result overwrites stopDefaultScan.
        /// </summary>
        protected override bool ModifySettings(MeetingModeSettings settings, ref MeetingModeSettings current, string clientId, ref bool stopDefaultScan)
        {
            var hasUpdate = false;

            OnPreviewUpdated(settings.Preview, clientId, ref current, ref hasUpdate);
            OnAutoEnableUpdated(settings.AutoEnable, clientId, ref current, ref hasUpdate);
            OnLowLightEnhancerUpdated(settings.LowLightEnhancer, ref current, ref hasUpdate, ref stopDefaultScan);
            OnVirtualPresenterUpdated(settings.VirtualPresenter, ref current, ref hasUpdate, ref stopDefaultScan);
            OnAutoFramingUpdated(settings.AutoFraming, ref current, ref hasUpdate);
            OnBackgroundBlurUpdated(settings.BackgroundBlur, ref current, ref hasUpdate);

            return hasUpdate;
        }

        /// <summary>
        /// A nonzero driver return counts as an error; OR-ing with hasError keeps an earlier error.
        /// When the mode is disabled, low light and presenter are forced off even if Preview is
        /// true.
        /// </summary>
        protected override void OnLvfResumed(ref bool hasError)
        {
            if (Enabled)
            {
                hasError = _videoEnhancement.SetLLEActiveState(Settings.LowLightEnhancer ?? false) != 0 || hasError;
            }
            else
            {
                hasError = _videoEnhancement.SetLLEActiveState(false) != 0 || hasError;
                hasError = _awareService.SetVirtuaPresenterActiveState(false) != 0 || hasError;
            }
        }

        /// <summary>
        /// When the mode is not enabled, a change in preview applies the stored features (true) or
        /// clears them (false) right away through Enable.
        /// </summary>
        private void OnPreviewUpdated(bool? value, string clientId, ref MeetingModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.Preview != value)
                {
                    hasUpdate = true;

                    settings.Preview = value;
                    // A clientId of exactly "Consumer" maps to Consumer; any other id, null
                    // included, maps to Commercial. OnVantageClosed later matches against this
                    // value.
                    settings.PreviewClient = clientId == "Consumer" ? VantageType.Consumer : VantageType.Commercial;

                    if (!Enabled)
                    {
                        Enable(settings.Preview.Value);
                    }
                    
                }
            }
        }

        private void OnAutoEnableUpdated(bool? value, string clientId, ref MeetingModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.AutoEnable != value)
                {
                    hasUpdate = true;
                    settings.AutoEnable = value;
                }
            }
        }

        /// <summary>
        /// A change starts a usage timer (on) or reports its duration and clears it (off), persists
        /// the metrics, sends telemetry, and applies the value only while the mode is active.
        /// </summary>
        private void OnLowLightEnhancerUpdated(bool? value, ref MeetingModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value != null)
            {
                if (settings.LowLightEnhancer != value)
                {
                    hasUpdate = true;

                    settings.LowLightEnhancer = value;

                    var telemetryModel = new TelemetryModel() { FeatureName = "Low-Light Enhancer", Value = settings.LowLightEnhancer == true ? "On" : "Off" };
                    if (value == true)
                    {
                        // The start tick is what GetDuration later measures from when the feature
                        // is turned off.
                        Metrics.LowLightEnhancer = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemetryModel.Duration = TelemetryHelper.GetDuration(Metrics.LowLightEnhancer);
                        Metrics.LowLightEnhancer = null;
                    }
                    Storage.SetMetrics(AdaptiveMode.Meet, Metrics);
                    TelemetryHelper.SendTelemetry(telemetryModel);

                    // While the mode is neither enabled nor previewing, the value is only stored;
                    // OnEnable applies it later.
                    if (Enabled || settings.Preview == true)
                    {
                        stopDefaultScan = _lowLightExecutor.Enqueue(value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same steps as the low-light handler; its Enqueue result also becomes
        /// stopDefaultScan.
        /// </summary>
        private void OnVirtualPresenterUpdated(bool? value, ref MeetingModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value != null)
            {
                if (settings.VirtualPresenter != value)
                {
                    hasUpdate = true;

                    settings.VirtualPresenter = value;

                    var telemetryModel = new TelemetryModel() { FeatureName = "Virtual Presenter", Value = settings.VirtualPresenter == true ? "On" : "Off" };
                    if (value == true)
                    {
                        Metrics.VirtualPresenter = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemetryModel.Duration = TelemetryHelper.GetDuration(Metrics.VirtualPresenter);
                        Metrics.VirtualPresenter = null;
                    }
                    Storage.SetMetrics(AdaptiveMode.Meet, Metrics);
                    TelemetryHelper.SendTelemetry(telemetryModel);

                    if (Enabled || settings.Preview == true)
                    {
                        stopDefaultScan = _virtualPresenterExecutor.Enqueue(settings.VirtualPresenter.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the other features, but the Enqueue result is discarded, so stopDefaultScan
        /// is left as it was.
        /// </summary>
        private void OnAutoFramingUpdated(bool? value, ref MeetingModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.AutoFraming != value)
                {
                    hasUpdate = true;

                    settings.AutoFraming = value;

                    var telemetryModel = new TelemetryModel() { FeatureName = "Auto Framing", Value = settings.AutoFraming == true ? "On" : "Off" };
                    if (value == true)
                    {
                        Metrics.AutoFraming = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemetryModel.Duration = TelemetryHelper.GetDuration(Metrics.AutoFraming);
                        Metrics.AutoFraming = null;
                    }
                    Storage.SetMetrics(AdaptiveMode.Meet, Metrics);
                    TelemetryHelper.SendTelemetry(telemetryModel);

                    if (Enabled || settings.Preview == true)
                    {
                        _autoFramingExecutor.Enqueue(value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as auto framing; stopDefaultScan is not touched.
        /// </summary>
        private void OnBackgroundBlurUpdated(bool? value, ref MeetingModeSettings settings, ref bool hasUpdate)
        {
            if (value != null)
            {
                if (settings.BackgroundBlur != value)
                {
                    hasUpdate = true;

                    settings.BackgroundBlur = value;

                    var telemetryModel = new TelemetryModel() { FeatureName = "Background Blur", Value = settings.BackgroundBlur == true ? "On" : "Off" };
                    if (value == true)
                    {
                        Metrics.BackgroundBlur = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemetryModel.Duration = TelemetryHelper.GetDuration(Metrics.BackgroundBlur);
                        Metrics.BackgroundBlur = null;
                    }
                    Storage.SetMetrics(AdaptiveMode.Meet, Metrics);
                    TelemetryHelper.SendTelemetry(telemetryModel);

                    if (Enabled || settings.Preview == true)
                    {
                        _backgroundBlurExecutor.Enqueue(value.Value);
                    }
                }
            }
        }

        /// <summary>
        /// The enhancement is initialised before each state change. The driver's return value is
        /// cast to EvritraViewErrorType and handed to ErrorScanning.
        /// </summary>
        private void LowLightEnhancerExecute(bool enable)
        {
            _videoEnhancement.InitVideoEnhancement();
            var ret = (EvritraViewErrorType)_videoEnhancement.SetLLEActiveState(enable);
            ErrorScanning(ret);
        }

        /// <summary>
        /// When enabling, the background type is set first and activation is tried only if that
        /// returns Ok. Disabling goes straight to deactivation. ErrorScanning receives whichever
        /// step failed, or Ok.
        /// </summary>
        private void VirtualPresenterExecute(bool enable)
        {
            var ret = EvritraViewErrorType.Ok;
            if (enable)
            {
                ret = (EvritraViewErrorType)_awareService.SetVirtuaPresenterBGType(1);
            }
            if (ret == EvritraViewErrorType.Ok)
            {
                ret = (EvritraViewErrorType)_awareService.SetVirtuaPresenterActiveState(enable);
            }

            ErrorScanning(ret);
        }

        /// <summary>
        /// Mep returns nothing here, so failures are not reported to ErrorScanning.
        /// </summary>
        private void AutoFramingExecute(bool enable)
        {
            _mep.AutoFraming(enable);
        }

        private void BackgroundBlurExecute(bool enable)
        {
            _mep.BackgroundBlur(enable);
        }

        /// <summary>
        /// Auto-switching runs only when AutoEnable is true and Preview is explicitly false; a null
        /// Preview blocks it. The inner test amounts to Enabled != isCameraOn. For example, if the
        /// camera turns on while the mode is off, SetModeState(true) is called, and a repeated
        /// event with the same state does nothing.
        /// </summary>
        private void OnCameraStatesChanged(bool isCameraOn)
        {
            Evritra.VantageService.Utilities.LogUtil.Logger.Debug($"in OnCameraStatesChanged isCameraOn - {isCameraOn} - AutoEnable - {Settings.AutoEnable} - Meet Mode - {Enabled}");
            if (Settings.AutoEnable == true && Settings.Preview == false)
            {
                if ((!Enabled && isCameraOn) || (Enabled && !isCameraOn))
                {
                    SetModeState(isCameraOn); 
                }
            }
        }

        /// <summary>
        /// Sends false to every feature whatever its stored setting, so the stored choices survive
        /// for the next enable.
        /// </summary>
        private void OnDisable()
        {
            _lowLightExecutor.Enqueue(false);
            _virtualPresenterExecutor.Enqueue(false);
            _autoFramingExecutor.Enqueue(false);
            _backgroundBlurExecutor.Enqueue(false);
        }

        /// <summary>
        /// Re-applies the stored choices, treating null as off.
        /// </summary>
        private void OnEnable()
        {
            _lowLightExecutor.Enqueue(Settings.LowLightEnhancer ?? false);
            _virtualPresenterExecutor.Enqueue(Settings.VirtualPresenter ?? false);
            _autoFramingExecutor.Enqueue(Settings.AutoFraming ?? false);
            _backgroundBlurExecutor.Enqueue(Settings.BackgroundBlur ?? false);
        }

        /// <summary>
        /// Desired live state: true only when the mode is enabled or previewing and the feature
        /// flag is true. For example, Enabled false, Preview true and LowLightEnhancer true gives
        /// true.
        /// </summary>
        private bool GetLowLightEnhancerStatus() => (Enabled || Settings.Preview == true) && (Settings.LowLightEnhancer ?? false);

        private bool GetVirtualPresenterStatus() => (Enabled || Settings.Preview == true) && (Settings.VirtualPresenter ?? false);

        private bool GetAutoFramingStatus() => (Enabled || Settings.Preview == true) && (Settings.AutoFraming ?? false);

        private bool GetBackgroundBlurStatus() => (Enabled || Settings.Preview == true) && (Settings.BackgroundBlur ?? false);

        /// <summary>
        /// The presenter check runs first because it may fill EvritraViewError, which the
        /// low-light check then reuses instead of querying the driver again.
        /// </summary>
        private void OnScanFeatureStatus(ref FeatureStatus status)
        {
            CheckVirtualPresenter(ref status);
            CheckLowLight(ref status);
        }

        /// <summary>
        /// Skipped unless the presenter flag is true. CheckingAwareError fills the status errors. A
        /// view error above Ok takes precedence over an aware error, and an aware error counts only
        /// when it is above AwareBaseCode. A null code compares as false, so it is never reported.
        /// </summary>
        private void CheckVirtualPresenter(ref FeatureStatus status)
        {
            if (Settings.VirtualPresenter != true)
            {
                return;
            }

            status.CheckingAwareError(_awareService);

            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                status.HasError = true;
                status.Meet.HasError = true;
                status.Meet.VirtualPresenter = status.EvritraViewError.Value;
            }
            else if (status.AwareError > EvritraViewErrorType.AwareBaseCode)
            {
                status.HasError = true;
                status.Meet.HasError = true;
                status.Meet.VirtualPresenter = status.AwareError.Value;
            }
        }

        /// <summary>
        /// The driver is queried only if no view error was already found, and only a non-Ok result
        /// is stored. The queried enable state is discarded. A stored code marks an error only when
        /// it is greater than Ok.
        /// </summary>
        private void CheckLowLight(ref FeatureStatus status)
        {
            if (Settings.LowLightEnhancer != true)
            {
                return;
            }
            
            if(status.EvritraViewError == null)
            {
                var enable = false;
                EvritraViewErrorType ret = (EvritraViewErrorType)_videoEnhancement.GetLLEActiveState(ref enable);
                if (ret != EvritraViewErrorType.Ok)
                {
                    status.EvritraViewError = ret;
                }
            }
             
            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                status.HasError = true;
                status.Meet.HasError = true;
                status.Meet.LowLightEnhancer = status.EvritraViewError.Value;
            }
        }
    }
}
