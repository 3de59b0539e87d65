using System;

namespace SmartSenseHsaRpcClient
{
    public sealed partial class SmartMotionAlert
    {
        private void ReleaseUnmanagedResources()
        {
            // A client whose initialization failed has no handle and nothing to release.
            if (_rpcClient == IntPtr.Zero)
            {
                return;
            }

            NativeWrap.ActualClient.SMARpcClientStopCallback(_rpcClient);
            NativeWrap.ActualClient.SMARpcClientClose(_rpcClient);
            _rpcClient = IntPtr.Zero;
        }
    }
}
