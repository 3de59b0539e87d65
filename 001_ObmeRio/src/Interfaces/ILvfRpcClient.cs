namespace ObmeRio.Interfaces
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using ObmeRio.Models;

    /// <summary>
    /// Interface for interoperability communication from C# to C++
    /// </summary>
    public interface ILvfRpcClient
    {
        /// <summary>
        /// Get Whether system is supported
        /// </summary>
        /// <returns>Whether is supported: True: supported, False: not supported</returns>
        bool GetSupported();

        /// <summary>
        /// Set whether system is supported
        /// </summary>
        /// <param name="flag">Whether is supported: True: supported, False: not supported</param>
        void SetSupported(bool flag);

        /// <summary>
        /// LVF rpc client initialize
        /// </summary>
        /// <param name="rpcClient">rpc client object</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long RpcClientInitialize(out IntPtr rpcClient);

        /// <summary>
        /// LVF rpc client close
        /// </summary>
        /// <param name="rpcClient">rpc client object</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long RpcClientClose(IntPtr rpcClient);

        /// <summary>
        /// Enable effects request for LVF visual enhance
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long EnableEffectsRequest(IntPtr RpcClientHandle);

        /// <summary>
        /// Disable effects request for LVF visual enhance
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long DisableEffectsRequest(IntPtr RpcClientHandle);

        /// <summary>
        /// Enable logging via registry editing for debug purpose
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long EnableLoggingRequest(IntPtr RpcClientHandle);

        /// <summary>
        /// Enable or disable effect based on adquate baterry level
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <param name="isAvailable">Is adequate boolean</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long IsAdequateBaterryLevelForLvfRequest(IntPtr RpcClientHandle, out bool isAvailable);

        /// <summary>
        /// Check if adapter(LVF) has been enabled
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <param name="isEnabled">Is enabled boolean</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long IsLvfEnabledRequest(IntPtr RpcClientHandle, out bool isEnabled);

        /// <summary>
        /// Starts monitoring the state of battery charge
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long StartBatteryMonitorAndWaitForStop(IntPtr RpcClientHandle);

        /// <summary>
        /// Gets the critical battery state
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <param name="isBatteryCriticalLevel">Is critical battery level boolean</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long GetCriticalBatteryState(IntPtr RpcClientHandle, out bool isBatteryCriticalLevel);

        /// <summary>
        /// Stop monitoring the state of battery charge
        /// </summary>
        /// <param name="RpcClientHandle">rpc client Handle</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long StopBatteryMonitor(IntPtr RpcClientHandle);

        /// <summary>
        /// Set Device Property By DeviceID Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="val">Post Processing Rpc Payload</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long SetDevicePropertyByDeviceIDRequest(IntPtr RpcClientHandle,
            [In] LVFCTRL_POSTPROCESSING_RPCPAYLOAD val);

        /// <summary>
        /// Get Device Property By DeviceID Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pval">Post Processing Rpc Payload</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long GetDevicePropertyByDeviceIDRequest(IntPtr RpcClientHandle,
            [Out] LVFCTRL_POSTPROCESSING_RPCPAYLOAD pval);

        /// <summary>
        /// Get LVF configuration request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pval">LVF Configuration Rpc Payload</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long GetLvfConfigurationRequest(IntPtr RpcClientHandle,
            [Out] LVF_CONFIGURATION_PAYLOAD pval);

        /// <summary>
        /// Send Command Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pwcCommandString">Command String</param>
        /// <param name="uiStringBufferSizeInByte">buffer size of string in byte</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long SendCommandRequest(IntPtr RpcClientHandle,
            [In]string pwcCommandString, [In]UInt32 uiStringBufferSizeInByte);

        /// <summary>
        /// Get Status Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pwcStatusString">Command String</param>
        /// <param name="uiStringBufferSizeInByte">buffer size of command string in byte</param>
        /// <param name="pwcStatusOutString">status output string</param>
        /// <param name="uiOutStringBufferSizeInByte">buffer size of output string in byte</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long GetStatusRequest(IntPtr RpcClientHandle, [In]string pwcStatusString,
            [In]UInt32 uiStringBufferSizeInByte, [Out]StringBuilder pwcStatusOutString,
            [In]UInt32 uiOutStringBufferSizeInByte);

        /// <summary>
        /// LVF Send Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pwcStatusString">Command String</param>
        /// <param name="uiStringBufferSizeInByte">buffer size of command string in byte</param>
        /// <param name="pwcStatusOutString">status output string</param>
        /// <param name="uiOutStringBufferSizeInByte">buffer size of output string in byte</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long LvfSendRequest(IntPtr RpcClientHandle,
            [In] string pwcStatusString, [In] UInt32 uiStringBufferSizeInByte,
            [Out] StringBuilder pwcStatusOutString, [In] UInt32 uiOutStringBufferSizeInByte);

        /// <summary>
        /// Process Make Request
        /// </summary>
        /// <param name="request">request string</param>
        /// <param name="length">Length of request string</param>
        /// <param name="data">response data</param>
        /// <param name="responselength">Length of response string</param>
        /// <returns>0 success, non-zero value fail</returns>
        int LvfMakeRequest(string request, int length, [Out] StringBuilder data, ref int responselength);

        /// <summary>
        /// LVF Legacy Send Request
        /// </summary>
        /// <param name="RpcClientHandle">Rpc Client Handle</param>
        /// <param name="pwcStatusString">Command String</param>
        /// <param name="uiStringBufferSizeInByte">buffer size of command string in byte</param>
        /// <param name="pwcStatusOutString">status output string</param>
        /// <param name="uiOutStringBufferSizeInByte">buffer size of output string in byte</param>
        /// <returns>operation result: S_OK_LVF=0x00000000</returns>
        long LvfLegacySendRequest(IntPtr RpcClientHandle,
           [In] string pwcStatusString, [In] UInt32 uiStringBufferSizeInByte,
           [Out] StringBuilder pwcStatusOutString, [In] UInt32 uiOutStringBufferSizeInByte);

        /// <summary>
        /// Process Event Request
        /// </summary>
        /// <param name="eventid">event id string</param>
        /// <param name="eventidlength">event id string length</param>
        /// <param name="lvfEvent">event callback</param>
        /// <returns>0 success, non-zero value fail</returns>
        int LvfEventRequest(string eventid, int eventidlength, LvfEventCallback lvfEvent);

        /// <summary>
        /// Process Event Cancel Request
        /// </summary>
        /// <param name="eventid">event id string</param>
        /// <param name="eventidlength">event id string length</param>
        /// <returns>0 success, non-zero value fail</returns>
        int LvfEventCancelRequest(string eventid, int eventidlength);
    }
}
