/*
 * Runs the shield adaptive mode: it answers four registered queries that list installed apps and
 * manage the user's VPN client list, applies privacy alert and privacy guard settings to the aware
 * service, and launches the default VPN client when the network or the mode state changes.
 * Settings edits arrive through ModifySettings, which runs one handler per field. Each handler
 * writes into the passed-in settings, raises hasUpdate, records on/off metrics and telemetry, and,
 * while the mode is enabled, enqueues the new value on one of four LimitationQueue executors. Each
 * queue pairs a getter that rereads the stored config with an executor that calls the aware
 * service and hands its result to ErrorScanning. The constructor also subscribes to the battery
 * manager's settings event and to the environment's feature-status scan, so those callbacks read
 * the shared Settings whenever they fire.
 */
using BrivoRix.Common;
using BrivoRix.ContractHandlers.Base;
using BrivoRix.PayloadTypes;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ObmeRio;
using System.Linq;
using System;
using System.Collections.Generic;

namespace BrivoRix.ContractHandlers.Shield
{
    // class which handles all queries for the shield mode
    public class ShieldContract : BaseModeContract<ShieldModeSettings, ShieldModeMetrics>, INetworkChanged
    {
        /// <summary>
        /// Chunk size for progress responses: GetApps and Scan send their lists 30 entries per
        /// Progress response.
        /// </summary>
        private const int MAXRESPONSECOUNT = 30;
        private readonly IAwareService _awareService;
        private readonly IAppManager _appManager;
        private readonly INetworkManager _networkManager;
        /// <summary>
        /// Each of the four queues is built in the constructor from a getter that reads the stored
        /// value and an executor that applies a value to the aware service; handlers call Enqueue
        /// and copy its bool result into stopDefaultScan.
        /// </summary>
        private readonly LimitationQueue<bool> _privacyGuardExecutor;
        private readonly LimitationQueue<bool> _privacyAlertExecutor;
        private readonly LimitationQueue<Alert> _privacyAlertDurationExecutor;
        private readonly LimitationQueue<Notification> _privacyAlertNotificationExecutor;
        /// <summary>
        /// Assigned only in the constructor; besides the event subscription it also receives
        /// AllowOnBattery changes for privacy alert and guard.
        /// </summary>
        private IEvritraViewBatteryManager _evritraViewBatteryManager;

        // Constructor
        public ShieldContract(IStorage storage, IAppManager appManager, INetworkManager networkManager,
                              IAwareService awareService, IEvritraViewBatteryManager evritraViewBatteryManager)
            : base(AdaptiveMode.Shield, storage)
        {
            _awareService = awareService;
            _appManager = appManager;
            _networkManager = networkManager;
            _evritraViewBatteryManager = evritraViewBatteryManager;
            // The battery manager raises this event with a settings object passed by ref, and
            // SetShieldBatterySettings fills in the shield's two battery flags from the current
            // Settings.
            _evritraViewBatteryManager.OnBatterySettingsUpdating += SetShieldBatterySettings;
            // Feature-status scans pass one FeatureStatus by ref through the auto-prompt, privacy
            // alert and privacy guard checks.
            AdaptiveModesEnvironment.OnScanFeatureStatus += OnScanFeatureStatus;
            // Query names map to handlers with the same four-argument signature; each returns a
            // Response and may first report progress chunks.
            Register("Get-Apps", GetApps);
            Register("Scan-VpnClients", Scan);
            Register("Add-Apps", AddApps);
            Register("Delete-Vpn", DeleteVPN);
            // Getter and executor pairs: the getter rereads the stored config, the executor pushes
            // a value to the aware service.
            _privacyAlertExecutor = new LimitationQueue<bool>(GetPrivacyAlert, PrivacyAlertExecute);
            _privacyAlertDurationExecutor = new LimitationQueue<Alert>(GetPrivacyAlertDisplay, PrivacyAlertDisplayExecute);
            _privacyAlertNotificationExecutor = new LimitationQueue<Notification>(GetPrivacyAlertNotificationTime, PrivacyAlertNotificationTimeExecute);
            _privacyGuardExecutor = new LimitationQueue<bool>(GetPrivacyGuardStatus, PrivacyGuardExecute);
        }

