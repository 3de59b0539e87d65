/*
 * Wraps one native RPC client handle for GPU overclock settings. The constructor opens the handle
 * and starts native callbacks. Each callback re-reads every setting and passes the result to
 * SettingUpdated subscribers. Dispose or the finalizer stops the callbacks and closes the handle,
 * and any read or write after that throws.
 */
using System;
using System.ComponentModel;

namespace SmartSenseHsaRpcClient
{
    /// <summary>
    /// GPU overclock settings over the smart sense service's native RPC client, in the shape of
    /// SmartMotionAlert: connect and start callbacks on creation, re-read all settings on each callback.
    /// </summary>
    public sealed class GPUOC : IDisposable
    {
        private IntPtr _rpcClient;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds its function
        /// pointer; a delegate referenced only from native code could be garbage-collected and the
        /// next callback would jump into freed memory.
        /// </summary>
        private readonly NativeWrap.SettingUpdatedCallback _callback;

        public GPUOC()
        {
            _callback = OnSettingUpdated;
            // The handle is filled before callbacks start, because the start call and every later
            // call take it as their argument.
            NativeWrap.ActualClient.GPUOCRpcClientInitialize(out _rpcClient, _callback);
            NativeWrap.ActualClient.GPUOCRpcClientStartCallback(_rpcClient);
        }

        public event EventHandler<GPUOCSetting> SettingUpdated;

        public GPUOCSetting GetAllSetting()
        {
            EnsureConnected();
            NativeWrap.ActualClient.GetGPUOCAllSetting(_rpcClient, out uint capacity, out uint enabled, out uint frequence);
            return new GPUOCSetting()
            {
                Capacity = capacity,
                Enabled = (enabled > 0),
                Frequence = frequence
            };
        }

        public void SetEnabled(bool enabled)
        {
            EnsureConnected();
            NativeWrap.ActualClient.SetGPUOCEnabled(_rpcClient, enabled);
        }

        private void OnSettingUpdated()
        {
            // This runs on the native callback, so an exception from the read or from a subscriber
            // is dropped here and never propagates back into the native caller.
            try
            {
                SettingUpdated?.Invoke(this, GetAllSetting());
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            ReleaseUnmanagedResources();
            GC.SuppressFinalize(this);
        }

        ~GPUOC()
        {
            ReleaseUnmanagedResources();
        }

        private void ReleaseUnmanagedResources()
        {
            if (_rpcClient == IntPtr.Zero)
            {
                return;
            }

            // Callbacks are stopped before the handle is closed, so no callback re-reads settings
            // through a closed handle.
            NativeWrap.ActualClient.GPUOCRpcClientStopCallback(_rpcClient);
            NativeWrap.ActualClient.GPUOCRpcClientClose(_rpcClient);
            // Zeroing the handle makes a second Dispose return early and makes EnsureConnected
            // throw.
            _rpcClient = IntPtr.Zero;
        }

        /// <summary>
        /// Guards every read and write, so a call after release fails in managed code instead of
        /// passing a zero handle to native code.
        /// </summary>
        private void EnsureConnected()
        {
            if (_rpcClient == IntPtr.Zero)
            {
                throw new Win32Exception(19, "RO_E_CLOSED, The object has been closed.");
            }
        }
    }
}
