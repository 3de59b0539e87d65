/*
 * Wraps a motion alert RPC client for COM callers: reads its settings as a hand-built JSON string,
 * changes single settings with numeric result codes, and forwards setting changes through
 * StatusUpdated, which the constructor routes to the inherited DispatchEvent. The client is held
 * in an instance field, and each Init call replaces it. Setters return 0 on success, -255 when no
 * client exists and -1 when the call threw; GetMotionAlertSetting reports the same codes in an
 * errorCode JSON field. ReConnect removes a subscription and builds a new client, after which
 * RegisterCallback must be called again for updates to resume.
 */
using System;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities;
using SmartSenseHsaRpcClient;
using GarneVel.InjectionObject.Components.Shared;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public sealed class SmartMotionAlertRpcClient : EventListener
    {
        /// <summary>
        /// Per instance. It keeps its previous value if construction of a new client throws during
        /// Init.
        /// </summary>
        private SmartMotionAlert _rpcClient;
        public SmartMotionAlertRpcClient()
        {
            Init();
            this.StatusUpdated += DispatchEvent;
        }
        public event EventHandler<string> StatusUpdated;
        /// <summary>
        /// Counts subscriptions added by RegisterCallback minus those removed by
        /// UnRegisterCallback; ReConnect and Disconnect use it to decide whether to unsubscribe.
        /// </summary>
        public int EventUsedCount { get; set; }
        /// <summary>
        /// Each call adds one more handler to the current client's event. Duplicates are kept, so
        /// two calls raise StatusUpdated twice for each change.
        /// </summary>
        public int RegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SettingUpdated += this.RpcClient_SettingUpdated;
                    EventUsedCount++;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient RegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }
        public int UnRegisterCallback()
        {
            try
            {
                if (_rpcClient != null)
                {
                    _rpcClient.SettingUpdated -= this.RpcClient_SettingUpdated;
                    EventUsedCount--;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient UnRegisterCallback error:" + ex.Message);
            }

            return EventUsedCount;
        }
        /// <summary>
        /// Braces are doubled because string.Format treats single braces as placeholders. Booleans
        /// are written as the literals "true" and "false" because bool.ToString gives "True", which
        /// is not valid JSON. The "available" field is filled from Capacity.
        /// </summary>
        public string GetMotionAlertSetting()
        {
            string settingFormat = "{{\"available\": {0},\"enabled\":{1},\"cameraAllowed\":{2},\"alarmDuration\":{3},\"photoNumber\":{4},\"photoAddress\":\"{5}\",\"errorCode\":{6}}}";
            try
            {
                if (_rpcClient != null)
                {
                    var setting = this._rpcClient.GetAllSetting();
                    string photoAddress = string.Empty;
                    if (setting.PhotoAddress != null)
                    {
                        // Backslashes are doubled before quotes are escaped. In the other order,
                        // the backslash added for each quote would itself be doubled. For example,
                        // C:\Pics\"a" becomes C:\\Pics\\\"a\".
                        photoAddress = setting.PhotoAddress.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    }

                    int errorCode = 0;
                    // alarmDuration is reported as TotalSeconds, the same unit that
                    // SetMotionAlertAlarmDuration accepts.
                    return string.Format(settingFormat, setting.Capacity ? "true" : "false", setting.Enabled ? "true" : "false", setting.CameraAllowed ? "true" : "false", setting.AlarmDuration.TotalSeconds, setting.PhotoNumber, photoAddress, errorCode);
                }

                // Without a client the caller still gets a full JSON object: flags false, zeros,
                // an empty address and errorCode -255.
                return string.Format(settingFormat, "false", "false", "false", 0, 0, string.Empty, -255);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient GetMotionAlertSetting error:" + ex.Message);
                // Same fallback shape after a logged exception, but with errorCode -1.
                return string.Format(settingFormat, "false", "false", "false", 0, 0, string.Empty, -1);
            }
        }

        public long SetMotionAlertEnabled(bool enabled)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    this._rpcClient.SetEnabled(enabled);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to set motion alert enabled status:{errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("SmartMotionAlertRpcClient SetMotionAlertEnabled error:" + ex.Message);
            }

            return errorCode;
        }

        public long SetMotionAlertCameraAllowed(bool allowed)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    this._rpcClient.SetCameraAllowed(allowed);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to set motion alert camera allowed status:{errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("SmartMotionAlertRpcClient SetMotionAlertCameraAllowed error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// The uint is read as whole seconds: 90 becomes a TimeSpan of one minute thirty seconds,
        /// which GetMotionAlertSetting later reports as alarmDuration 90.
        /// </summary>
        public long SetMotionAlertAlarmDuration(uint duration)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    this._rpcClient.SetAlarmDuration(TimeSpan.FromSeconds(duration));
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to set motion alert alarm duration:{errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("SmartMotionAlertRpcClient SetMotionAlertAlarmDuration error:" + ex.Message);
            }

            return errorCode;
        }

        public long SetMotionAlertPhotoNumber(uint photoNumber)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    this._rpcClient.SetPhotoNumber(photoNumber);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to set motion alert camera allowed status:{errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("SmartMotionAlertRpcClient SetMotionAlertPhotoNumber error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// The address is passed on unescaped; escaping happens only when it is written into the
        /// JSON output.
        /// </summary>
        public long SetMotionAlertPhotoAddress(string address)
        {
            int errorCode = 0;
            try
            {
                if (_rpcClient != null)
                {
                    this._rpcClient.SetPhotoAddress(address);
                }
                else
                {
                    errorCode = -255;
                    LogUtil.Logger.Error($"Failed to set motion alert camera allowed status:{errorCode}");
                }
            }
            catch (Exception ex)
            {
                errorCode = -1;
                LogUtil.Logger.Error("SmartMotionAlertRpcClient SetMotionAlertPhotoAddress error:" + ex.Message);
            }

            return errorCode;
        }

        /// <summary>
        /// Unregisters only when the counter is positive, removing one subscription from the
        /// current client before Init replaces it. The new client starts with no subscriptions.
        /// </summary>
        public void ReConnect()
        {
            if (EventUsedCount > 0)
            {
                this.UnRegisterCallback();
            }

            this.Init();
        }

        /// <summary>
        /// Builds a new client and assigns it to the field. If the constructor throws, the
        /// assignment never happens and the old value, null on first use, remains. A
        /// NullReferenceException is logged at Info level as a missing-driver case; other
        /// exceptions are logged as errors.
        /// </summary>
        private void Init()
        {
            try
            {
                _rpcClient = new SmartMotionAlert();
                if (_rpcClient == null)
                {
                    LogUtil.Logger.Error("Failed to initialize rpc client");
                }
            }
            catch (NullReferenceException)
            {
                LogUtil.Logger.Info($"SmartMotionAlertRpcClient: smart sense driver may not installed or doesn't work");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient init error:" + ex.Message);
            }
        }

        /// <summary>
        /// Runs synchronously on the thread that raised SettingUpdated. It builds the same JSON
        /// shape as GetMotionAlertSetting with errorCode 0 and passes "StatusUpdated" as the
        /// sender.
        /// </summary>
        private void RpcClient_SettingUpdated(object sender, MotionAlertSetting e)
        {
            try
            {
                var settingFormat = "{{\"available\": {0},\"enabled\":{1},\"cameraAllowed\":{2},\"alarmDuration\":{3},\"photoNumber\":{4},\"photoAddress\":\"{5}\",\"errorCode\":{6}}}";
                string photoAddress = string.Empty;
                if (e.PhotoAddress != null)
                {
                    photoAddress = e.PhotoAddress.Replace("\\", "\\\\").Replace("\"", "\\\"");
                }

                int errorCode = 0;
                var resultJson = string.Format(settingFormat, e.Capacity ? "true" : "false", e.Enabled ? "true" : "false", e.CameraAllowed ? "true" : "false", e.AlarmDuration.TotalSeconds, e.PhotoNumber, photoAddress, errorCode);
                this.StatusUpdated?.Invoke("StatusUpdated", resultJson);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient StatusUpdated error. " + ex.Message);
            }
        }
        /// <summary>
        /// Removes one counted subscription, if any, before disposing the client. Errors from
        /// either step are logged and not rethrown.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (this.EventUsedCount > 0)
                {
                    this.UnRegisterCallback();
                }

                _rpcClient?.Dispose();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SmartMotionAlertRpcClient close error " + ex.Message);
            }
        }
    }
}
