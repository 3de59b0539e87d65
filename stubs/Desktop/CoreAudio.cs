// Stand-in for the CoreAudio package (not served): the default audio endpoint and its volume
// notifications, handed on to the served NAudio.Wasapi (NAudio.CoreAudioApi).
using System;
using NAudioApi = NAudio.CoreAudioApi;

namespace CoreAudio
{
    public enum DataFlow
    {
        Render = NAudioApi.DataFlow.Render,
        Capture = NAudioApi.DataFlow.Capture,
        All = NAudioApi.DataFlow.All
    }

    public enum Role
    {
        Console = NAudioApi.Role.Console,
        Multimedia = NAudioApi.Role.Multimedia,
        Communications = NAudioApi.Role.Communications
    }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class AudioVolumeNotificationData
    {
        public AudioVolumeNotificationData(bool muted, float masterVolume)
        {
            Muted = muted;
            MasterVolume = masterVolume;
        }

        public bool Muted { get; }

        public float MasterVolume { get; }
    }

    public class MMDeviceEnumerator
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            using (var enumerator = new NAudioApi.MMDeviceEnumerator())
            {
                return new MMDevice(enumerator.GetDefaultAudioEndpoint((NAudioApi.DataFlow)dataFlow, (NAudioApi.Role)role));
            }
        }
    }

    public class MMDevice : IDisposable
    {
        private readonly NAudioApi.MMDevice _device;

        internal MMDevice(NAudioApi.MMDevice device)
        {
            _device = device;
            AudioEndpointVolume = new AudioEndpointVolume(device.AudioEndpointVolume);
        }

        public AudioEndpointVolume AudioEndpointVolume { get; }

        public void Dispose() => _device.Dispose();
    }

    public class AudioEndpointVolume
    {
        private readonly NAudioApi.AudioEndpointVolume _volume;
        private AudioEndpointVolumeNotificationDelegate _handlers;

        internal AudioEndpointVolume(NAudioApi.AudioEndpointVolume volume)
        {
            _volume = volume;
        }

        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add
            {
                if (_handlers == null)
                {
                    _volume.OnVolumeNotification += Forward;
                }
                _handlers += value;
            }
            remove
            {
                _handlers -= value;
                if (_handlers == null)
                {
                    _volume.OnVolumeNotification -= Forward;
                }
            }
        }

        private void Forward(NAudioApi.AudioVolumeNotificationData data) =>
            _handlers?.Invoke(new AudioVolumeNotificationData(data.Muted, data.MasterVolume));
    }
}
