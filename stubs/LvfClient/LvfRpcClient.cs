// Stands in for the native LVF/Aware camera-effects RPC client (C++ interop, not in the code base,
// and its service runs only on Windows with the camera driver). Plain stand-in: no service is
// reachable here, so the client reports itself unsupported and every request fails as with the
// service absent.
namespace ObmeRio.RpcClient
{
    using System;
    using System.Text;
    using ObmeRio.Interfaces;
    using ObmeRio.Models;

    /// <summary>
    /// Every request in this stub returns the NTServiceSupport error code (cast to int where the
    /// method returns int) and sets any out flag to false; initialization also returns it, with a
    /// zero handle, while close returns 0, and the supported flag holds only what SetSupported last
    /// stored, false until then.
    /// </summary>
    public class LvfRpcClient : ILvfRpcClient
    {
        private const long NoService = (long)LvfPropertyAPI.ErrorMessages.NTServiceSupport;

        private bool _supported;

        public bool GetSupported() => _supported;

        public void SetSupported(bool flag) => _supported = flag;

        public long RpcClientInitialize(out IntPtr rpcClient)
        {
            rpcClient = IntPtr.Zero;
            return NoService;
        }

        public long RpcClientClose(IntPtr rpcClient) => 0;

        public long EnableEffectsRequest(IntPtr RpcClientHandle) => NoService;

        public long DisableEffectsRequest(IntPtr RpcClientHandle) => NoService;

        public long EnableLoggingRequest(IntPtr RpcClientHandle) => NoService;

        public long IsAdequateBaterryLevelForLvfRequest(IntPtr RpcClientHandle, out bool isAvailable)
        {
            isAvailable = false;
            return NoService;
        }

        public long IsLvfEnabledRequest(IntPtr RpcClientHandle, out bool isEnabled)
        {
            isEnabled = false;
            return NoService;
        }

        public long StartBatteryMonitorAndWaitForStop(IntPtr RpcClientHandle) => NoService;

        public long GetCriticalBatteryState(IntPtr RpcClientHandle, out bool isBatteryCriticalLevel)
        {
            isBatteryCriticalLevel = false;
            return NoService;
        }

        public long StopBatteryMonitor(IntPtr RpcClientHandle) => NoService;

        public long SetDevicePropertyByDeviceIDRequest(IntPtr RpcClientHandle, LVFCTRL_POSTPROCESSING_RPCPAYLOAD val) => NoService;

        public long GetDevicePropertyByDeviceIDRequest(IntPtr RpcClientHandle, LVFCTRL_POSTPROCESSING_RPCPAYLOAD pval) => NoService;

        public long GetLvfConfigurationRequest(IntPtr RpcClientHandle, LVF_CONFIGURATION_PAYLOAD pval) => NoService;

        public long SendCommandRequest(IntPtr RpcClientHandle, string pwcCommandString, uint uiStringBufferSizeInByte) => NoService;

        public long GetStatusRequest(IntPtr RpcClientHandle, string pwcStatusString, uint uiStringBufferSizeInByte,
            StringBuilder pwcStatusOutString, uint uiOutStringBufferSizeInByte) => NoService;

        public long LvfSendRequest(IntPtr RpcClientHandle, string pwcStatusString, uint uiStringBufferSizeInByte,
            StringBuilder pwcStatusOutString, uint uiOutStringBufferSizeInByte) => NoService;

        public int LvfMakeRequest(string request, int length, StringBuilder data, ref int responselength) => (int)NoService;

        public long LvfLegacySendRequest(IntPtr RpcClientHandle, string pwcStatusString, uint uiStringBufferSizeInByte,
            StringBuilder pwcStatusOutString, uint uiOutStringBufferSizeInByte) => NoService;

        public int LvfEventRequest(string eventid, int eventidlength, LvfEventCallback lvfEvent) => (int)NoService;

        public int LvfEventCancelRequest(string eventid, int eventidlength) => (int)NoService;
    }
}
