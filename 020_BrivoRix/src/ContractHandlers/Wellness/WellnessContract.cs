/*
 * Manages the wellness mode's eye care and posture warning settings and pushes them to the aware
 * service. The base contract calls ModifySettings with each incoming payload. Every field that is
 * present and changed is written into the stored settings and, while the mode is enabled, queued
 * on one of four LimitationQueues. Each queue pairs a getter that reads the current setting with
 * an executor that calls the aware service and passes the result to ErrorScanning. Turning a
 * feature on or off also records its start time in Metrics and sends telemetry. The contract also
 * answers two outside events: the battery manager asking for the allow-on-battery flags, and the
 * environment asking for a feature status scan.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;

using BrivoRix.Common;
using BrivoRix.Exceptions;
using BrivoRix.ParamInputs;
using BrivoRix.PayloadTypes;

using ObmeRio;

using System;
using System.Linq;

namespace BrivoRix.ContractHandlers.Wellness
{
    public class WellnessContract : BaseModeContract<WellnessModeSettings, WellnessModeMetrics>
    {
        /// <summary>
        /// Receives every posture and eye wellness command, and is also asked for the current
        /// posture distance.
        /// </summary>
        private readonly IAwareService _awareService;
        private readonly LimitationQueue<bool> _postureDetector;
        private readonly LimitationQueue<int> _postureDistanceExecutor;
        private readonly LimitationQueue<int> _postureSensitivityExecutor;
        private readonly LimitationQueue<bool> _eyeWellnessStateExecutor;
        /// <summary>
        /// Kept so that changes to the allow-on-battery flags can be forwarded, and so the
        /// constructor can subscribe to its battery settings request event.
        /// </summary>
        private IEvritraViewBatteryManager _evritraViewBatteryManager;

        public WellnessContract(IStorage storage, IAwareService awareService, IEvritraViewBatteryManager evritraViewBatteryManager) : base(AdaptiveMode.Wellness, storage)
        {
            _awareService = awareService;

            _evritraViewBatteryManager = evritraViewBatteryManager;
            _evritraViewBatteryManager.OnBatterySettingsUpdating += SetWellnessBatterySettings;

            // This is a static event, so the handler stays attached for as long as the environment
            // keeps a reference to this instance.
            AdaptiveModesEnvironment.OnScanFeatureStatus += OnScanFeatureStatus;

            // Each queue gets a getter that reads the stored value and an executor that sends a
            // value to the aware service.
            _postureDetector = new LimitationQueue<bool>(GetPostureWarning, PostureWarningExecute);
            _postureDistanceExecutor = new LimitationQueue<int>(GetPostureWarningDistance, PostureWarningDistanceExecute);
            _postureSensitivityExecutor = new LimitationQueue<int>(GetPostureWarningSensitivity, PostureWarningSensitivityExecutor);
            _eyeWellnessStateExecutor = new LimitationQueue<bool>(GetEyeWellnessStatus, EyeWellnessExecute);
        }

        /// <summary>
        /// Enabling re-sends all four stored values. Disabling switches off only the two on/off
        /// features, and leaves distance and sensitivity as they are on the service.
        /// </summary>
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

        protected override WellnessModeSettings GetDefaultSettings()
        {
            // Distance 50 and sensitivity 30 are the same fallbacks that the ?? expressions below
            // use whenever a stored value is null.
            return new WellnessModeSettings
            {
                EyeCare = new EyeCareSettings
                {
                    AllowOnBattery = false,
                    Value = false,
                },
                PostureWarning = new PostureWarningSettings()
                {
                    Value = false,
                    AllowOnBattery = false,
                    Distance = 50,
                    Sensitivity = 30,
                    IsCurrentSet = false,
                }
            };
        }

        protected override WellnessModeSettings SettingsDeserialize(string source)
        {
            return WellnessModeSettings.FromJson(source);
        }

        /// <summary>
        /// A null field in the payload means "not sent" and is skipped. hasUpdate becomes true if
        /// any field actually changed. Several handlers assign stopDefaultScan outright, so the
        /// value that comes back is the one set by the last handler that assigned it.
        /// </summary>
        protected override bool ModifySettings(WellnessModeSettings newWellness,
            ref WellnessModeSettings oldWellness, string clientId, ref bool stopDefaultScan)
        {
            var hasUpdate = false;
            OnPostureWarningUpdated(newWellness.PostureWarning?.Value, ref oldWellness, ref hasUpdate, ref stopDefaultScan);
            OnPostureWarningAllowOnBatteryUpdated(newWellness.PostureWarning?.AllowOnBattery, ref oldWellness, ref hasUpdate);
            OnPostureWarningDistanceUpdated(newWellness.PostureWarning?.Distance, ref oldWellness, ref hasUpdate,
                ref stopDefaultScan);
            OnPostureWarningSensitivityUpdated(newWellness.PostureWarning?.Sensitivity, ref oldWellness, ref hasUpdate,
                ref stopDefaultScan);
            OnWellnessStateUpdated(newWellness.EyeCare?.Value, ref oldWellness, ref hasUpdate, ref stopDefaultScan);
            OnAllowBatteryUpdated(newWellness.EyeCare?.AllowOnBattery, ref oldWellness, ref hasUpdate);
            return hasUpdate;
        }

        /// <summary>
        /// When enabled, all four stored values are re-applied straight to the service, without the
        /// queues. When disabled, only the active states are switched off. Any non-Ok result sets
        /// hasError, and the |= keeps an error reported by an earlier step.
        /// </summary>
        protected override void OnLvfResumed(ref bool hasError)
        {
            if (Enabled)
            {
                hasError |= (EvritraViewErrorType)_awareService.SetPostureReminderActiveState(Settings.PostureWarning.Value ?? false) != EvritraViewErrorType.Ok;
                hasError |= (EvritraViewErrorType)_awareService.SetPostureReminderDistance(Settings.PostureWarning.Distance ?? 50) != EvritraViewErrorType.Ok;
                hasError |= (EvritraViewErrorType)_awareService.SetPostureReminderSensitivity(Settings.PostureWarning.Sensitivity ?? 30) != EvritraViewErrorType.Ok;
                hasError |= (EvritraViewErrorType)_awareService.SetEyeWellnessActiveState(Settings.EyeCare.Value ?? false) != EvritraViewErrorType.Ok;
            }
            else
            {
                hasError |= (EvritraViewErrorType)_awareService.SetPostureReminderActiveState(false) != EvritraViewErrorType.Ok;
                hasError |= (EvritraViewErrorType)_awareService.SetEyeWellnessActiveState(false) != EvritraViewErrorType.Ok;
            }
        }

        #region Handle Wellness Payload
        #region Posture Warning Handler

        /// <summary>
        /// Only a change in value has any effect. Sending the value that is already stored does
        /// nothing, and no telemetry is sent.
        /// </summary>
        private void OnPostureWarningUpdated(bool? value, ref WellnessModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value.HasValue)
            {
                if (settings.PostureWarning.Value != value)
                {
                    hasUpdate = true;
                    settings.PostureWarning.Value = value;

                    var telemtryModel = new TelemetryModel
                    {
                        FeatureName = "Posture Warning",
                        Value = settings.PostureWarning.Value == true ? "On" : "Off",
                    };
                    // Turning the feature on stores the start time in ticks. Turning it off turns
                    // that start time into the telemetry duration and then clears it, so each
                    // on/off pair reports one duration.
                    if (value == true)
                    {
                        Metrics.PostureWarning = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemtryModel.Duration = TelemetryHelper.GetDuration(Metrics.PostureWarning);
                        Metrics.PostureWarning = null;
                    }
                    // The metrics are saved before telemetry is sent, so the start time is stored
                    // even if the telemetry call fails.
                    Storage.SetMetrics(AdaptiveMode.Wellness, Metrics);
                    TelemetryHelper.SendTelemetry(telemtryModel);
                    if (Enabled)
                    {
                        // The setting is always saved, but it is pushed to the service only while
                        // the mode is enabled. Otherwise OnEnable restores it later.
                        stopDefaultScan = _postureDetector.Enqueue(settings.PostureWarning.Value ?? false, true);
                    }
                }

            }
        }

        /// <summary>
        /// The battery manager is called only when the flag changes. The cast is safe because
        /// HasValue was checked first.
        /// </summary>
        private void OnPostureWarningAllowOnBatteryUpdated(bool? value, ref WellnessModeSettings settings, ref bool hasUpdate)
        {
            if (value.HasValue)
            {
                if (settings.PostureWarning.AllowOnBattery != value)
                {
                    hasUpdate = true;
                    settings.PostureWarning.AllowOnBattery = value;
                    _evritraViewBatteryManager.SetPostureWarning((bool)value);
                }
            }
        }

        private void OnPostureWarningDistanceUpdated(int? value, ref WellnessModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value.HasValue)
            {
                // The update also runs when the distance is unchanged but IsCurrentSet is not
                // true, so a plain value is re-applied after an earlier "use current distance"
                // request.
                if (settings.PostureWarning.Distance != value || settings.PostureWarning.IsCurrentSet != true)
                {
                    hasUpdate = true;
                    // -1 asks the service for the user's current distance instead of giving a
                    // fixed one. The reading is clamped to 30..90: 25 becomes 30, 120 becomes 90,
                    // and 60 stays 60. The clamped value can never be -1, so sending -1 again
                    // always reads the distance again.
                    if (value == -1)
                    {
                        var distance = 0;
                        var ret = (EvritraViewErrorType)_awareService.GetPostureRemindeCurrentDistance(ref distance);
                        if (ret == EvritraViewErrorType.Ok)
                        {
                            settings.PostureWarning.IsCurrentSet = true;
                            settings.PostureWarning.Distance = Math.Max(30, Math.Min(90, distance));
                        }
                        else
                        {
                            // If the read fails, the stored distance is left as it was and only
                            // IsCurrentSet is cleared.
                            settings.PostureWarning.IsCurrentSet = false;
                        }
                        // A -1 request always stops the default scan, and the read result goes
                        // straight to ErrorScanning whether it succeeded or not.
                        stopDefaultScan = true;
                        ErrorScanning(ret);
                    }
                    else
                    {
                        settings.PostureWarning.IsCurrentSet = false;
                        settings.PostureWarning.Distance = value;
                    }
                    if (Enabled)
                    {
                        // The || keeps stopDefaultScan true once the -1 branch has set it,
                        // whatever the queue returns.
                        stopDefaultScan = _postureDistanceExecutor.Enqueue(settings.PostureWarning.Distance ?? 50, true) || stopDefaultScan;
                    }
                }
            }
        }

        private void OnPostureWarningSensitivityUpdated(int? value, ref WellnessModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value.HasValue)
            {
                if (settings.PostureWarning.Sensitivity != value)
                {
                    hasUpdate = true;
                    settings.PostureWarning.Sensitivity = value;

                    if (Enabled)
                    {
                        // Unlike distance, sensitivity has no special value. The stored number is
                        // sent as it is.
                        stopDefaultScan = _postureSensitivityExecutor.Enqueue(settings.PostureWarning.Sensitivity ?? 30, true);
                    }
                }
            }
        }
        #endregion
        #region Eye Care Handler
        private void OnWellnessStateUpdated(bool? value, ref WellnessModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            if (value.HasValue)
            {
                if (settings.EyeCare.Value != value)
                {
                    hasUpdate = true;
                    settings.EyeCare.Value = value;

                    var telemtryModel = new TelemetryModel
                    {
                        FeatureName = "Eye Care",
                        Value = settings.EyeCare.Value == true ? "On" : "Off",
                    };
                    if (value == true)
                    {
                        Metrics.EyeCare = DateTime.UtcNow.Ticks;
                    }
                    else
                    {
                        telemtryModel.Duration = TelemetryHelper.GetDuration(Metrics.EyeCare);
                        Metrics.EyeCare = null;
                    }
                    Storage.SetMetrics(AdaptiveMode.Wellness, Metrics);
                    TelemetryHelper.SendTelemetry(telemtryModel);
                    if (Enabled)
                    {
                        // Pushes the incoming value. It equals the stored value that was just
                        // written above.
                        stopDefaultScan = _eyeWellnessStateExecutor.Enqueue(value ?? false, true);
                    }
                }
            }
        }

        /// <summary>
        /// Eye care's counterpart of the posture allow-on-battery handler. It forwards the flag to
        /// the battery manager only when it changes.
        /// </summary>
        private void OnAllowBatteryUpdated(bool? value, ref WellnessModeSettings settings, ref bool hasUpdate)
        {
            if (value.HasValue)
            {
                if (settings.EyeCare.AllowOnBattery != value)
                {
                    hasUpdate = true;
                    settings.EyeCare.AllowOnBattery = value;
                    _evritraViewBatteryManager.SetEyeCare((bool)value);
                }
            }
        }

        #endregion

        #endregion


        #region Helper Method
        /// <summary>
        /// Passes the same second argument, true, to Enqueue that the payload handlers use.
        /// </summary>
        private void OnEnable()
        {
            // Restore Posture Warning State
            _postureDetector.Enqueue(Settings.PostureWarning.Value ?? false, true);

            // Restore Posture Warning Distance
            _postureDistanceExecutor.Enqueue(Settings.PostureWarning.Distance ?? 50, true);

            // Restore Posture Warning Sensitivity
            _postureSensitivityExecutor.Enqueue(Settings.PostureWarning.Sensitivity ?? 30, true);

            // Restore Eye Wellness State;
            _eyeWellnessStateExecutor.Enqueue(Settings.EyeCare.Value ?? false, true);
        }
        private void OnDisable()
        {
            // Reset Posture Warning State
            _postureDetector.Enqueue(false, true);
            // Reset Eye Wellness State;
            _eyeWellnessStateExecutor.Enqueue(false, true);
        }

        /// <summary>
        /// Returns false whenever the mode is disabled, so the queue's view of the feature matches
        /// the state that OnDisable sends.
        /// </summary>
        bool GetEyeWellnessStatus()
        {
            if (Enabled)
            {
                return Settings.EyeCare.Value ?? false;
            }
            return false;
        }

        bool GetPostureWarning()
        {
            if (Enabled)
            {
                return Settings.PostureWarning.Value ?? false;
            }
            return false;
        }

        /// <summary>
        /// Distance and sensitivity do not depend on Enabled, because disabling the mode does not
        /// reset them.
        /// </summary>
        int GetPostureWarningDistance()
        {
            return Settings.PostureWarning.Distance ?? 50;
        }

        int GetPostureWarningSensitivity()
        {
            return Settings.PostureWarning.Sensitivity ?? 30;
        }

        /// <summary>
        /// Each executor converts the service's integer result to EvritraViewErrorType and gives it
        /// to ErrorScanning, so a failed queued command is reported the same way as the direct
        /// distance read.
        /// </summary>
        void EyeWellnessExecute(bool enable)
        {
            var error = (EvritraViewErrorType)_awareService.SetEyeWellnessActiveState(enable);
            ErrorScanning(error);
        }

        void PostureWarningExecute(bool value)
        {
            var error = (EvritraViewErrorType)_awareService.SetPostureReminderActiveState(value);
            ErrorScanning(error);
        }

        void PostureWarningDistanceExecute(int distance)
        {
            var error = (EvritraViewErrorType)_awareService.SetPostureReminderDistance(distance);
            ErrorScanning(error);
        }

        void PostureWarningSensitivityExecutor(int sensitivity)
        {
            var error = (EvritraViewErrorType)_awareService.SetPostureReminderSensitivity(sensitivity);
            ErrorScanning(error);
        }
        /// <summary>
        /// Runs when the battery manager raises its request event. It fills the settings passed by
        /// reference and uses false if the settings or a sub-object is missing.
        /// </summary>
        void SetWellnessBatterySettings(ref EvritraViewBatterySettings settings)
        {
            settings.BatterySetting.EyeCare = Settings?.EyeCare?.AllowOnBattery ?? false;
            settings.BatterySetting.PostureWarning = Settings?.PostureWarning?.AllowOnBattery ?? false;
        }

        /// <summary>
        /// Eye care is checked before posture warning, so when both are on, eye care is the first
        /// to write the shared HasError fields.
        /// </summary>
        void OnScanFeatureStatus(ref FeatureStatus status)
        {
            CheckEyeCare(ref status);
            CheckPostureWarning(ref status);
        }


        /// <summary>
        /// Only checked while eye care is on. An error from EvritraView is reported before one
        /// from the aware service, and aware codes count only above AwareBaseCode. The first error
        /// found sets the overall, wellness and eye care fields.
        /// </summary>
        void CheckEyeCare(ref FeatureStatus status)
        {
            // A null Value counts as off here, the same as false.
            if (Settings.EyeCare.Value != true)
                return;
            status.CheckingAwareError( _awareService);
            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                status.HasError = true;
                status.Wellness.HasError = true;
                status.Wellness.EyeCare = status.EvritraViewError.Value;
                return;
            }
            else if (status.AwareError > EvritraViewErrorType.AwareBaseCode)
            {
                status.HasError = true;
                status.Wellness.HasError = true;
                status.Wellness.EyeCare = status.AwareError.Value;
                return;
            }
        }

        /// <summary>
        /// Follows the same rules as CheckEyeCare, but writes the error code into
        /// Wellness.PostureWarning instead.
        /// </summary>
        void CheckPostureWarning(ref FeatureStatus status)
        {
            // Posture warning is checked only while it is switched on. A null Value counts as off.
            if (Settings.PostureWarning.Value != true)
                return;
            // This queries the aware service again, even if the eye care check just did so.
            status.CheckingAwareError(_awareService);
            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                status.HasError = true;
                status.Wellness.HasError = true;
                status.Wellness.PostureWarning = status.EvritraViewError.Value;
                return;
            }
            else if (status.AwareError > EvritraViewErrorType.AwareBaseCode)
            {
                status.HasError = true;
                status.Wellness.HasError = true;
                status.Wellness.PostureWarning = status.AwareError.Value;
                return;
            }
        }

        #endregion
    }
}
