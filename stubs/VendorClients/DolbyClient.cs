// Stand-in for the Dolby audio client library (DolbyClient.RpcClient, Dolby.Fusion.CDolbyFusion), a
// binding of the Dolby service's native RPC clients: P/Invoke of the called members. Without the
// Dolby software the first native call throws DllNotFoundException, as on a machine without it.
using System.Runtime.InteropServices;
using System.Text;

namespace DolbyClient
{
    public class RpcClient
    {
        private const string NativeDllName = "DolbyRpcClient.dll";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DolbyIntermediateResponseHandler(long type, long value);

        /// <summary>A listener of Dolby effect changes.</summary>
        public interface DolbyEffectChangeEvent
        {
        }

        public int Initialize(DolbyIntermediateResponseHandler callback) => DolbyRpcInitialize(callback);
        public bool GetSKU() => DolbyRpcGetSKU() != 0;
        public void WaitForCallBack() => DolbyRpcWaitForCallBack();
        public int GetActiveProfile() => DolbyRpcGetActiveProfile();
        public bool SetActiveProfile(int profile) => DolbyRpcSetActiveProfile(profile) == 0;
        public bool GetDolbyEnabled() => DolbyRpcGetDolbyEnabled() != 0;
        public bool SetDolbyEnabled(bool enabled) => DolbyRpcSetDolbyEnabled(enabled ? 1 : 0) == 0;

        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcInitialize(DolbyIntermediateResponseHandler callback);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcGetSKU();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void DolbyRpcWaitForCallBack();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcGetActiveProfile();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcSetActiveProfile(int profile);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcGetDolbyEnabled();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int DolbyRpcSetDolbyEnabled(int enabled);
    }
}

namespace Dolby.Fusion
{
    /// <summary>A receiver of Dolby Fusion property changes (JSON).</summary>
    public interface IFusionEvent
    {
        void OnPropertyChanged(string json);
    }

    public class CDolbyFusion
    {
        private const string NativeDllName = "DolbyFusionRpcClient.dll";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void PropertyChangedCallback(string json);

        private PropertyChangedCallback _callback;

        public long OpenRPCEndpoint() => FusionOpenRPCEndpoint();
        public void CloseRPCEndpoint() => FusionCloseRPCEndpoint();

        public void RegisterCallback(IFusionEvent listener)
        {
            _callback = listener.OnPropertyChanged;
            FusionRegisterCallback(_callback);
        }

        public void UnregisterCallback()
        {
            FusionRegisterCallback(null);
            _callback = null;
        }

        public void GetVersionNumber(out int major, out int minor, out int patch, out int build) =>
            FusionGetVersionNumber(out major, out minor, out patch, out build);

        public string GetProperty(string name) => Call(buffer => FusionGetProperty(name, buffer, buffer.Capacity));

        public string SetProperty(string json) => Call(buffer => FusionSetProperty(json, buffer, buffer.Capacity));

        private static string Call(System.Func<StringBuilder, int> call)
        {
            var buffer = new StringBuilder(64 * 1024);
            call(buffer);
            return buffer.ToString();
        }

        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern long FusionOpenRPCEndpoint();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FusionCloseRPCEndpoint();
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FusionRegisterCallback(PropertyChangedCallback callback);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void FusionGetVersionNumber(out int major, out int minor, out int patch, out int build);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int FusionGetProperty(string name, StringBuilder result, int size);
        [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern int FusionSetProperty(string json, StringBuilder result, int size);
    }
}
