/*
 * Shared base for per-mode contracts. It registers Get-Config, Set-Config and Toggle, and it loads
 * settings and metrics from storage once, at construction. The mode's on/off state is kept in a
 * limitation queue that is seeded from stored state. Toggle and the environment's
 * adaptive-modes-disabled event both go through SetModeState, which stores the state and fires an
 * update event when the queue accepts the value. Derived classes supply the defaults, the
 * deserialization, the rule for merging new settings and the Enable callback that the queue
 * drives.
 */
using System;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using BrivoRix.Entry.Events;
using BrivoRix.PayloadTypes;
using LimitationQueue = BrivoRix.Common.LimitationQueue<bool>;
using AdaptiveMode = BrivoRix.Common.AdaptiveMode;
using IStorage = BrivoRix.Common.IStorage;
using FeatureStatusExtension = BrivoRix.Common.FeatureStatusExtension;
using LvfResumed = BrivoRix.Common.LvfResumed;
using AdaptiveModesEnvironment = BrivoRix.Common.AdaptiveModesEnvironment;
using EvritraViewErrorType = BrivoRix.Common.EvritraViewErrorType;

namespace BrivoRix.ContractHandlers
{
    public abstract class BaseModeContract<TSettings, TMetrics> : BaseContract
        where TSettings : Serialization<TSettings>
        where TMetrics : Serialization<TMetrics>, new()
    {
        private readonly AdaptiveMode _mode;
        private readonly LimitationQueue _limitationQueue;

        protected abstract void Enable(bool enable);
        protected abstract TSettings SettingsDeserialize(string source);

        protected abstract bool ModifySettings(TSettings newSettings, ref TSettings oldSettings, string clientId,
            ref bool stopDefaultScan);

        protected abstract TSettings GetDefaultSettings();

        public BaseModeContract(AdaptiveMode mode, IStorage storage)
            : base(mode)
        {
            Storage = storage;
            _mode = mode;
            // The lambda reads Storage and _mode only when the queue calls it, which is why both
            // are assigned first. Enable is handed to the queue as the callback that applies a
            // state.
            _limitationQueue = new LimitationQueue(() => Storage.GetState(_mode), Enable);
            Register("Get-Config", GetConfig);
            Register("Set-Config", SetConfig);
            Register("Toggle", Toggle);
            // These are subscriptions to static events, so AdaptiveModesEnvironment holds a
            // reference to this instance and calls it for every raise.
            AdaptiveModesEnvironment.OnAdaptiveModesDisabled += ResetModes;
            AdaptiveModesEnvironment.OnLvfResumed += OnLvfResumed;
            // GetConfig calls the abstract and virtual settings hooks from inside this
            // constructor. Their overrides therefore run before the derived class's constructor
            // body and cannot rely on fields that body sets.
            Settings = GetConfig();
            Metrics = GetMetrics();
        }

        public bool Enabled => _limitationQueue.Current;
        protected IStorage Storage { get; }
        protected TSettings Settings { get; }
        protected TMetrics Metrics { get; }

        public Response Toggle(string payload, string clientId,
            Action<Response> action, ref bool stopDefaultScan)
        {
            // The payload is parsed as an EnableModeRequest, and only its Enable flag is used.
            var request = Serialization<EnableModeRequest>.FromJson(payload);
            SetModeState(request.Enable);
            return new Response();
        }

        public Response GetConfig(string payload, string clientId,
            Action<Response> action, ref bool stopDefaultScan)
        {
            return new Response {Payload = Settings.ToJson()};
        }

        public void SetModeState(bool value)
        {
            // Storage and the update event are touched only when Enqueue returns true; Wait runs
            // in either case.
            if (_limitationQueue.Enqueue(value))
            {
                Logger.Debug($"in SetModeState mode - {_mode} - value - {value}");
                Storage.SetState(_mode, value);
                CustomEventUtil.UpdateModesStateEvent(_mode, value);
            }

            _limitationQueue.Wait();
        }

        public Response SetConfig(string payload, string clientId,
            Action<Response> action, ref bool stopDefaultScan)
        {
            if (string.IsNullOrEmpty(payload))
            {
                // A null or empty payload is answered with error code 404 and no description,
                // before any deserialization.
                return new Response {ErrorCode = 404};
            }

            // settings is a local copy of the reference, and Settings has no setter. If
            // ModifySettings reassigns it, Settings still refers to the old object, so SaveConfig
            // and the returned payload reflect only in-place changes to that object.
            var settings = Settings;
            var newSettings = SettingsDeserialize(payload);
            if (ModifySettings(newSettings, ref settings, clientId, ref stopDefaultScan))
            {
                SaveConfig();
            }

            return new Response {Payload = Settings.ToJson()};
        }

        /// <summary>
        /// Default hook: it passes the settings through unchanged and reports no change, so
        /// GetConfig writes only when defaults were used.
        /// </summary>
        protected virtual bool ExtendSettings(TSettings current, out TSettings last)
        {
            last = current;
            return false;
        }

        protected virtual void OnLvfResumed(ref bool hasError)
        {
        }

        protected void SaveConfig()
        {
            Storage.SetConfig<TSettings>(_mode, Settings);
        }

        protected TSettings GetConfig()
        {
            var changed = false;
            // A failed read and a stored null both fall back to defaults. For example, with
            // nothing stored, changed becomes true and the default ExtendSettings returns false,
            // so the defaults are written once and returned.
            if (!Storage.GetConfig<TSettings>(_mode, out var value) || value == null)
            {
                value = GetDefaultSettings();
                changed = true;
            }

            if (ExtendSettings(value, out var settings) || changed)
            {
                // This writes value, while the method returns the settings produced by
                // ExtendSettings.
                Storage.SetConfig(_mode, value);
            }

            return settings;
        }

        protected TMetrics GetMetrics()
        {
            // Missing metrics give a freshly constructed TMetrics, which the new() constraint
            // allows; nothing is written back to storage.
            if (!Storage.GetMetrics(_mode, out TMetrics value))
            {
                value = new TMetrics();
            }

            return value;
        }

        protected void ErrorScanning(EvritraViewErrorType type)
        {
            var featureStatus = FeatureStatusExtension.Default;
            // Ok leaves the default status as it is; any other error type is recorded on it before
            // the scan.
            if (type != EvritraViewErrorType.Ok)
            {
                featureStatus.EvritraViewError = type;
            }
            AdaptiveModesEnvironment.ScanFeatureStatus(featureStatus);
        }

        /// <summary>
        /// Handler for OnAdaptiveModesDisabled. It forces this mode off through the same path
        /// Toggle uses, so storage and the event are updated when the queue accepts the value.
        /// </summary>
        private void ResetModes()
        {
            SetModeState(false);
        }
    }
}