        /// <summary>
        /// Gets the adaptive mode specific apps.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="reportProgress">The progress reporter.</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        /// <returns></returns>
        public Response GetApps(string payload, string clientId, Action<Response> reportProgress, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info(@"GetApps");
            // Every installed app, sorted by name; the count is logged before the VPN clients are
            // filtered out.
            var appInfolist = _appManager.GetAllApps().OrderBy(p => p.Name).ToList();
            LogUtil.Logger.Info(string.Format("GetApps Count - {0}", appInfolist.Count));
            // Drops any app whose lower-cased name equals the lower-cased name of an existing VPN
            // client, so the result lists only apps not yet in the client list.
            var appInfos = appInfolist.Where(p => Settings.VpnClients.All(q => q.Name.ToLowerInvariant() != p.Name.ToLowerInvariant())).OrderBy(p => p.Name).ToList();
            var count = 0;
            // Worked example: 65 apps send chunks 0–29, 30–59 and 60–64, stopping when count
            // reaches 90. Because the test is count <= Count, exactly 60 apps send a third, empty
            // chunk, and an empty list still sends one empty chunk.
            do
            {
                // Skip and Take receive count by value, so advancing count afterwards does not
                // shift the chunk being serialized.
                var modifiedApps = appInfos.Skip(count).Take(MAXRESPONSECOUNT);
                count = count + MAXRESPONSECOUNT;
                // With no progress callback the loop still runs to the end but sends nothing, and
                // the caller only gets the Complete response.
                if (reportProgress != null)
                {
                    reportProgress(new Response
                    {
                        Type = ResponseType.Progress,
                        Payload = SerializeUtil.ToJson(modifiedApps)
                    });
                }
            } while (count <= appInfos.Count());

            // The app data travels only in the Progress chunks; the Complete response carries an
            // empty payload.
            return new Response { Type = ResponseType.Complete, Payload = string.Empty };
        }

        /// <summary>
        /// Scans this instance.
        /// </summary>
        /// <returns></returns>
        public Response Scan(string payload, string clientId, Action<Response> reportProgress, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info(@"Scan");
            // Rebuilds Settings.VpnClients from the installed apps first, so the list always holds
            // the Windows built-in entry and the first chunk is never empty.
            RefreshInstalledVPNClients();
            // Persists the refreshed list before sending it, so the stored config matches what the
            // progress chunks carry.
            SaveConfig();
            var count = 0;
            // Send to UI in chunk responses 
            do
            {
                // Same chunking as GetApps: 31 clients go out as 30 and 1, while exactly 30
                // clients add a trailing empty chunk.
                var modifiedApps = Settings.VpnClients.Skip(count).Take(MAXRESPONSECOUNT);
                count = count + MAXRESPONSECOUNT;
                if (reportProgress != null)
                {
                    reportProgress(new Response
                    {
                        Type = ResponseType.Progress,
                        Payload = SerializeUtil.ToJson(modifiedApps)
                    });
                }
            } while (count <= Settings.VpnClients.Count());
            return new Response { Type = ResponseType.Complete, Payload = string.Empty };
        }

        /// <summary>
        /// Adds the apps.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="action">The action.</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        /// <returns></returns>
        public Response AddApps(string payload, string clientId, Action<Response> action, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info(@"AddApps");
            // Payload is an AppList JSON; the 404 error code comes back when it holds no apps,
            // before any setting changes.
            var appList = Serialization<AppList>.FromJson(payload);

            if (appList.AppInfos.Count <= 0)
            {
                return new Response { ErrorCode = 404 };
            }

            // New ranks continue after the highest existing one, e.g. ranks -1, 1 and 2 give new
            // apps 3, 4 and so on; an empty list starts them at 1.
            var rank = Settings.VpnClients.Count <= 0 ? 0 : Settings.VpnClients.Max(vpn => vpn.Rank.Value);
            appList.AppInfos.ForEach(appInfo =>
            {
                // The case-insensitive name match runs against the live list, so an app already
                // present, or repeated within the payload, is added once. New entries are Local
                // and never default.
                if (Settings.VpnClients.FirstOrDefault(vpn => vpn.Name.Equals(appInfo.Name, StringComparison.OrdinalIgnoreCase)) == null)
                { Settings.VpnClients.Add(new VpnClient() { Id = appInfo.Id, Name = appInfo.Name, Icon = appInfo.Icon, VPNType = Vpntype.Local, Rank = ++rank, IsDefault = false }); }
            });

            // Ordering puts the default client first, then PreDefined, Local and Windows types;
            // LINQ ordering is stable, so entries inside a group keep their previous order.
            Settings.VpnClients = Settings.VpnClients.OrderByDescending(x => x.IsDefault)
                             .ThenByDescending(x => x.VPNType == Vpntype.PreDefined)
                             .ThenByDescending(x => x.VPNType == Vpntype.Local)
                             .ThenByDescending(x => x.VPNType == Vpntype.Windows).ToList();
            // Saved before returning, and the response carries the whole serialized settings
            // rather than only the changed list.
            SaveConfig();
            return new Response { Payload = Settings.ToJson() };
        }


