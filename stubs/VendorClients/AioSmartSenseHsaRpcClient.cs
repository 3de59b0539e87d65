// Stand-in for the all-in-one smart sense client library (AioSmartSenseHsaRpcClient), a binding of the
// sensing service's native RPC client: P/Invoke of the called members. Without the driver the first
// native call throws DllNotFoundException, as on a machine without it.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace AioSmartSenseHsaRpcClient
{
    public enum ApproachDistanceType { Near, Middle, Far }

    public enum PresenceLeaveWaitTimeType { Short, Middle, Long }

    public enum PresenceLeaveDistanceType { Near, Middle, Far }

    public enum PresenceLeaveActionType { Lock, Sleep, ScreenOff }

    public enum PrivacyGuardDistanceType { Near, Far }

    public enum PrivacyGuardActionType { Blur, Notify }

    [StructLayout(LayoutKind.Sequential)]
    public struct HumanPresenceDetectionSetting
    {
        public uint Capability;
        public bool ApproachCapable;
        public bool ApproachApplicable;
        public bool ApproachEnabled;
        public ApproachDistanceType ApproachDistance;
        public bool ApproachDistanceAutoAdjust;
        public bool PresenceLeaveCapable;
        public bool PresenceLeaveApplicable;
        public bool PresenceLeaveEnabled;
        public PresenceLeaveDistanceType PresenceLeaveDistance;
        public bool PresenceLeaveDistanceAutoAdjust;
        public PresenceLeaveWaitTimeType PresenceLeaveWaitTime;
        public PresenceLeaveActionType PresenceLeaveAction;
        public bool PrivacyGuardCapable;
        public bool PrivacyGuardApplicable;
        public bool PrivacyGuardEnabled;
        public PrivacyGuardDistanceType PrivacyGuardDistance;
        public PrivacyGuardActionType PrivacyGuardAction;
        public bool FaceIdRegistered;
        public bool HelloFaceSupported;
        public uint ApproachDistanceOption1InMm;
        public uint ApproachDistanceOption2InMm;
        public uint ApproachDistanceOption3InMm;
        public uint PresenceLeaveDistanceOption1InMm;
        public uint PresenceLeaveDistanceOption2InMm;
        public uint PresenceLeaveDistanceOption3InMm;
        public uint PresenceLeaveWaitTimeOption1InSec;
        public uint PresenceLeaveWaitTimeOption2InSec;
        public uint PresenceLeaveWaitTimeOption3InSec;
        public uint PrivacyGuardDistanceOption1InMm;
        public uint PrivacyGuardDistanceOption2InMm;
    }

    public sealed class HumanPresenceDetection : IDisposable
    {
        private const string NativeDllName = "AioSmartSenseHsaRpcClient.dll";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SettingUpdatedCallback();

        private IntPtr _rpcClient;
        private readonly SettingUpdatedCallback _callback;

        public HumanPresenceDetection()
        {
            _callback = OnSettingUpdated;
            HPDRpcClientInitialize(out _rpcClient, _callback);
            HPDRpcClientStartCallback(_rpcClient);
        }

        public event EventHandler<HumanPresenceDetectionSetting> SettingUpdated;

        public HumanPresenceDetectionSetting GetAllSetting()
        {
            EnsureConnected();
            GetHPDAllSetting(_rpcClient, out var setting);
            return setting;
        }

        public void ResetAllSetting() => Call(ResetHPDAllSetting);
        public void ResetApproachSetting() => Call(ResetHPDApproachSetting);
        public void ResetPresentLeaveSetting() => Call(ResetHPDPresenceLeaveSetting);
        public void ResetPrivacyGuardSetting() => Call(ResetHPDPrivacyGuardSetting);
        public void SetApproachEnabled(bool enabled) => Call(c => SetHPDApproachEnabled(c, enabled));
        public void SetApproachDistance(ApproachDistanceType distance) => Call(c => SetHPDApproachDistance(c, (uint)distance));
        public void SetApproachDistanceAutoAdjust(bool enabled) => Call(c => SetHPDApproachDistanceAutoAdjust(c, enabled));
        public void SetPresenceLeaveEnabled(bool enabled) => Call(c => SetHPDPresenceLeaveEnabled(c, enabled));
        public void SetPresenceLeaveWaitTime(PresenceLeaveWaitTimeType waitTime) => Call(c => SetHPDPresenceLeaveWaitTime(c, (uint)waitTime));
        public void SetPresenceLeaveDistance(PresenceLeaveDistanceType distance) => Call(c => SetHPDPresenceLeaveDistance(c, (uint)distance));
        public void SetPresenceLeaveAction(PresenceLeaveActionType action) => Call(c => SetHPDPresenceLeaveAction(c, (uint)action));
        public void SetPresenceLeaveDistanceAutoAdjust(bool enabled) => Call(c => SetHPDPresenceLeaveDistanceAutoAdjust(c, enabled));
        public void SetPrivacyGuardEnabled(bool enabled) => Call(c => SetHPDPrivacyGuardEnabled(c, enabled));
        public void SetPrivacyGuardDistance(PrivacyGuardDistanceType distance) => Call(c => SetHPDPrivacyGuardDistance(c, (uint)distance));
        public void SetPrivacyGuardAction(PrivacyGuardActionType action) => Call(c => SetHPDPrivacyGuardAction(c, (uint)action));

        public void Dispose()
        {
            if (_rpcClient != IntPtr.Zero)
            {
                HPDRpcClientClose(_rpcClient);
                _rpcClient = IntPtr.Zero;
            }
        }

        private void Call(Func<IntPtr, int> call)
        {
            EnsureConnected();
            call(_rpcClient);
        }

        private void OnSettingUpdated()
        {
            try
            {
                SettingUpdated?.Invoke(this, GetAllSetting());
            }
            catch (Exception)
            {
            }
        }

        private void EnsureConnected()
        {
            if (_rpcClient == IntPtr.Zero)
            {
                throw new Win32Exception(19, "RO_E_CLOSED, The object has been closed.");
            }
        }

        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int HPDRpcClientInitialize(out IntPtr client, SettingUpdatedCallback callback);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int HPDRpcClientStartCallback(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int HPDRpcClientClose(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetHPDAllSetting(IntPtr client, out HumanPresenceDetectionSetting setting);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ResetHPDAllSetting(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ResetHPDApproachSetting(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ResetHPDPresenceLeaveSetting(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int ResetHPDPrivacyGuardSetting(IntPtr client);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDApproachEnabled(IntPtr client, bool enabled);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDApproachDistance(IntPtr client, uint distance);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDApproachDistanceAutoAdjust(IntPtr client, bool enabled);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPresenceLeaveEnabled(IntPtr client, bool enabled);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPresenceLeaveWaitTime(IntPtr client, uint waitTime);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPresenceLeaveDistance(IntPtr client, uint distance);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPresenceLeaveAction(IntPtr client, uint action);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPresenceLeaveDistanceAutoAdjust(IntPtr client, bool enabled);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPrivacyGuardEnabled(IntPtr client, bool enabled);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPrivacyGuardDistance(IntPtr client, uint distance);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetHPDPrivacyGuardAction(IntPtr client, uint action);
    }
}
