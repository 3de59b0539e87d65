/*
 * Wraps a Dolby Fusion RPC endpoint in a lazily created, lock-guarded singleton and relays its
 * JSON property API and change notifications. The constructor opens the endpoint once and records
 * success in _isSupported. Every method that reaches the client checks that flag first, so when
 * the endpoint never opened they return fixed fallback values instead of calling through.
 * ConnectEndpoint retries the open, and RegistryCallback hands this object to the client as its
 * IFusionEvent sink. OnPropertyChanged passes each JSON string to Callback, which leads on to
 * DispatchEvent.
 */
using Dolby.Fusion;
using GarneVel.InjectionObject.Components.Shared;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;
using System.Runtime.InteropServices;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class DolbyFusionRpcClient : EventListener, IFusionEvent
    {
        // object for synch
        private static readonly object SynObject = new ();

        // instance of this
        private static DolbyFusionRpcClient _instance = null;

        private readonly CDolbyFusion _rpcClient;

        /// <summary>
        /// Set only when OpenRPCEndpoint returns 0. It gates every forwarding method below.
        /// </summary>
        private bool _isSupported = false;

        private DolbyFusionRpcClient()
        {
            // The lambda ignores the raw sender and always dispatches under the name "Callback".
            Callback += (object sender, string e) => 
            {
                DispatchEvent("Callback", e);
            };

            try
            {
                // If constructing CDolbyFusion throws, _rpcClient stays null and the null checks
                // below keep the wrapper inert. If only the open fails, the client exists but
                // _isSupported stays false.
                _rpcClient = new CDolbyFusion();
                long errorCode = _rpcClient.OpenRPCEndpoint();
                if (errorCode == 0)
                {
                    _isSupported = true;
                }
                Logger.Info($"DolbyFusionRpcClient constructure ret {errorCode}");
            }
            catch(Exception e)
            {
                Logger.Info("DolbyFusionRpcClient constructure error " + e.Message);
            }
        }
        public event EventHandler<string> Callback;
        // factory method
        public static DolbyFusionRpcClient Instance
        {
            get
            {
                // The lock makes concurrent first accesses construct at most one instance, so this
                // path opens the endpoint only once.
                lock (SynObject)
                {
                    return _instance ?? (_instance = new DolbyFusionRpcClient());
                }
            }
        }

        public long ConnectEndpoint()
        {
            // Returns -1 when there is no client object; otherwise returns the endpoint's own
            // code. A result of 0 also switches _isSupported on, so the gated methods start
            // forwarding.
            long ret = -1;
            if (_rpcClient != null) {
                ret = _rpcClient.OpenRPCEndpoint();
                if (ret == 0)
                {
                    _isSupported = true;
                }
            }
            return ret;
        }

        public void DisconnectEndpoint()
        {
            if (_rpcClient != null && _isSupported)
            {
                _rpcClient.CloseRPCEndpoint();
            }
        }        

        public void UnRegistryCallback()
        {
            Logger.Info("DolbyFusionRpcClient UnRegistryCallback");
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    _rpcClient.UnregisterCallback();
                }
            }
            catch (Exception e)
            {
                Logger.Info("DolbyFusionRpcClient UnRegistryCallback error " + e.Message);
            }
        }

        public void RegistryCallback()
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    // Registration is attempted only once the endpoint is open; failures are
                    // logged, not rethrown.
                    _rpcClient.RegisterCallback(this);
                }
            } 
            catch (Exception e)
            {
                Logger.Info("DolbyFusionRpcClient RegistryCallback error " + e.Message);
            }
        }

        public bool GetDolbyFusionSupported()
        {
            return _isSupported;
        }

        public string GetVersion()
        {
            // All four parts stay 0 when unsupported or when the call throws, so the caller always
            // gets a JSON object with major, minor, patch and build.
            int major = 0, minor = 0, patch = 0, build = 0;

            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    _rpcClient.GetVersionNumber(out major, out minor, out patch, out build);
                }
            }
            catch(Exception e)
            {
                Logger.Info("DolbyFusionRpcClient GetVersionNumber error " + e.Message);
            }
            return SerializeUtil.ToJson(new { major, minor, patch, build });
        }

        public string GetProperty(string name)
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    return _rpcClient.GetProperty(name);
                }
            }
            catch(Exception e)
            {
                Logger.Info("DolbyFusionRpcClient GetProperty: " + name + " error " + e.Message);
            }
            // This string is returned both when unsupported and after an exception, so callers
            // can't tell the two apart from it.
            return "{\"success\":false,\"message\":\"GetProperty error\"}"; 
        }

        public string SetProperty(string inJson)
        {
            try
            {
                if (_rpcClient != null && _isSupported)
                {
                    return _rpcClient.SetProperty(inJson);
                }
            }
            catch(Exception e)
            {
                Logger.Info("DolbyFusionRpcClient SetProperty: " + inJson + " error " + e.Message);
            }
            return "{\"success\":false,\"message\":\"SetProperty error\"}";
        }

        /// <summary>
        /// Relays the client's JSON unchanged under the event name "Callback".
        /// </summary>
        public void OnPropertyChanged(string json)
        {
            Callback?.Invoke("Callback", json);
        }
    }
}