        /// <summary>
        /// Deletes the vpn.
        /// </summary>
        /// <param name="payload">The payload.</param>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="action">The action.</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        /// <returns></returns>
        public Response DeleteVPN(string payload, string clientId, Action<Response> action, ref bool stopDefaultScan)
        {
            // Payload is a VpnClient JSON; only its Name is used.
            var vpnToDelete = Serialization<VpnClient>.FromJson(payload);
            LogUtil.Logger.Info(@"DeleteVPN-" + vpnToDelete.Name);
            // Exact, case-sensitive name match, unlike the case-insensitive matches elsewhere.
            // SingleOrDefault throws if two clients share the exact name; when none match, Remove
            // gets null and the list is unchanged.
            Settings.VpnClients?.Remove(Settings.VpnClients?.SingleOrDefault(x => x.Name == vpnToDelete.Name));
            // The name is recorded even when no client was removed; RefreshInstalledVPNClients
            // checks this list so a later scan does not bring the deleted app back as a PreDefined
            // client.
            Settings.DeletedVpnList?.Add(vpnToDelete.Name);
            SaveConfig();
            return new Response { Payload = Settings.ToJson() };
        }

        public void NotifyNetworkChanged()
        {
            // Network change callback: re-runs the launch decision for the new connection with the
            // in-memory Settings.
            LogUtil.Logger.Info(@"NotifyNetworkChanged");
            LaunchVPN(Settings);
        }

        /// <summary>
        /// Enables or disables this instance.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        protected override void Enable(bool enable)
        {

            // Enabling pushes all four privacy values to their queues before a possible VPN
            // launch; disabling only turns privacy alert and guard off and sends no timings.
            if (enable)
            {
                OnEnable(Settings);
                LaunchVPN(Settings);
            }
            else
            {
                OnDisable();
            }
        }

        /// <summary>
        /// Gets the default settings.
        /// </summary>
        /// <returns></returns>
        protected override ShieldModeSettings GetDefaultSettings()
        {
            // Every feature off, both timings at Five, and empty client and deleted-name lists;
            // VpnClients must start as a list because the query handlers enumerate it without null
            // checks.
            return new ShieldModeSettings()
            {
                VpnClients = new List<VpnClient>(),
                PrivacyAlert = new PrivacyAlertSetting()
                {
                    Value = false,
                    AllowOnBattery = false,
                    AlertDuration = Alert.Five,
                    NotificationTiming = Notification.Five,
                },
                PrivacyGuard = new PrivacyGuardSetting()
                {
                    Value = false,
                    AllowOnBattery = false,
                },
                AutoPromptVPN = false,
                PromptForPublicNetwork = false,
                DeletedVpnList = new List<string>()
            };
        }

        /// <summary>
        /// Settingses the deserialize.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns></returns>
        protected override ShieldModeSettings SettingsDeserialize(string source)
        {
            return Serialization<ShieldModeSettings>.FromJson(source);
        }

        /// <summary>
        /// Modifies the settings.
        /// </summary>
        /// <param name="newShield">The new shield.</param>
        /// <param name="oldShield">The old shield.</param>
        /// <param name="clientId">The client identifier.</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        /// <returns></returns>
        protected override bool ModifySettings(ShieldModeSettings newShield, ref ShieldModeSettings oldShield, string clientId, ref bool stopDefaultScan)
        {
            // Starts false and each handler sets it only when its field differs from the stored
            // one, so the result tells the caller whether anything changed.
            var hasUpdate = false;

            // The scalar handlers return early on a null field, leaving it as stored. Order
            // matters: stopDefaultScan is overwritten, not combined, by each handler that
            // enqueues, so the last enqueuing one decides it, and OnAutoPromptVPNUpdated runs
            // LaunchVPN before the prompt mode and default client of the same request are applied.
            OnPrivacyAlertUpdated(newShield.PrivacyAlert?.Value, ref oldShield, ref hasUpdate, ref stopDefaultScan);
            OnPrivacyAlertAllowOnBatteryUpdated(newShield.PrivacyAlert?.AllowOnBattery, ref oldShield, ref hasUpdate);
            OnPrivacyAlertDurationUpdated(newShield.PrivacyAlert?.AlertDuration, ref oldShield, ref hasUpdate, ref stopDefaultScan);
            OnPrivacyAlertNotificationTimingUpdated(newShield.PrivacyAlert?.NotificationTiming, ref oldShield, ref hasUpdate, ref stopDefaultScan);
            OnPrivacyGuardUpdated(newShield.PrivacyGuard?.Value, ref oldShield, ref hasUpdate, ref stopDefaultScan);
            OnPrivacyGuardAllowBatteryUpdated(newShield.PrivacyGuard?.AllowOnBattery, ref oldShield, ref hasUpdate);
            OnAutoPromptVPNUpdated(newShield.AutoPromptVPN, ref oldShield, ref hasUpdate);
            OnPromptVPNActionsUpdated(newShield.PromptForPublicNetwork, ref oldShield, ref hasUpdate);
            OnDefaultVPNUpdated(newShield.VpnClients, ref oldShield, ref hasUpdate);

            return hasUpdate;
        }


