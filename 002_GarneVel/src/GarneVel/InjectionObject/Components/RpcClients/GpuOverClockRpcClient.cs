/*
 * Exposes GPU overclock state from a GPUOC client as JSON strings and relays its SettingUpdated
 * events through StatusUpdated to DispatchEvent. It is created through a public constructor, so
 * each instance holds its own GPUOC client made by Init. Init logs failures instead of throwing
 * and can leave _rpcClient null. RegisterCallback and UnRegisterCallback keep EventUsedCount in
 * step with the subscriptions they add or remove, and ReConnect and Disconnect use that count to
 * decide whether to detach first. Setting queries and updates share one JSON shape, with errorCode
 * 0 on success.
 */
using SmartSenseHsaRpcClient;
using System;
using System.Runtime.InteropServices;
using Windows.System.Threading;
using Evritra.VantageService.Utilities.LogUtil;
using GarneVel.InjectionObject.Components.Shared;
using System.Globalization;


namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class GpuOverClockRpcClient : EventListener
    {
        private GPUOC _rpcClient;

        public GpuOverClockRpcClient()
        {
            Init();
            StatusUpdated += DispatchEvent;
        }

        public event EventHandler<string> StatusUpdated;

        /// <summary>
        /// Counts net registrations. Each RegisterCallback adds another subscription, so two calls
        /// make every update raise StatusUpdated twice.
        /// </summary>
        public int EventUsedCount { get; set; } = 0;

        public int RegisterCallback()
        {
            try
            {
                if (_rpcClient is not null)
                {
                    _rpcClient.SettingUpdated += RpcClient_SettingUpdated;
                    EventUsedCount++;
                }
            }
            catch (Exception e)
            {
                Logger.Error("GpuOverClockRpcClient RegisterCallback error:" + e.Message);
            }

            return EventUsedCount;
        }

        public int UnRegisterCallback()
        {
            try
            {
                if (_rpcClient is not null)
                {
                    _rpcClient.SettingUpdated -= RpcClient_SettingUpdated;
                    EventUsedCount--;
                }
            }
            catch (Exception e)
            {
                Logger.Error("GpuOverClockRpcClient UnRegisterCallback error:" + e.Message);
            }

            return EventUsedCount;
        }

        public string GetGpuOverClockSetting()
        {
            // Doubled braces are literal braces for string.Format. With no client this yields
            // {"available": false,"enabled":false,"freq": 0,"errorCode":-255}.
            string jsonFormat = "{{\"available\": {0},\"enabled\":{1}" +
                ",\"freq\": {2},\"errorCode\":{3}}}";

            try
            {
                if (_rpcClient is not null)
                {
                    GPUOCSetting setting = _rpcClient.GetAllSetting();
                    int rc = 0;

                    // available and freq are inserted as their formatted values, while enabled is
                    // written as lowercase true or false.
                    return string.Format(jsonFormat, setting.Capacity, setting.Enabled ? "true" : "false", setting.Frequence, rc);
                }
                else
                {
                    return string.Format(jsonFormat, "false", "false", 0, -255);
                }
            }
            catch (Exception e)
            {
                Logger.Error("GpuOverClockRpcClient GetGpuOverClockSetting error:" + e.Message);
                // adding err to response payload.
                return string.Format(jsonFormat, "false", "false", 0, -1);
            }
        }

        /// <summary>
        /// Returns 0 after SetEnabled, -255 when there is no client and -1 when the call throws,
        /// matching the errorCode values of GetGpuOverClockSetting.
        /// </summary>
        public long GpuOverClockEnabled(bool enabled)
        {
            int rc = 0;

            try
            {
                if (_rpcClient is not null)
                {
                    _rpcClient.SetEnabled(enabled);
                }
                else
                {
                    rc = -255;
                    Logger.Error($"GpuOverClockEnabled Failed to set gpuoc enabled status:{rc}");
                }
            }
            catch (Exception e)
            {
                rc = -1;
                Logger.Error("GpuOverClockRpcClient GpuOverClockEnabled error:" + e.Message);
            }

            return rc;
        }

        public void ReConnect()
        {
            // Detaches from the current client before Init replaces it. The new client gets no
            // handler until RegisterCallback is called again.
            if (EventUsedCount > 0)
            {
                UnRegisterCallback();
            }

            Init();
        }

        private void Disconnect()
        {
            try
            {
                if (EventUsedCount > 0)
                {
                    UnRegisterCallback();
                }

                _rpcClient?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error("GpuOverClockRpcClient close error " + ex.Message);
            }
        }

        private void Init()
        {
            try
            {
                // If creation throws, _rpcClient keeps its previous value, which is null on first
                // construction.
                _rpcClient = new GPUOC();

                if (_rpcClient is null)
                {
                    Logger.Error("Failed to initialize rpc client");
                }
            }
            catch (NullReferenceException) // dll not registered or driver not installed
            {
                // A NullReferenceException is logged at Info level as a missing or non-working
                // driver; other failures are logged as errors.
                Logger.Info("GpuOverClockRpcClient: smart sense driver may not installed or doesn't work");
            }
            catch (Exception ex)
            {
                Logger.Error("GpuOverClockRpcClient init error:" + ex.Message);
            }
        }

        private void RpcClient_SettingUpdated(object sender, GPUOCSetting e)
        {
            try
            {
                // add freq data to response payload to reduce flooding msg exchange between webview2 and backend.
                string jsonFormat = "{{\"available\": {0},\"enabled\":{1}" +
                ",\"freq\": {2},\"errorCode\":{3}}}";

                int returnCode = 0;
                // Same shape as GetGpuOverClockSetting, formatted with the current culture;
                // errorCode is always 0 for an update.
                string json = string.Format(System.Globalization.CultureInfo.CurrentCulture, jsonFormat, e.Capacity, e.Enabled ? "true" : "false", e.Frequence, returnCode);

                StatusUpdated?.Invoke("StatusUpdated", json);
            }
            catch (Exception ex)
            {
                Logger.Error("gpuOverClockSettings StatusUpdated error. " + ex.Message);
            }
        }
    }
}
