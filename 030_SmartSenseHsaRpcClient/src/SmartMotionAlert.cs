/*
 * Wraps a native RPC client handle for motion-alert settings in a managed, disposable class, and
 * declares enums and setting structs alongside it. The constructor opens the handle with
 * OnSettingUpdated registered as the callback, starts callbacks, then caches the version and
 * capability. Each public getter and setter first checks the handle through EnsureConnected, then
 * forwards to one NativeWrap call, converting between native uints and managed bools and
 * TimeSpans. When the native side signals a change, the callback rereads every setting and raises
 * SettingUpdated with them.
 */
using System;
using System.ComponentModel;

namespace SmartSenseHsaRpcClient
{
    public sealed partial class SmartMotionAlert : IDisposable
    {
        /// <summary>
        /// Native handle returned by initialization; a zero value makes EnsureConnected reject
        /// every call.
        /// </summary>
        private IntPtr _rpcClient;
        private ulong _capability;
        private uint _version;

        public SmartMotionAlert()
        {
            NativeWrap.ActualClient.SMARpcClientInitialize(out _rpcClient, OnSettingUpdated);
            // Callbacks are started only after the handle exists, because OnSettingUpdated reads
            // settings through it.
            NativeWrap.ActualClient.SMARpcClientStartCallback(_rpcClient);

            NativeWrap.ActualClient.GetSMAVersion(_rpcClient, out _version);
            NativeWrap.ActualClient.GetSMACapability(_rpcClient, out _capability);
        }

        public event EventHandler<MotionAlertSetting> SettingUpdated;

        public MotionAlertSetting GetAllSetting()
        {
            EnsureConnected();

            // All six values come back in one native call, so the returned snapshot is read in one
            // step.
            NativeWrap.ActualClient.GetSMAAllSetting(_rpcClient,
                out uint capacity,
                out uint enabled,
                out uint cameraAllowed,
                out uint alarmDuration,
                out uint photoNumber,
                out string photoAddress);

            // Any nonzero flag maps to true, and the duration is read as whole seconds, so 30
            // becomes 00:00:30.
            return new MotionAlertSetting()
            {
                Capacity = (capacity > 0),
                Enabled = (enabled > 0),
                CameraAllowed = (cameraAllowed > 0),
                AlarmDuration = TimeSpan.FromSeconds(alarmDuration),
                PhotoNumber = photoNumber,
                PhotoAddress = photoAddress
            };
        }

        public void SetEnabled(bool enabled)
        {
            EnsureConnected();
            NativeWrap.ActualClient.SetSMAEnabled(_rpcClient, enabled);
        }

        public void SetCameraAllowed(bool allowed)
        {
            EnsureConnected();
            NativeWrap.ActualClient.SetSMACameraAllowed(_rpcClient, allowed);
        }

        public void SetAlarmDuration(TimeSpan duration)
        {
            EnsureConnected();
            // The cast drops the fractional seconds, so 1.5 minutes becomes 90 and 90.7 seconds
            // also becomes 90. In a checked context, a value of one second or more below zero, or
            // one above uint.MaxValue seconds, throws OverflowException.
            NativeWrap.ActualClient.SetSMAAlarmDuration(_rpcClient, checked((uint)duration.TotalSeconds));
        }

        public void SetPhotoNumber(uint photoNumber)
        {
            EnsureConnected();
            NativeWrap.ActualClient.SetSMAPhotoNumber(_rpcClient, photoNumber);
        }

        public void SetPhotoAddress(string address)
        {
            EnsureConnected();
            NativeWrap.ActualClient.SetSMAPhotoAddress(_rpcClient, address);
        }

        /// <summary>
        /// Runs when the native side signals a change, so it always sends a fresh full snapshot
        /// instead of the single changed value.
        /// </summary>
        private void OnSettingUpdated()
        {
            try
            {
                // Any exception from reading or from a subscriber is caught and discarded here, so
                // none leaves this callback.
                SettingUpdated?.Invoke(this, GetAllSetting());
            }
            catch (Exception)
            {

            }
        }

        #region Dispose Methods
        public void Dispose()
        {
            ReleaseUnmanagedResources();
            // Suppressing finalization stops the finalizer from running the release a second time
            // after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        ~SmartMotionAlert()
        {
            ReleaseUnmanagedResources();
        }
        #endregion

        #region private Methods
        /// <summary>
        /// Every public operation calls this before it touches the handle.
        /// </summary>
        private void EnsureConnected()
        {
            if (_rpcClient == IntPtr.Zero)
            {
                throw new Win32Exception(19, "RO_E_CLOSED, The object has been closed.");
            }
        }
        #endregion
    }

    public enum SensorType
    {
        Unknown = 0,
        VL53L1 = 1,
        VL53L5 = 2
    }

    public enum ApproachDistanceType
    {
        Near,
        Middle,
        Far
    }

    /// <summary>
    /// Each value is its own bit, so modes combine, and Clamshell | Tent is 0x5.
    /// </summary>
    [Flags]
    public enum YogaModeType
    {
        None = 0x00000000,
        Clamshell = 0x00000001,
        Stand = 0x00000002,
        Tent = 0x00000004,
        Pad = 0x00000008
    }

    /// <summary>
    /// Each value is its own bit, so Approach | PresenceLeave is 0x12.
    /// </summary>
    [Flags]
    public enum FeatureCapabilityType
    {
        None = 0x00000000,
        SensorType = 0x00000001,
        Approach = 0x00000002,
        ApproachDistance = 0x00000004,
        ApproachDistanceAdjust = 0x00000008,
        PresenceLeave = 0x00000010,
        PresenceLeaveWaitTime = 0x00000020,
        PresenceLeaveCameraAssist = 0x00000040,
        PresenceLeaveDistance = 0x00000080,
        PresenceLeaveDistanceAdjust = 0x00000100,
        VideoAutoPauseResume = 0x00000200,
        FaceIdRegistered = 0x00000400,
        YogaMode = 0x00000800,
    }

    public enum PresenceLeaveWaitTimeType
    {
        Short,
        Middle,
        Long
    }

    public enum PresenceLeaveDistanceType
    {
        Near,
        Middle,
        Far
    }

    public enum VideoAutoPauseResumeVersionType
    {
        V0,
        V1
    }

    public struct MotionAlertSetting
    {
        public bool Capacity;

        public bool Enabled;

        public bool CameraAllowed;

        public TimeSpan AlarmDuration;

        public uint PhotoNumber;

        public string PhotoAddress;
    }

    /// <summary>
    /// A null member holds no value, unlike Capacity, which is always present.
    /// </summary>
    public struct HumanPresenceDetectionSetting
    {
        public bool Capacity;

        public SensorType? SensorType;

        public bool? ApproachEnabled;

        public ApproachDistanceType? ApproachDistance;

        public bool? ApproachDistanceAutoAdjust;

        public bool? PresenceLeaveEnabled;

        public PresenceLeaveWaitTimeType? PresenceLeaveWaitTime;

        public bool? PresenceLeaveCameraAssist;

        public PresenceLeaveDistanceType? PresenceLeaveDistance;

        public bool? PresenceLeaveDistanceAutoAdjust;

        public bool? VideoAutoPauseResumeEnabled;

        public VideoAutoPauseResumeVersionType? VideoAutoPauseResumeVersion;

        public bool? FaceIdRegistered;

        public YogaModeType? EnabledYogaMode;
    }

    public struct GPUOCSetting
    {
        public uint Capacity;

        public bool Enabled;

        public uint Frequence;
    }
}