        /// <summary>
        /// When LVF resumed then going to apply all settings.
        /// </summary>
        /// <param name="hasError">if set to <c>true</c> [has error].</param>
        protected override void OnLvfResumed(ref bool hasError)
        {

            // Reapplies the state straight to the aware service, bypassing the queues; any call
            // not returning Ok sets hasError, and |= keeps an earlier error from being cleared.
            if (Enabled)
            {
                // Null values fall back to the defaults: feature off, timings Five.
                hasError |= _awareService.SetPrivacyAlertActiveState(Settings.PrivacyAlert.Value ?? false) != (uint)EvritraViewErrorType.Ok;
                hasError |= _awareService.SetPrivacyAlertDisplayTime((int)(Settings.PrivacyAlert.AlertDuration ?? Alert.Five)) != (uint)EvritraViewErrorType.Ok;
                hasError |= _awareService.SetPrivacyAlertStopTime((int)(Settings.PrivacyAlert.NotificationTiming ?? Notification.Five)) != (uint)EvritraViewErrorType.Ok;
                hasError |= _awareService.SetPrivacyGuardActiveState(Settings.PrivacyGuard.Value ?? false) != (uint)EvritraViewErrorType.Ok;
            }
            else
            {
                // While the mode is disabled both features are forced off and the timings are not
                // sent.
                hasError |= _awareService.SetPrivacyAlertActiveState(false) != (uint)EvritraViewErrorType.Ok;
                hasError |= _awareService.SetPrivacyGuardActiveState(false) != (uint)EvritraViewErrorType.Ok;
            }
        }


        /// <summary>
        /// Get the Default VPN and Launch.
        /// </summary>
        /// <param name="shieldModeSettings">ModeSetting Payload</param>
        private void LaunchVPN(ShieldModeSettings shieldModeSettings)
        {
            LogUtil.Logger.Info(@"LaunchVPN");
            try
            {
                // Stops when the mode is disabled or auto-prompt is false; a null AutoPromptVPN
                // does not match "is false" and goes on.
                if (!Enabled || shieldModeSettings is null || shieldModeSettings.AutoPromptVPN is false)
                {
                    return;
                }

                // A null PromptForPublicNetwork makes this cast throw, which the catch below logs,
                // so nothing is launched.
                bool promptForPublicNetwork = (bool)shieldModeSettings.PromptForPublicNetwork;
                // Only the first client flagged as default is launched.
                var defaultVPN = shieldModeSettings.VpnClients.FirstOrDefault(x => x.IsDefault == true);
                if (defaultVPN is null)
                {
                    LogUtil.Logger.Debug(@"No Default VPN.");
                    return;
                }

                // if promptForPublicNetwork only Launch when connect for public network
                if (promptForPublicNetwork && _networkManager.IsPublicNetwork())
                {
                    _appManager.LaunchApp(defaultVPN);
                    LogUtil.Logger.Debug($"Connected to public network: {_networkManager.IsPublicNetwork()} and Default VPN is {defaultVPN.Name}");

                }
                // else Launch when connect for wifi
                else if (!promptForPublicNetwork && _networkManager.IsConnectedToWifi())
                {
                    _appManager.LaunchApp(defaultVPN);
                    LogUtil.Logger.Debug($"Connected to Wifi: {_networkManager.IsConnectedToWifi()} and Default VPN is {defaultVPN.Name}");
                }
            }
            catch (Exception ex)
            {
                // Errors from settings, network checks or the launch are logged and swallowed, so
                // enable, network-change and settings callers never see them.
                LogUtil.Logger.Error("Exception in Launch vpn " + ex.Message);
            }
        }

        /// <summary>
        /// Get PrivacyGuard Status
        /// </summary>
        /// <returns></returns>
        private bool GetPrivacyGuardStatus()
        {
            // Guard queue getter: false when the mode is disabled or the stored value is null.
            var settings = GetConfig();
            return Enabled && settings.PrivacyGuard.Value.GetValueOrDefault();
        }

        /// <summary>
        /// Execute for Privacy Guard.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        private void PrivacyGuardExecute(bool enable)
        {
            // The aware service returns a uint code that is cast to EvritraViewErrorType for
            // ErrorScanning; the other three executors follow the same pattern.
            var result = (EvritraViewErrorType)_awareService.SetPrivacyGuardActiveState(enable);
            ErrorScanning(result);
        }

        /// <summary>
        /// Execute for Privacy Alert.
        /// </summary>
        /// <param name="alert">The alert.</param>
        private void PrivacyAlertExecute(bool alert)
        {
            var result = (EvritraViewErrorType)_awareService.SetPrivacyAlertActiveState(alert);
            ErrorScanning(result);
        }

        /// <summary>
        /// Execute for Privacy Alert Display Time.
        /// </summary>
        /// <param name="time">The time.</param>
        private void PrivacyAlertDisplayExecute(Alert time)
        {
            // The Alert duration is sent as its integer value.
            var result = (EvritraViewErrorType)_awareService.SetPrivacyAlertDisplayTime((int)time);
            ErrorScanning(result);
        }

