/*
 * Exposes per-endpoint audio effect toggles, support flags and visibility flags as bindable
 * properties by forwarding the effect calls to one process-wide client chosen when the type is
 * first used. Callers pick the target endpoint with initEndpoint, and each property then passes
 * m_sz_cur_ep to the client, so the endpoint must be chosen before the properties are read or
 * written. Setters push the value to the client and then raise change notifications for that
 * property and for others whose displayed state depends on it. Mode and version queries come in a
 * string form and a fixed-size char array form, and effect-change callbacks are relayed to
 * EventFunc while relaying is enabled.
 */
using System;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using ForteMicClient.RpcClient;
using FMUI;

namespace ForteMicClient.FMAPOCTL
{
    public class FMAPOControl : ViewModelBase
    {
        // Global call instance
        private static readonly AbstractClient ActualClient;

        /// <summary>
        /// Gate for relaying effect-change callbacks; starts true and is switched only by
        /// SetRecivedEffectChangeEvent.
        /// </summary>
        private bool m_b_EventUpdate = true;

        /// <summary>
        /// Endpoint id passed to every per-endpoint client call in this class; set only by
        /// initEndpoint, so calls made before it use this initial value.
        /// </summary>
        protected string m_sz_cur_ep = "";
        protected string m_sz_App_name = "";

        /// <summary>
        /// Returned unchanged by both the string and char-array version getters, for the UI version
        /// as well as the plain one.
        /// </summary>
        private string _version = "1.0.0.35" + "-Rev01-22July06";

        /// <summary>
        /// Runs once before the type is first used, so the client and the resource lookup stay
        /// fixed for the life of the process.
        /// </summary>
        static FMAPOControl()
        {
            // Runtime major version 6 takes priority; only on other runtimes does process bitness
            // choose between the 32-bit and 64-bit clients.
            if (Environment.Version.Major == 6)
            {
                // net6.0
                ActualClient = new RpcClient.RPcClientNet6();
            }
            else if (!Environment.Is64BitProcess)
            {
                // 32bit
                ActualClient = new RpcClient.RPcClient86();
            }
            else
            {
                // 64bit
                ActualClient = new RpcClient.RPcClient64();
            }

            // Resources are looked up under the base name "String.Resource" in the assembly that
            // holds this class.
            _res_mngr = new ResourceManager("String.Resource", Assembly.GetAssembly(typeof(FMAPOControl)));
            // The culture is captured once here, so the FunctionString properties keep using it
            // even if the culture changes later.
            _current_Culture = CultureInfoHelper.GetCurrentCulture();
        }
        public delegate void RenleliaEffectChangeEventHandler(string szEndpointId, int nEffectType);
        /// <summary>
        /// Public field read by the internal callback; while it is null, incoming effect changes
        /// are dropped.
        /// </summary>
        public RenleliaEffectChangeEventHandler EventFunc;
        /// <summary>
        /// Hands this instance's callback to the shared client before calling the client's init,
        /// and returns whatever that init reports.
        /// </summary>
        public bool init()
        {
            ActualClient.init_internal_callback(RenleliaEffectChangeEventHandler_internal_callback);
            return ActualClient.init();
        }

        /// <summary>
        /// Must run before the effect properties are used, since they all read m_sz_cur_ep; the new
        /// id is also passed to UpdateSupportProperty, and the method returns true whatever happens
        /// there.
        /// </summary>
        public bool initEndpoint(string szEndpointId)
        {
            m_sz_cur_ep = szEndpointId;
            ActualClient.UpdateSupportProperty(m_sz_cur_ep);
            return true;
        }

        public bool IsSupport()
        {
            return ActualClient.IsSupport();
        }

        /// <summary>
        /// Checks the given endpoint without changing m_sz_cur_ep.
        /// </summary>
        public bool IsSupport(string szEndpointId)
        {
            return ActualClient.IsSupport(szEndpointId);
        }

        public bool Deinit()
        {
            return ActualClient.Deinit();
        }

