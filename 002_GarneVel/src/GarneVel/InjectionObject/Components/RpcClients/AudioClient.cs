/*
 * Watches the default microphone (capture) endpoint and turns its volume and mute notifications
 * into text events for the inherited EventListener dispatch. GetInstance returns one shared
 * instance. StartMonitor picks the current default device and subscribes to it, and StopMonitor
 * unsubscribes and disposes it. Each notification passes through OnVolumeNotificationDelegate and
 * MicrophoneVolumeChange into ChangeCallback, which the constructor wires to DispatchEvent.
 */
using CoreAudio;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class AudioClient : EventListener
    {
        private static AudioClient _instance;
        private MMDevice _device;
        private AudioClient() {
            ChangeCallback += DispatchEvent;
        }
        public event EventHandler<string> ChangeCallback;
        public static AudioClient GetInstance()
        {
            if (_instance is null)
            {
                _instance = new AudioClient();
            }
            return _instance;
        }

        public void StartMonitor()
        {
            try
            {
                // Detaching from the previously monitored device first keeps repeated StartMonitor
                // calls from leaving a handler on an earlier endpoint.
                StopMonitor();
                MMDeviceEnumerator devEnum = new();

                _device = devEnum.GetDefaultAudioEndpoint(
                    CoreAudio.DataFlow.Capture, CoreAudio.Role.Multimedia);

                // get MicMute and MicVolume data
                if (_device.AudioEndpointVolume != null)
                {
                    _device.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotificationDelegate;
                }
            }
            catch (Exception e)
            {
                // Failures, such as finding no capture device, are only logged and not rethrown,
                // so the caller gets no sign that monitoring did not start.
                Logger.Error("AudioClient StartMonitor error " + e.Message);
            }
        }

        public void StopMonitor()
        {
            try
            {
                if (_device?.AudioEndpointVolume != null)
                {
                    _device.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotificationDelegate;
                }
                _device?.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error("AudioClient StopMonitor error " + e.Message);
            }
        }

        private void OnVolumeNotificationDelegate(AudioVolumeNotificationData data)
        {
            // The volume is scaled by 100 and truncated by the cast, so 0.457 becomes 45. A muted
            // device at that level gives mute 1.
            MicrophoneVolumeChange((long)(data.MasterVolume * 100), data.Muted == true ? 1 : 0);
        }

        private void MicrophoneVolumeChange(long volume, long mute)
        {
            // The payload puts mute first and volume second, so the example above is sent as
            // "1,45".
            ChangeCallback?.Invoke("ChangeCallback", $"{mute},{volume}");
        }

        public delegate void MicVolumeResponseHandler(long volume, long mute);
    }
}