        /// <summary>
        /// Execute for Privacy Alert Notification Time.
        /// </summary>
        /// <param name="notification">The notification.</param>
        private void PrivacyAlertNotificationTimeExecute(Notification notification)
        {
            // The notification timing is sent to the aware service as the privacy alert stop time,
            // as an integer.
            var result = (EvritraViewErrorType)_awareService.SetPrivacyAlertStopTime((int)notification);
            ErrorScanning(result);
        }

        /// <summary>
        /// On Privacy Alert Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        private void OnPrivacyAlertUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info("OnPrivacyAlertUpdated");
            if (value is null)
            {
                return;
            }

            // Only a real change goes on; resending the stored value records no metrics, telemetry
            // or queue work.
            if (settings.PrivacyAlert.Value != value)
            {
                hasUpdate = true;
                settings.PrivacyAlert.Value = value;

                var telemetry = new TelemetryModel() { FeatureName = "Privacy Alert", Value = settings.PrivacyAlert.Value == true ? "On" : "Off" };
                // Metrics keep the UTC tick count of when the feature was turned on; turning it
                // off computes the on-duration from that start, attaches it to the telemetry and
                // clears the start.
                if (value == true)
                {
                    Metrics.PrivacyAlert = DateTime.UtcNow.Ticks;
                }
                else
                {
                    telemetry.Duration = TelemetryHelper.GetDuration(Metrics.PrivacyAlert);
                    Metrics.PrivacyAlert = null;
                }

                // Metrics are stored right here on each toggle, and the telemetry reports the new
                // On or Off state.
                Storage.SetMetrics(AdaptiveMode.Shield, Metrics);
                TelemetryHelper.SendTelemetry(telemetry);

                // Settings change either way, but the aware service is only told while the mode is
                // enabled; Enable(true) later pushes the stored value through OnEnable.
                if (Enabled)
                    stopDefaultScan = _privacyAlertExecutor.Enqueue(settings.PrivacyAlert.Value ?? false);
            }
        }

        /// <summary>
        /// On PrivacyAlert Allow on battery updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        private void OnPrivacyAlertAllowOnBatteryUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate)
        {
            LogUtil.Logger.Info("OnPrivacyAlertAllowOnBatteryUpdated");
            if (value is null)
            {
                return;
            }

            if (settings.PrivacyAlert.AllowOnBattery != value)
            {
                hasUpdate = true;
                settings.PrivacyAlert.AllowOnBattery = value;
                // Passed to the battery manager even while the mode is disabled; value is known to
                // be non-null here.
                _evritraViewBatteryManager.SetPrivacyAlert((bool)value);
            }
        }

        /// <summary>
        /// On PrivacyAlert Duration Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        private void OnPrivacyAlertDurationUpdated(Alert? value, ref ShieldModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info("OnPrivacyAlertDurationUpdated");
            if (value is null)
            {
                return;
            }