        /// <summary>
        /// Always returns true; the six notifications make bound views re-read their toggles from
        /// the client after the reset.
        /// </summary>
        public bool RestoreDefault()
        {
            ActualClient.RestoreDefault();

            // notify UI update
            OnPropertyChanged("ForteSpeakerNSEnable");
            OnPropertyChanged("ForteMicMultiVoiceEnable");
            OnPropertyChanged("ForteMicOnlyMyVoiceEnable");
            OnPropertyChanged("ForteMicNSIntelligentEnable");
            OnPropertyChanged("ForteMicNSStandardEnable");
            OnPropertyChanged("ForteMicNSOffEnable");
            return true;
        }
        public bool ForteMicAECEnable
        {
            get
            {
                return ActualClient.ForteMicAECEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicAECEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicAECEnable");
            }
        }
        /// <summary>
        /// The BF and FFP setters each notify both names, so a view bound to either one re-reads
        /// both values from the client.
        /// </summary>
        public bool ForteMicBFEnable
        {
            get
            {
                return ActualClient.ForteMicBFEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicBFEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicBFEnable");
                OnPropertyChanged("ForteMicFFPEnable");
            }
        }
        public bool ForteMicNSEnable
        {
            get
            {
                return ActualClient.ForteMicNSEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicNSEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicNSEnable");
            }
        }
        public bool ForteMicFFPEnable
        {
            get
            {
                return ActualClient.ForteMicFFPEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicFFPEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicFFPEnable");
                OnPropertyChanged("ForteMicBFEnable");
            }
        }
        public bool ForteMicKSSEnable
        {
            get
            {
                return ActualClient.ForteMicKSSEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicKSSEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicKSSEnable");
            }
        }
        public bool ForteMicVREnable
        {
            get
            {
                return ActualClient.ForteMicVREnable_get(m_sz_cur_ep);
            }
            set
            {
                // Changing VR notifies all seven Is...Support flags, so bound enable states are
                // re-read from the client.
                ActualClient.ForteMicVREnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicVREnable");
                OnPropertyChanged("IsForteMicBFSupport");
                OnPropertyChanged("IsForteMicAECSupport");
                OnPropertyChanged("IsForteMicNSSupport");
                OnPropertyChanged("IsForteMicFFPSupport");
                OnPropertyChanged("IsForteMicKSSSupport");
                OnPropertyChanged("IsForteMicVRSupport");
                OnPropertyChanged("IsForteMicBYPASSSupport");
            }
        }
        public bool ForteMicBYPASSEnable
        {
            get
            {
                return ActualClient.ForteMicBYPASSEnable_get(m_sz_cur_ep);
            }
            set
            {
                // Changing BYPASS notifies twelve support flags, the widest refresh of any setter
                // here.
                ActualClient.ForteMicBYPASSEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicBYPASSEnable");
                OnPropertyChanged("IsForteMicBFSupport");
                OnPropertyChanged("IsForteMicAECSupport");
                OnPropertyChanged("IsForteMicNSSupport");
                OnPropertyChanged("IsForteMicFFPSupport");
                OnPropertyChanged("IsForteMicKSSSupport");
                OnPropertyChanged("IsForteMicVRSupport");
                OnPropertyChanged("IsForteMicBYPASSSupport");
                OnPropertyChanged("IsForteMicOnlyMyVoiceSupport");
                OnPropertyChanged("IsForteMicMultiVoiceSupport");
                OnPropertyChanged("IsForteMicNSIntelligentSupport");
                OnPropertyChanged("IsForteMicNSStandardSupport");
                OnPropertyChanged("IsForteMicNSOffSupport");
            }
        }
        public bool ForteMicOnlyMyVoiceEnable
        {
            get
            {
                return ActualClient.ForteMicOnlyMyVoiceEnable_get(m_sz_cur_ep);
            }
            set
            {
                // The OnlyMyVoice and MultiVoice setters both notify the pair, so views re-read
                // both after either one changes.
                ActualClient.ForteMicOnlyMyVoiceEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicMultiVoiceEnable");
                OnPropertyChanged("ForteMicOnlyMyVoiceEnable");
            }
        }
        public bool ForteMicMultiVoiceEnable
        {
            get
            {
                return ActualClient.ForteMicMultiVoiceEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteMicMultiVoiceEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteMicMultiVoiceEnable");
                OnPropertyChanged("ForteMicOnlyMyVoiceEnable");
            }
        }
        public bool ForteMicFollowMyVoiceEnable
        {
            get
            {
                return ActualClient.ForteMicFollowMyVoiceEnable_get(m_sz_cur_ep);
            }
            set
            {
                // Unlike the other setters, this raises no change notification, so bound views are
                // not told to refresh.
                ActualClient.ForteMicFollowMyVoiceEnable_set(m_sz_cur_ep, value);
            }
        }
        public bool ForteSpeakerNSEnable
        {
            get
            {
                return ActualClient.ForteSpeakerNSEnable_get(m_sz_cur_ep);
            }
            set
            {
                ActualClient.ForteSpeakerNSEnable_set(m_sz_cur_ep, value);
                OnPropertyChanged("ForteSpeakerNSEnable");
            }
        }
        /// <summary>
        /// Support getters query the client on every read; nothing is cached in this class.
        /// </summary>
        public bool IsForteMicBFSupport
        {
            get
            {
                return ActualClient.IsForteMicBFSupport_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicAECSupport
        {
            get
            {
                return ActualClient.IsForteMicAECSupport_get(m_sz_cur_ep);
            }
        }


        public bool IsForteMicNSSupport
        {
            get
            {
                return ActualClient.IsForteMicNSSupport_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicFFPSupport
        {
            get
            {
                return ActualClient.IsForteMicFFPSupport_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicVRSupport
        {
            get
            {
                return ActualClient.IsForteMicVRSupport_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicKSSSupport
        {
            get
            {
                return ActualClient.IsForteMicKSSSupport_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicBYPASSSupport
        {
            get
            {
                return ActualClient.IsForteMicBYPASSSupport_get(m_sz_cur_ep);
            }
        }
        public bool IsForteMicOnlyMyVoiceSupport
        {
            get
            {
                return ActualClient.IsForteMicOnlyMyVoiceSupport_get(m_sz_cur_ep);
            }
        }
        public bool IsForteMicMultiVoiceSupport
        {
            get
            {
                return ActualClient.IsForteMicMultiVoiceSupport_get(m_sz_cur_ep);
            }
        }
        public bool IsForteMicFollowMyVoiceSupport
        {
            get
            {
                return ActualClient.IsForteMicFollowMyVoiceSupport_get(m_sz_cur_ep);
            }
        }
        public bool IsForteSpeakerNSSupport
        {
            get
            {
                return ActualClient.IsForteSpeakerNSSupport_get(m_sz_cur_ep);
            }
        }

        /// <summary>
        /// Visibility flags are read-only like the support flags and are fetched from the client on
        /// each read.
        /// </summary>
        public bool IsForteMicBFVisible
        {
            get
            {
                return ActualClient.IsForteMicBFVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicAECVisible
        {
            get
            {
                return ActualClient.IsForteMicAECVisible_get(m_sz_cur_ep);
            }
        }


        public bool IsForteMicNSVisible
        {
            get
            {
                return ActualClient.IsForteMicNSVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicFFPVisible
        {
            get
            {
                return ActualClient.IsForteMicFFPVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicVRVisible
        {
            get
            {
                return ActualClient.IsForteMicVRVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicKSSVisible
        {
            get
            {
                return ActualClient.IsForteMicKSSVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicBYPASSVisible
        {
            get
            {
                return ActualClient.IsForteMicBYPASSVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicOnlyMyVoiceVisible
        {
            get
            {
                return ActualClient.IsForteMicOnlyMyVoiceVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicMultiVoiceVisible
        {
            get
            {
                return ActualClient.IsForteMicMultiVoiceVisible_get(m_sz_cur_ep);
            }
        }

        public bool IsForteMicFollowMyVoiceVisible
        {
            get
            {
                return ActualClient.IsForteMicFollowMyVoiceVisible_get(m_sz_cur_ep);
            }
        }
        public bool IsForteSpeakerNSVisible
        {
            get
            {
                return ActualClient.IsForteSpeakerNSVisible_get(m_sz_cur_ep);
            }
        }

        /// <summary>
        /// Stores the name and always returns true.
        /// </summary>
        public bool SetUWPAppName(string szName)
        {
            m_sz_App_name = szName;
            return true;
        }

        public bool GetVersionNumber(out string retVer, int bufSize)
        {
            retVer = _version;
            return true;
        }
        public bool GetUIVersionNumber(out string retVer, int bufSize)
        {
            retVer = _version;
            return true;
        }
        public bool GetVendorName(out string retVer, int bufSize)
        {
            retVer = "Renlelia ";
            return true;
        }
        /// <summary>
        /// The mode comes from the client's settings: BYPASS 1 wins; otherwise BF 1 with AEC 1
        /// gives "Private mode", BF 0 with AEC 1 gives "Share mode", and anything else, e.g. AEC 0,
        /// keeps "mode unknow". Always returns true, whatever GetAllSettings reports.
        /// </summary>
        public bool GetCurrentMode(out string retMode, int bufSize)
        {
            int BF_enebale = -1;
            int AEC_enable = -1;
            int NS_enable = -1;
            int FFP_enable = -1;
            int KSS_enable = -1;
            int VR_enable = -1;
            int BYPASS_enable = -1;
            string current_mode = "mode unknow";

            // The -1 defaults are replaced, because out arguments must be assigned by the callee;
            // only BYPASS, BF and AEC decide the mode.
            ActualClient.GetAllSettings(m_sz_cur_ep, out BF_enebale, out AEC_enable, out NS_enable, out FFP_enable, out KSS_enable, out VR_enable, out BYPASS_enable);

            // Checked first, so bypass reports "Environmental mode" even when BF and AEC are both
            // 1.
            if (BYPASS_enable == 1)
            {
                current_mode = "Environmental mode";
            }
            else if ((BF_enebale == 1) && (AEC_enable == 1))
            {
                current_mode = "Private mode";
            }
            else if ((BF_enebale == 0) && (AEC_enable == 1))
            {
                current_mode = "Share mode";
            }
            retMode = current_mode;
            return true;
        }
        /// <summary>
        /// Fills UIType and returns exactly what the client returns.
        /// </summary>
        public bool GetFMUIType(out int UIType)
        {
            return ActualClient.GetFMUIType(m_sz_cur_ep, out UIType);
        }
        /// <summary>
        /// Each out flag is filled by the client for the current endpoint, and the client's result
        /// is returned as is.
        /// </summary>
        public bool GetSupportedModes(out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support)
        {
            return ActualClient.GetSupportedModes(m_sz_cur_ep, out ret_is_PrivateMode_support, out ret_is_ShareMode_support, out ret_is_EnvMode_support);
        }

        public bool GetAllSettings(out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS)
        {
            return
            ActualClient.GetAllSettings(m_sz_cur_ep, out ret_BF, out ret_AEC, out ret_NS, out ret_FFP, out ret_KSS, out ret_VR, out ret_BYPASS);
        }

        /// <summary>
        /// The array holds at least 16 chars; copying stops at whichever of the string or the array
        /// ends first, and unused slots stay '\0'. For example, bufSize 16 with the 23-char
        /// _version yields its first 16 chars and no terminating '\0', while bufSize 40 yields all
        /// 23 followed by 17 '\0'.
        /// </summary>
        public bool GetVersionNumber(out char[] retVer, int bufSize)
        {
            if (bufSize < 16) bufSize = 16;
            retVer = new char[bufSize];
            string ver = _version;
            for (int i = 0; (i < ver.Length) && (i < retVer.Length); i++)
            {
                retVer[i] = ver[i];
            }
            return true;
        }
        /// <summary>
        /// Same sizing and truncation as the char-array GetVersionNumber, returning the same
        /// _version.
        /// </summary>
        public bool GetUIVersionNumber(out char[]  retVer, int bufSize)
        {
            if (bufSize < 16) bufSize = 16;
            retVer = new char[bufSize];
            string ver = _version;
            for (int i = 0; (i < ver.Length) && (i < retVer.Length); i++)
            {
                retVer[i] = ver[i];
            }
            return true;
        }
        public bool GetVendorName(out char[]  retVer, int bufSize)
        {
            // The 16-char minimum exceeds the 8-char vendor name, so this loop, bounded only by
            // the name, stays inside the array.
            if (bufSize < 16) bufSize = 16;
            retVer = new char[bufSize];
            string vendor = "Renlelia";
            for (int i = 0; (i < vendor.Length); i++)
            {
                retVer[i] = vendor[i];
            }
            return true;
        }

        public bool GetCurrentMode(out char[]  retMode, int bufSize)
        {
            int BF_enebale = -1;
            int AEC_enable = -1;
            int NS_enable = -1;
            int FFP_enable = -1;
            int KSS_enable = -1;
            int VR_enable = -1;
            int BYPASS_enable = -1;
            // 32 chars covers the longest label, the 18-char "Environmental mode", so the copy
            // loop below needs no array bound.
            if (bufSize < 32) bufSize = 32;
            retMode = new char[bufSize];
            string current_mode = "mode unknow";

            ActualClient.GetAllSettings(m_sz_cur_ep, out BF_enebale, out AEC_enable, out NS_enable, out FFP_enable, out KSS_enable, out VR_enable, out BYPASS_enable);

            // Same order as the string form: bypass first, then BF and AEC together.
            if (BYPASS_enable == 1)
            {
                current_mode = "Environmental mode";
            }
            else if ((BF_enebale == 1) && (AEC_enable == 1))
            {
                current_mode = "Private mode";
            }
            else if ((BF_enebale == 0) && (AEC_enable == 1))
            {
                current_mode = "Share mode";
            }
            for (int i = 0; (i < current_mode.Length); i++)
            {
                retMode[i] = current_mode[i];
            }
            return true;
        }
        /// <summary>
        /// Assigned in the static constructor and shared by every instance.
        /// </summary>
        private static ResourceManager _res_mngr;
        private static System.Globalization.CultureInfo _current_Culture;

        /// <summary>
        /// Each read does a fresh resource lookup; a missing key yields null from
        /// ResourceManager.GetString.
        /// </summary>
        public string BFFunctionString => _res_mngr.GetString("BF", _current_Culture);
        public string AECFunctionString => _res_mngr.GetString("AEC", _current_Culture);
        public string FFPFunctionString => _res_mngr.GetString("FFP", _current_Culture);
        /// <summary>
        /// Note that this property reads the key "KSS".
        /// </summary>
        public string KSFunctionString => _res_mngr.GetString("KSS", _current_Culture);
        public string VRFunctionString => _res_mngr.GetString("VR", _current_Culture);
        public string BYPASSFunctionString => _res_mngr.GetString("BYPASS", _current_Culture);
        public string HowlingDetectionFunctionString => _res_mngr.GetString("HWDT", _current_Culture);

        /// <summary>
        /// false stops effect-change callbacks from reaching EventFunc, and true lets them through
        /// again.
        /// </summary>
        public void SetRecivedEffectChangeEvent(bool bSet)
        {
            m_b_EventUpdate = bSet;
        }

        /// <summary>
        /// Matches RenleliaEffectChangeEventHandler_internal, so init can hand it to the client;
        /// EventFunc receives the stored m_sz_cur_ep as the endpoint, not the incoming
        /// szEndpointId.
        /// </summary>
        protected bool RenleliaEffectChangeEventHandler_internal_callback(
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder szEndpointId,
            int nEffectType)
        {
            // Both the gate and a subscriber are required; the method returns true to the caller
            // either way.
            if (m_b_EventUpdate && EventFunc != null)
            {
                this.EventFunc(m_sz_cur_ep, nEffectType);
            }
            return true;
        }
    }


}
