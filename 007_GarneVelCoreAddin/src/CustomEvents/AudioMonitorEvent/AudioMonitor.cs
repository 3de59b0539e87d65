/*
 * Starts and stops Windows Core Audio endpoint notifications through one lazily created instance.
 * Start registers only when the cloud "AudioMonitorConfig" setting exists and its filter evaluates
 * true. It then creates a device enumerator, wraps it in a NotificationClient, and registers that
 * client as the endpoint notification callback. Stop unregisters the client and releases both COM
 * objects. The four serializable argument classes carry a device type and id plus, where needed,
 * the flow, role or state, with their JSON keys fixed by attributes.
 */
using System;
using System.Collections.Concurrent;
using Vanara.PInvoke;
using System.Runtime.InteropServices;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using static Vanara.PInvoke.CoreAudio;
using GarneVel.CoreAddin.CustomEvents.BleAdsChangeEvent;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;

namespace GarneVel.CoreAddin.CustomEvents.AudioMonitorEvent
{
    /// <summary>
    /// Payload for a default-device change; the JsonProperty names pin the serialized keys whatever
    /// the property names become.
    /// </summary>
    public class AudioDefaultDeviceChangedEventArgs : Serialization<AudioDefaultDeviceChangedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("Flow")]
        public EDataFlow Flow { get; set; }

        [JsonProperty("Role")]
        public ERole Role { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    public class AudioDeviceAddedEventArgs : Serialization<AudioDeviceAddedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    public class AudioDeviceRemovedEventArgs : Serialization<AudioDeviceRemovedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// DeviceState holds the raw DEVICE_STATE flags value reported for the endpoint.
    /// </summary>
    public class AudioDeviceStateChangedEventArgs : Serialization<AudioDeviceStateChangedEventArgs>
    {
        [JsonProperty("DeviceType")]
        public MmDeviceType DeviceType { get; set; }

        [JsonProperty("DeviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("DeviceState")]
        public DEVICE_STATE DeviceState { get; set; }
    }

    public class AudioMonitor : ICustomEventSource
    {
        /// <summary>
        /// The enumerator and client are static, so only one registration exists for the process,
        /// shared through Instance.
        /// </summary>
        private static readonly Lazy<AudioMonitor> InstanceLazy = new Lazy<AudioMonitor>(() => new AudioMonitor());
        private static IMMDeviceEnumerator _mmDeviceEnumerator;
        private static NotificationClient _notificationClient;

        public static AudioMonitor Instance { get { return InstanceLazy.Value; } }

        public void Start()
        {
            try
            {
                var audioMonitorConfig = BleDevicesManager.GetAudioMonitorConfig();
                // Both early returns leave the static fields null, which makes a later Stop return
                // without doing anything.
                if (audioMonitorConfig == null) return;
                if (!BleDevicesManager.IsFilterMatch(audioMonitorConfig.Filter)) return;

                _mmDeviceEnumerator = (IMMDeviceEnumerator)(new MMDeviceEnumerator());
                // The client receives the enumerator before registration, so it is fully built
                // before any callback can arrive.
                _notificationClient = new NotificationClient(_mmDeviceEnumerator);
                _mmDeviceEnumerator.RegisterEndpointNotificationCallback(_notificationClient);
            }
            catch (Exception exception)
            {
                // All failures are logged and swallowed, so Start never throws to its caller.
                LogUtil.Logger.Error($"Exception while monitor Audio device, error message: {exception.Message}");
            }
        }

        public void Stop()
        {
            try
            {
                // A null enumerator means Start never got past its config checks, so there is
                // nothing to unregister.
                if (_mmDeviceEnumerator == null) return;
                // Unregistering comes before the releases so the enumerator still holds a live
                // reference to the client when it is detached.
                _mmDeviceEnumerator.UnregisterEndpointNotificationCallback(_notificationClient);
                Marshal.ReleaseComObject(_mmDeviceEnumerator);
                Marshal.ReleaseComObject(_notificationClient);
            }
            catch (Exception exception)
            {
                LogUtil.Logger.Error($"Exception while stop monitor Audio device, error message: {exception.Message}");
            }
        }
    }
}