            if (settings.PrivacyAlert.AlertDuration != value)
            {
                hasUpdate = true;
                settings.PrivacyAlert.AlertDuration = value;
                // Enqueued only while enabled; OnEnable and OnLvfResumed send the stored duration
                // later.
                if (Enabled)
                    stopDefaultScan = _privacyAlertDurationExecutor.Enqueue(settings.PrivacyAlert.AlertDuration ?? Alert.Five);
            }
        }

        /// <summary>
        /// On Privacy Alert Noitification Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        private void OnPrivacyAlertNotificationTimingUpdated(Notification? value, ref ShieldModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info("OnPrivacyAlertNotificationTimingUpdated");
            if (value is null)
            {
                return;
            }

            if (settings.PrivacyAlert.NotificationTiming != value)
            {
                hasUpdate = true;
                settings.PrivacyAlert.NotificationTiming = value;
                // Same flow as the display time, feeding the queue whose executor sets the stop
                // time.
                if (Enabled)
                    stopDefaultScan = _privacyAlertNotificationExecutor.Enqueue(settings.PrivacyAlert.NotificationTiming ?? Notification.Five);
            }
        }

        /// <summary>
        /// On Privacy Guard Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        /// <param name="stopDefaultScan">if set to <c>true</c> [stop default scan].</param>
        private void OnPrivacyGuardUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate, ref bool stopDefaultScan)
        {
            LogUtil.Logger.Info("OnPrivacyGuardUpdated");
            if (value is null)
            {
                return;
            }

            // Same toggle, metrics, telemetry and queue flow as privacy alert, using the guard
            // fields and queue.
            if (settings.PrivacyGuard.Value != value)
            {
                hasUpdate = true;
                settings.PrivacyGuard.Value = value;

                var telemetry = new TelemetryModel() { FeatureName = "Privacy Guard", Value = settings.PrivacyGuard.Value == true ? "On" : "Off" };
                if (value == true)
                {
                    Metrics.PrivacyGuard = DateTime.UtcNow.Ticks;
                }
                else
                {
                    telemetry.Duration = TelemetryHelper.GetDuration(Metrics.PrivacyGuard);
                    Metrics.PrivacyGuard = null;
                }

                Storage.SetMetrics(AdaptiveMode.Shield, Metrics);
                TelemetryHelper.SendTelemetry(telemetry);

                if (Enabled)
                {
                    stopDefaultScan = _privacyGuardExecutor.Enqueue(settings.PrivacyGuard.Value ?? false);
                }
            }
        }


        /// <summary>
        /// On Privacy Guard Allow on Battery Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        private void OnPrivacyGuardAllowBatteryUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate)
        {
            LogUtil.Logger.Info("OnPrivacyGuardAllowBatteryUpdated");
            if (value is null)
            {
                return;
            }

            if (settings.PrivacyGuard.AllowOnBattery != value)
            {
                hasUpdate = true;
                settings.PrivacyGuard.AllowOnBattery = value;
                // Like the alert battery flag, this reaches the battery manager regardless of
                // Enabled.
                _evritraViewBatteryManager.SetPrivacyGuard((bool)value);
            }
        }

        /// <summary>
        /// On Auto Prompt VPN Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        private void OnAutoPromptVPNUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate)
        {
            LogUtil.Logger.Info("OnAutoPromptVPNUpdated");
            if (value is null)
            {
                return;
            }

            if (settings.AutoPromptVPN != value)
            {
                hasUpdate = true;
                settings.AutoPromptVPN = value;

                var telemetry = new TelemetryModel() { FeatureName = "Auto-Prompt VPN", Value = settings.AutoPromptVPN == true ? "On" : "Off" };
                if (value == true)
                {
                    // Start ticks for the auto-prompt duration, cleared and reported when it is
                    // turned off.
                    Metrics.AutoPromptVPN = DateTime.UtcNow.Ticks;
                }
                else
                {
                    telemetry.Duration = TelemetryHelper.GetDuration(Metrics.AutoPromptVPN);
                    Metrics.AutoPromptVPN = null;
                }

                Storage.SetMetrics(AdaptiveMode.Shield, Metrics);
                TelemetryHelper.SendTelemetry(telemetry);

                // Called with the just-modified settings: turning auto-prompt on may launch the
                // default VPN at once, while turning it off returns early inside LaunchVPN. It
                // sees the stored prompt mode and default client, since those handlers run after
                // it.
                LaunchVPN(settings);
            }
        }

        /// <summary>
        /// On Prompt VPN Actions Updated.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        private void OnPromptVPNActionsUpdated(bool? value, ref ShieldModeSettings settings, ref bool hasUpdate)
        {
            LogUtil.Logger.Info("OnPromptVPNActionsUpdated");
            try
            {
                if (value is null)
                {
                    return;
                }

                // Only stores the flag; LaunchVPN reads it on its next decision. Nothing is sent
                // to the aware service or recorded in metrics.
                if (settings.PromptForPublicNetwork != value)
                {
                    hasUpdate = true;
                    settings.PromptForPublicNetwork = value;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception in OnPromptVPNActionsUpdated: " + ex.Message);
            }
        }

        /// <summary>
        /// On Default VPN Updated.
        /// </summary>
        /// <param name="newVpnClients">The new vpn clients.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="hasUpdate">if set to <c>true</c> [has update].</param>
        private void OnDefaultVPNUpdated(List<VpnClient> newVpnClients, ref ShieldModeSettings settings, ref bool hasUpdate)
        {
            var oldVpnClients = settings.VpnClients;
            LogUtil.Logger.Info("OnDefaultVPNUpdated");
            // Returns when either list is empty. A null list makes the lifted <= comparison false,
            // so a null newVpnClients passes on to the next check.
            if (newVpnClients?.Count <= 0 || oldVpnClients?.Count <= 0)
            {
                LogUtil.Logger.Info($"New VPN Client count :{newVpnClients?.Count} and Old VPN client count : {oldVpnClients?.Count} ");
                return;
            }

            // Only the first incoming client matters: its name picks which stored client takes its
            // IsDefault value.
            var vpnToUpdate = newVpnClients is null ? null : newVpnClients.FirstOrDefault();
            if (vpnToUpdate is null)
            {
                LogUtil.Logger.Info($" VPN Client to update count :{vpnToUpdate} ");
                // Reached for a null incoming list; it reports an update without touching the
                // clients.
                hasUpdate = true;
                return;
            }

            var findApp = false;
            LogUtil.Logger.Info(" Name of the default vpn :" + vpnToUpdate.Name + " ");
            // Select runs during ToList and writes IsDefault on the stored client objects
            // themselves: the named one takes the incoming flag, all others become false. Example:
            // stored A (default) and B with incoming B marked default leaves A false and B true.
            // With no name match every client ends non-default, and hasUpdate is not raised.
            var vpnList = oldVpnClients.Select(x =>
            {
                if (x.Name.Equals(vpnToUpdate.Name, StringComparison.OrdinalIgnoreCase))
                {
                    x.IsDefault = vpnToUpdate.IsDefault;
                    findApp = true;
                }
                else
                {
                    x.IsDefault = false;
                }

                return x;
            }).ToList();

            if (true == findApp)
            {
                hasUpdate = true;
                oldVpnClients = vpnList;
                LogUtil.Logger.Info("Found default vpn :" + vpnToUpdate.Name + " ");
            }

            // Writes to Settings, not to the ref settings that the other handlers update.
            Settings.VpnClients = oldVpnClients;
        }

        /// <summary>
        /// On Disable.
        /// </summary>
        private void OnDisable()
        {
            // Only the on/off states are queued; the timings are not sent.
            _privacyAlertExecutor.Enqueue(false);
            _privacyGuardExecutor.Enqueue(false);
        }

        /// <summary>
        /// Gets the privacy alert.
        /// </summary>
        /// <returns></returns>
        private bool GetPrivacyAlert()
        {
            // Alert queue getter: false when the mode is disabled or the stored value is null.
            var settings = GetConfig();
            return Enabled && settings.PrivacyAlert.Value.GetValueOrDefault();
        }

        /// <summary>
        /// Gets the privacy alert display.
        /// </summary>
        /// <returns></returns>
        private Alert GetPrivacyAlertDisplay()
        {
            // Display-time queue getter; a null stored duration reads as Five, and unlike the
            // on/off getters it does not check Enabled.
            var settings = GetConfig();
            return settings.PrivacyAlert.AlertDuration.GetValueOrDefault(Alert.Five);
        }

        /// <summary>
        /// Gets the privacy alert notification time.
        /// </summary>
        /// <returns></returns>
        private Notification GetPrivacyAlertNotificationTime()
        {
            var settings = GetConfig();
            return settings.PrivacyAlert.NotificationTiming.GetValueOrDefault(Notification.Five);
        }

        /// <summary>
        /// On Enable.
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void OnEnable(ShieldModeSettings settings)
        {
            // Pushes the given settings to all four queues with nulls read as off or Five: alert
            // state, its two timings, then the guard.
            _privacyAlertExecutor.Enqueue(settings.PrivacyAlert.Value.GetValueOrDefault());
            _privacyAlertDurationExecutor.Enqueue(settings.PrivacyAlert.AlertDuration.GetValueOrDefault(Alert.Five));
            _privacyAlertNotificationExecutor.Enqueue(settings.PrivacyAlert.NotificationTiming.GetValueOrDefault(Notification.Five));
            _privacyGuardExecutor.Enqueue(settings.PrivacyGuard.Value.GetValueOrDefault());
        }

        /// <summary>
        /// Refresh the installed VPN client.
        /// </summary>
        private void RefreshInstalledVPNClients()
        {
            LogUtil.Logger.Info(@"RefreshInstalledVPNClients");
            var appInfos = _appManager.GetAllApps().ToList();
            // A fresh Windows built-in entry is made on every refresh, with a new Guid as Id and
            // Rank -1, which is how the previous one is found.
            var windowsVPN = new VpnClient()
            {
                Name = "Windows Built-in VPN",
                Id = Guid.NewGuid().ToString(),
                IsDefault = false,
                VPNType = Vpntype.Windows,
                Rank = -1
            };
            // Its default flag is carried over from the previous Rank -1 entry, so a refresh keeps
            // that choice.
            var existingWindowsVPN = Settings.VpnClients.FirstOrDefault(x => x.Rank == -1);
            if (existingWindowsVPN != null)
                windowsVPN.IsDefault = existingWindowsVPN.IsDefault;

            // With no installed apps the list is reset to the Windows entry alone, dropping every
            // other client.
            if (!appInfos.Any())
            {
                Settings.VpnClients = new List<VpnClient> { windowsVPN };
                return;
            }

            // Ranks continue after the highest stored one; the Windows entry's -1 counts, so a
            // list holding only it gives the first new client rank 0.
            var rank = Settings.VpnClients.Count <= 0 ? 0 : Settings.VpnClients.Max(vpn => vpn.Rank.Value);
            var newList = new List<VpnClient>();
            // The new list comes from installed apps only: a stored client is kept as the same
            // object, with its rank and default flag, when an installed app has its name, and
            // stored clients without an installed app, Local ones included, are left out.
            appInfos.ForEach(app =>
            {
                var existingVpn = Settings.VpnClients.FirstOrDefault(p => p.Name.Equals(app.Name, StringComparison.OrdinalIgnoreCase));
                if (existingVpn is not null)
                {
                    newList.Add(existingVpn);
                }
                else if (Settings.DeletedVpnList.FirstOrDefault(p => p.Equals(app.Name, StringComparison.OrdinalIgnoreCase)) == null &&
                         VPNPool.VPNPools.FirstOrDefault(v => v.Equals(app.Name, StringComparison.OrdinalIgnoreCase)) != null)
                {
                    // An installed app not yet listed is added as PreDefined only when its name is
                    // in VPNPool.VPNPools and it is not in DeletedVpnList; other apps stay out
                    // until added through Add-Apps.
                    newList.Add(new VpnClient()
                    {
                        Icon = app.Icon,
                        Name = app.Name,
                        Id = app.Id,
                        IsDefault = false,
                        VPNType = Vpntype.PreDefined,
                        Rank = ++rank
                    });
                }
            });
            // Appended last, then the same default-first, PreDefined, Local, Windows ordering as
            // AddApps is applied.
            newList.Add(windowsVPN);
            newList = newList.OrderByDescending(x => x.IsDefault)
                             .ThenByDescending(x => x.VPNType == Vpntype.PreDefined)
                             .ThenByDescending(x => x.VPNType == Vpntype.Local)
                             .ThenByDescending(x => x.VPNType == Vpntype.Windows).ToList();

            // Replaces the list in memory only; Scan saves it right after.
            Settings.VpnClients = newList;
        }

        /// <summary>
        /// Sets the shield battery settings.
        /// </summary>
        /// <param name="settings">The settings.</param>
        private void SetShieldBatterySettings(ref EvritraViewBatterySettings settings)
        {
            // Fills the shield part of the battery settings being assembled; missing settings read
            // as not allowed on battery.
            settings.BatterySetting.PrivacyAlert = Settings?.PrivacyAlert?.AllowOnBattery ?? false;
            settings.BatterySetting.PrivacyGuard = Settings?.PrivacyGuard?.AllowOnBattery ?? false;
        }

        /// <summary>
        /// Called when [scan feature status].
        /// </summary>
        /// <param name="status">The status.</param>
        private void OnScanFeatureStatus(ref FeatureStatus status)
        {
            // All three checks write into the same status; each may set the overall and shield
            // error flags and its own feature code.
            CheckAutoPromptVPN(ref status);
            CheckPrivacyAlert(ref status);
            CheckPrivacyGuard(ref status);
        }

        /// <summary>
        /// Check Auto Prompt VPN.
        /// </summary>
        /// <param name="status">The status.</param>
        private void CheckAutoPromptVPN(ref FeatureStatus status)
        {
            // Skips when an earlier step already gave auto-prompt a non-Ok code, or when
            // auto-prompt is off.
            if (status.Shield.AutoPromptVPN != (int)AdaptiveModeFeatureErrorType.AutoPromptVPNOk || !Settings.AutoPromptVPN.Value)
                return;
            // A null or empty client list raises no error; only a non-empty list with no default
            // client is reported as not supported.
            if (Settings.AutoPromptVPN == true && Settings.VpnClients != null && Settings.VpnClients.Count > 0)
            {
                if (!Settings.VpnClients.Any(client => client.IsDefault == true))
                {
                    // is setting has error
                    status.HasError = true;
                    status.Shield.HasError = true;
                    status.Shield.AutoPromptVPN = (int)AdaptiveModeFeatureErrorType.AutoPromptVPNNotSupported;

                }
            }
        }

        /// <summary>
        /// Check Privacy Alert.
        /// </summary>
        /// <param name="status">The status.</param>
        private void CheckPrivacyAlert(ref FeatureStatus status)
        {
            // Checked only while privacy alert is on.
            if (!Settings.PrivacyAlert.Value.GetValueOrDefault())
                return;
            // Fills the status error fields from the aware service; with both features on this
            // runs twice, once per check.
            status.CheckingAwareError(_awareService);
            // An EvritraView error above Ok takes precedence; the aware error is used only when it
            // is above AwareBaseCode.
            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                // is setting has error
                status.HasError = true;
                status.Shield.HasError = true;
                status.Shield.PrivacyAlert = status.EvritraViewError.Value;
            }
            else if (status.AwareError > EvritraViewErrorType.AwareBaseCode)
            {
                // is setting has error
                status.HasError = true;
                status.Shield.HasError = true;
                status.Shield.PrivacyAlert = status.AwareError.Value;
            }
        }

        /// <summary>
        /// Check Privacy Guard.
        /// </summary>
        /// <param name="status">The status.</param>
        private void CheckPrivacyGuard(ref FeatureStatus status)
        {
            if (!Settings.PrivacyGuard.Value.GetValueOrDefault())
                return;
            // Same query and precedence as the privacy alert check, recorded in the guard code.
            status.CheckingAwareError(_awareService);
            if (status.EvritraViewError > EvritraViewErrorType.Ok)
            {
                // is setting has error
                status.HasError = true;
                status.Shield.HasError = true;
                status.Shield.PrivacyGuard = status.EvritraViewError.Value;
            }
            else if (status.AwareError > EvritraViewErrorType.AwareBaseCode)
            {
                // is setting has error
                status.HasError = true;
                status.Shield.HasError = true;
                status.Shield.PrivacyGuard = status.AwareError.Value;
            }
        }
    }
}
