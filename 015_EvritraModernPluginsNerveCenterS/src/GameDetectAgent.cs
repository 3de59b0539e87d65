/*
 * Loads a game detection helper assembly at run time and forwards calls to it through reflection,
 * behind a lazily created singleton. The constructor starts Init on a long-running background
 * task, so the instance is returned before the helper is loaded. Until Init has created the helper
 * object, each forwarding method logs an error and returns an empty response or does nothing. Init
 * resolves the helper type and its methods by name, then registers the game event handle from
 * EventControlResponder with the helper. The agent also caches the last requested monitoring
 * state, so a repeat of that state skips the helper call.
 */
using System;
using System.Threading.Tasks;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.Utilities.Services;
using System.Management;
using Evritra.Modern.Contracts.GameDetect;
using System.Reflection;
using Evritra.Modern.Plugins.GamingUtilities;
using System.Threading;


namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    internal class GameDetectAgent
    {
        /// <summary>
        /// Cached monitoring state, starting as enabled. SetGameDetectState compares each request
        /// against it, and GetGameDetectStatus reads it.
        /// </summary>
        private Nullable<bool> m_gamedetectstatus = true;
        private Assembly m_gamedetecthelprAmy;
        private MethodInfo m_methodCapability;
        private MethodInfo m_methodGetRungamelist;
        private MethodInfo m_methodSetGameDetectState;
        private MethodInfo m_methodRegisterGameEvent;
        private MethodInfo m_methodReloadGPUInfo;

        /// <summary>
        /// Stays null until Init has created the helper, or for good if loading failed. The public
        /// methods use it as their readiness test.
        /// </summary>
        private object m_gamedetecthelperobj;

        private static GameDetectAgent g_gamedetectagent = null;
        private static object g_lockObj = new object();

        /// <summary>
        /// Double-checked locking, so only one agent is built and only one background load is
        /// started even when first callers race.
        /// </summary>
        public static GameDetectAgent GetInstance()
        {
            if (g_gamedetectagent == null)
            {
                lock (g_lockObj)
                {
                    if (g_gamedetectagent == null)
                    {
                        g_gamedetectagent = new GameDetectAgent();
                    }
                }
            }
            return g_gamedetectagent;
        }

        private GameDetectAgent()
        {
            // Init runs off the caller's thread, so calls made right after construction may find
            // the helper not yet loaded.
            Task.Factory.StartNew(() => { Init(); }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public CapabilityResponse GetCapability()
        {
            CapabilityResponse cResponse = new CapabilityResponse();
            if (m_gamedetecthelperobj == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "gamedetecthelperobj is null");
                return cResponse;
            }
            // Invoke returns object, so the result is cast to the contract type; a helper that
            // returned another type would throw InvalidCastException here.
            cResponse = (CapabilityResponse)m_methodCapability.Invoke(m_gamedetecthelperobj, null);
            return cResponse;
        }

        public GetRunningGamelistResponse GetRunningGamelist()
        {
            GetRunningGamelistResponse response = new GetRunningGamelistResponse();
            if (m_gamedetecthelperobj == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "gamedetecthelperobj is null");
                return response;
            }
            response = (GetRunningGamelistResponse)m_methodGetRungamelist.Invoke(m_gamedetecthelperobj, null);
            return response;
        }

        public GamingZoneCommonResponse SetGameDetectState(SetGameDetectStateRequest info)
        {
            GamingZoneCommonResponse response = new GamingZoneCommonResponse();

            if (m_gamedetecthelperobj == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "gamedetecthelperobj is null");
                return response;
            }

            // A request for the state already cached returns Success at once without reaching the
            // helper. For example, the first request to enable monitoring after startup is
            // answered this way, because the cache starts as true.
            if (m_gamedetectstatus == info.benablemonitor)
            {
                return new GamingZoneCommonResponse() { Didsuccess = "Success" };
            }
            // The cache is updated before the helper call, so the stored state follows the request
            // even if that call then throws.
            m_gamedetectstatus = info.benablemonitor;

            // The request object is passed to the helper unchanged as its single argument.
            response = (GamingZoneCommonResponse)m_methodSetGameDetectState.Invoke(m_gamedetecthelperobj, new object[] { info });
  
            return response;
        }

        public void RegisterGameEventCallback(EventWaitHandle ewhandle)
        {
            if (m_gamedetecthelperobj == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "gamedetecthelperobj is null");
                return;
            }

            m_methodRegisterGameEvent.Invoke(m_gamedetecthelperobj, new object[] { ewhandle });
        }

        public void ReloadGPUInfo()
        {
            if (m_gamedetecthelperobj == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "gamedetecthelperobj is null");
                return;
            }

            m_methodReloadGPUInfo.Invoke(m_gamedetecthelperobj, null);
        }

        public bool GetGameDetectStatus()
        {
            // Reads the cached state through Value, which throws if the cache holds null.
            return m_gamedetectstatus.Value;
        }

        private void Init()
        {
            try
            {
                // The folder constant is joined by plain concatenation, so it must already end
                // with a path separator.
                string dllpath = PathConstants.Get.GamingPluginFolder + @"GameDetectHelper.dll";
                m_gamedetecthelprAmy = Assembly.LoadFrom(dllpath);
                // The type is looked up by its full name. If it is missing, GetType returns null,
                // CreateInstance then throws, and the catch below logs the error.
                Type gamedetechelpertype = m_gamedetecthelprAmy.GetType("Evritra.Modern.Plugins.NerveCenterSPlugin.GameDetectHelper");
                m_gamedetecthelperobj = Activator.CreateInstance(gamedetechelpertype);
                // GetMethod by name alone finds only public methods, and it throws
                // AmbiguousMatchException if a name is overloaded.
                m_methodCapability = gamedetechelpertype.GetMethod(@"GetCapability");
                m_methodGetRungamelist = gamedetechelpertype.GetMethod(@"GetRunningGamelist");
                m_methodSetGameDetectState = gamedetechelpertype.GetMethod(@"SetGameDetectState");
                m_methodRegisterGameEvent = gamedetechelpertype.GetMethod(@"RegisterGameEventCallback");
                m_methodReloadGPUInfo = gamedetechelpertype.GetMethod(@"ReloadGPUInfo");
                // This runs inside Init after the helper object has been assigned, so the
                // registration passes the readiness check.
                RegisterGameEventCallback(EventControlResponder.Instance.m_gamedetecthandle);

            }
            catch(Exception ea)
            { 
                // Failures are only logged. If the helper object was never created, the agent
                // stays in place and its methods keep returning empty results.
                Logger.Log(Logger.LogSeverity.Error,"Load GameDetectHelper.dll failed! err={0}",ea.Message);
            }

        }
    }
}
