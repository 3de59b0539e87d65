/*
 * Wraps a Dolby RPC client in a lock-guarded singleton that exposes profile and enable state and
 * relays effect-change callbacks. The constructor initializes the client with a callback delegate.
 * On success it reads the SKU and starts a thread-pool work item that calls WaitForCallBack.
 * TheCallback formats each (type, value) pair into Callback, which feeds DispatchEvent. Every
 * getter and setter checks _bSupported first and returns -1 or false when initialization failed.
 */
using Evritra.VantageService.Utilities.LogUtil;
using IDolbyEffectChangeEvent = DolbyClient.RpcClient.DolbyEffectChangeEvent;
using GarneVel.InjectionObject.Components.Shared;
using System;
using System.Runtime.InteropServices;
using Windows.System.Threading;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class DolbyRpcClient : EventListener
    {
        // object for synch
        private static readonly object SynObject = new ();

        // instance of this
        private static DolbyRpcClient _instance = null;

        private readonly DolbyClient.RpcClient _rpcClient;

        /// <summary>
        /// Held in a field so the delegate passed to Initialize stays referenced as long as this
        /// instance exists.
        /// </summary>
        private DolbyClient.RpcClient.DolbyIntermediateResponseHandler _callbackDelegate;

        private bool _bSupported;

        private int _errorCode;

        /// <summary>
        /// Stays true when Initialize fails, because GetSKU is called only on success.
        /// </summary>
        private bool _isDynamicSupported = true;

        private DolbyRpcClient() 
        {
            Callback += DispatchEvent;

            _rpcClient = new();
            _callbackDelegate = new DolbyClient.RpcClient.DolbyIntermediateResponseHandler(TheCallback);
            _errorCode = _rpcClient.Initialize(_callbackDelegate);

            if (_errorCode == 0)
            {
                _bSupported = true;
                _isDynamicSupported = _rpcClient.GetSKU();
                // WaitForCallBack runs on a Windows thread-pool work item rather than on the
                // thread that constructs the singleton.
                ThreadPool.RunAsync((_) =>
                {
                    _rpcClient.WaitForCallBack();
                });

            }
        }

        public event EventHandler<string> Callback;
        // factory method
        public static DolbyRpcClient Instance
        {
            get
            {
                lock (SynObject)
                {
                    return _instance ?? (_instance = new DolbyRpcClient());
                }
            }
        }

        public void RegisterCallback(IDolbyEffectChangeEvent callback)
        {
        }

        public bool GetDolbyHSASupported()
        {
            return _bSupported;
        }

        public bool GetDynamicSupported()
        {
            return _isDynamicSupported;
        }

        public int GetDolbyProfile()
        {
            // -1 means the client never initialized; otherwise the client's active profile is
            // returned.
            if(_bSupported)
                return _rpcClient.GetActiveProfile();
            return -1;
        }

        public bool SetDolbyProfile(int mode)
        {
            if(_bSupported)
                return _rpcClient.SetActiveProfile(mode);
            return false;
        }

        public bool GetDolbyState()
        {
            if(_bSupported)
                return _rpcClient.GetDolbyEnabled();
            return false;
        }

        public bool SetDolbyState(bool enabled)
        {
            if(_bSupported)
                return _rpcClient.SetDolbyEnabled(enabled);
            return false;
        }

        private void TheCallback(long type, long value)
        {
            // Type and value are joined with a comma, so type 2 and value 1 give "2,1".
            Callback?.Invoke("Callback", $"{type},{value}");
        }
    }
}
