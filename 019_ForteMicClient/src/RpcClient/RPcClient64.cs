/*
 * Puts a native audio-effect control library behind the AbstractClient contract: it declares the
 * library's C exports with P/Invoke and forwards each override directly to the matching export.
 * Every wrapper passes the endpoint id string through unchanged and turns the native int result
 * into a bool with Convert.ToBoolean, so any nonzero value reads as true and zero reads as false.
 * Setters map their bool argument to 1 or 0 and discard the native result. A managed callback can
 * be registered with the library, and the class keeps a reference to the delegate it hands over.
 * Lifecycle calls such as init, initEndpoint and Deinit carry no state checks here, so callers
 * must invoke them in whatever order the library expects.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ForteMicClient.RpcClient
{
    /// <summary>
    /// Apart from the stored callback delegate, this class keeps no endpoint state of its own.
    /// Because each override is a single forwarding call, what happens with a null, empty or
    /// unknown endpoint id is decided entirely by the native export.
    /// </summary>
    class RPcClient64 : AbstractClient
    {
        /// <summary>
        /// Holds only extern declarations and, being static, cannot be instantiated. The comment
        /// above each entry gives the C signature the declaration must match. The compiler does not
        /// check a mismatch in argument count, type or calling convention against the DLL, so any
        /// mismatch shows up only at run time.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// The path is relative and points into an x64 subfolder, and every import in this
            /// class binds to it. The runtime loads the DLL on the first call to any declaration
            /// below. A missing file therefore surfaces as DllNotFoundException at that call, and a
            /// DLL of the wrong bitness surfaces as BadImageFormatException at that call, not at
            /// startup.
            /// </summary>
            const string NativeDllName = "x64\\FMAPOCTLAPI.dll";

            /// <summary>
            /// CharSet.Unicode marshals every string parameter in this class as UTF-16, which
            /// matches TCHAR in a Unicode build. Cdecl is declared to match how the exports are
            /// compiled. This entry hands the library a function pointer that it may call back
            /// through later.
            /// </summary>
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void set_RenleliaEffectChangeEventHandler_internal(RenleliaEffectChangeEventHandler_internal cb);

            // int init(void)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int init();

            // int Deinit(void)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int Deinit();

            // int initEndpoint(const TCHAR* strEP)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int initEndpoint(string strEP);

            // int UpdateSupportProperty(const TCHAR* strEP)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int UpdateSupportProperty(string strEP);

            // int IsSupportEP(const TCHAR* strEP)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsSupportEP(string strEP);

            // int Is_now_Rpc_init_ok()
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int Is_now_Rpc_init_ok();

            // int RestoreDefault()
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int RestoreDefault();

            // int ForteMicBFEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBFEnable_get(string ep);
            // int ForteMicBFEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBFEnable_set(string ep, int enable);

            // int ForteMicAECEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicAECEnable_get(string ep);
            // int ForteMicAECEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicAECEnable_set(string ep, int enable);

            // int ForteMicNSEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicNSEnable_get(string ep);
            // int ForteMicNSEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicNSEnable_set(string ep, int enable);

            // int ForteMicFFPEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFFPEnable_get(string ep);
            // int ForteMicFFPEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFFPEnable_set(string ep, int enable);

            // int ForteMicKSSEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicKSSEnable_get(string ep);
            // int ForteMicKSSEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicKSSEnable_set(string ep, int enable);

            // int ForteMicVREnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicVREnable_get(string ep);
            // int ForteMicVREnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicVREnable_set(string ep, int enable);

            // int ForteMicBYPASSEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBYPASSEnable_get(string ep);
            // int ForteMicBYPASSEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBYPASSEnable_set(string ep, int enable);

            // int ForteMicOnlyMyVoiceEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicOnlyMyVoiceEnable_get(string ep);
            // int ForteMicOnlyMyVoiceEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicOnlyMyVoiceEnable_set(string ep, int enable);

            // int ForteMicMultiVoiceEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicMultiVoiceEnable_get(string ep);
            // int ForteMicMultiVoiceEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicMultiVoiceEnable_set(string ep, int enable);

            // int ForteMicFollowMyVoiceEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFollowMyVoiceEnable_get(string ep);
            // int ForteMicFollowMyVoiceEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFollowMyVoiceEnable_set(string ep, int enable);

            // int ForteSpeakerNSEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteSpeakerNSEnable_get(string ep);
            // int ForteSpeakerNSEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteSpeakerNSEnable_set(string ep, int enable);

            // int ForteHowlingDetectionEnable_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteHowlingDetectionEnable_get(string ep);
            // int ForteHowlingDetectionEnable_set(const TCHAR* ep, int enable)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteHowlingDetectionEnable_set(string ep, int enable);

            // int IsForteMicBFSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBFSupport_get(string ep);

            // int IsForteMicAECSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicAECSupport_get(string ep);

            // int IsForteMicNSSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicNSSupport_get(string ep);

            // int IsForteMicFFPSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFFPSupport_get(string ep);

            // int IsForteMicKSSSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicKSSSupport_get(string ep);

            // int IsForteMicVRSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicVRSupport_get(string ep);

            // int IsForteMicBYPASSSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBYPASSSupport_get(string ep);

            // int IsForteMicOnlyMyVoiceSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicOnlyMyVoiceSupport_get(string ep);

            // int IsForteMicMultiVoiceSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicMultiVoiceSupport_get(string ep);

            // int IsForteMicFollowMyVoiceSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFollowMyVoiceSupport_get(string ep);

            // int IsForteSpeakerNSSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteSpeakerNSSupport_get(string ep);

            // int IsForteHowlingDetectionSupport_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingDetectionSupport_get(string ep);

            // int IsForteMicBFVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBFVisible_get(string ep);

            // int IsForteMicAECVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicAECVisible_get(string ep);

            // int IsForteMicNSVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicNSVisible_get(string ep);

            // int IsForteMicFFPVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFFPVisible_get(string ep);

            // int IsForteMicKSSVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicKSSVisible_get(string ep);

            // int IsForteMicVRVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicVRVisible_get(string ep);

            // int IsForteMicBYPASSVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBYPASSVisible_get(string ep);

            // int IsForteMicOnlyMyVoiceVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicOnlyMyVoiceVisible_get(string ep);

            // int IsForteMicMultiVoiceVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicMultiVoiceVisible_get(string ep);

            // int IsForteMicFollowMyVoiceVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFollowMyVoiceVisible_get(string ep);

            // int IsForteSpeakerNSVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteSpeakerNSVisible_get(string ep);

            // int IsForteHowlingDetectionVisible_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingDetectionVisible_get(string ep);

            // int IsForteHowlingEliminateDone_get(const TCHAR* ep)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingEliminateDone_get(string ep);

            // int GetFMUIType(const TCHAR* ep, OUT int* iRetType)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetFMUIType(string ep, out int iRetType);

            // int SetUWPAppName(TCHAR* szName)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetUWPAppName(string szName);

            // int GetSupportedModes(const TCHAR* ep, OUT int* ret_is_PrivateMode_support, OUT int* ret_is_ShareMode_support, OUT int* ret_is_EnvMode_support)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support);

            // int GetAllSettings(const TCHAR* ep, OUT int* ret_BF, OUT int* ret_AEC, OUT int* ret_NS, OUT int* ret_FFP, OUT int* ret_KSS, OUT int* ret_VR, OUT int* ret_BYPASS)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS);

            // int GetVersionNumber(TCHAR* retVer, uint16_t bufSize)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetVersionNumber(StringBuilder retVer, int bufSize);

            // int GetUIVersionNumber(TCHAR* retVer, uint16_t bufSize)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetUIVersionNumber(StringBuilder retVer, int bufSize);

            // int GetVendorName(TCHAR* retName, uint16_t bufSize)
            [DllImport(NativeDllName, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetVendorName(StringBuilder retVer, int bufSize);
        }

        /// <summary>
        /// Registers cb with the native library. It always returns true because the registration
        /// export returns void, so no failure can be reported back from this method.
        /// </summary>
        public override bool init_internal_callback(RenleliaEffectChangeEventHandler_internal cb)
        {
            // Using cb.Invoke as a method group builds a new delegate of the field's type that
            // forwards to cb. Storing it in a field keeps it reachable, because the function
            // pointer given to native code does not by itself stop the garbage collector from
            // reclaiming the delegate behind it.
            this.internal_cb_instance = cb.Invoke;
            // The same stored instance is passed, not a fresh conversion, so the pointer native
            // code holds belongs to the delegate the field roots. Calling this method again
            // overwrites the field and re-registers, and the earlier delegate then loses its
            // reference from this class.
            NativeMethods.set_RenleliaEffectChangeEventHandler_internal(internal_cb_instance);
            return true;
        }

        /// <summary>
        /// Starts the native library. The zero/nonzero rule below applies to every bool-returning
        /// wrapper in this class.
        /// </summary>
        public override bool init()
        {
            // The int result is folded to bool by testing only for zero. For example, 1 gives true
            // and 0 gives false, while a negative code such as -1 also gives true.
            return Convert.ToBoolean(NativeMethods.init());
        }

        /// <summary>
        /// Shuts the native library down, using the same zero test on its result as init.
        /// </summary>
        public override bool Deinit()
        {
            return Convert.ToBoolean(NativeMethods.Deinit());
        }

        /// <summary>
        /// Prepares the library for one endpoint. The id travels as a UTF-16 string, and the result
        /// is reduced to a bool.
        /// </summary>
        public override bool initEndpoint(string szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.initEndpoint(szEndpointId));
        }

        /// <summary>
        /// Asks the library to refresh its support data for the endpoint. Nothing is cached on the
        /// managed side, so the refreshed values are seen only through later native queries.
        /// </summary>
        public override bool UpdateSupportProperty(string szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.UpdateSupportProperty(szEndpointId));
        }

        /// <summary>
        /// The endpoint overload asks the IsSupportEP export about this one id.
        /// </summary>
        public override bool IsSupport(string szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.IsSupportEP(szEndpointId));
        }

        /// <summary>
        /// The parameterless overload calls Is_now_Rpc_init_ok instead of an endpoint check.
        /// IsSupport() therefore reports whether the native side says its initialization succeeded,
        /// not whether any particular endpoint is supported.
        /// </summary>
        public override bool IsSupport()
        {
            return Convert.ToBoolean(NativeMethods.Is_now_Rpc_init_ok());
        }

        /// <summary>
        /// Takes no endpoint id, so the reset applies at whatever scope the native export chooses.
        /// </summary>
        public override bool RestoreDefault()
        {
            return Convert.ToBoolean(NativeMethods.RestoreDefault());
        }


        /// <summary>
        /// The getter/setter pairs that follow all have the same shape. The getter returns the
        /// native flag as a bool. The setter sends Convert.ToInt32(enable), which is 1 for true and
        /// 0 for false, together with the endpoint id.
        /// </summary>
        public override bool ForteMicAECEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicAECEnable_get(ep));
        }
        /// <summary>
        /// The setter returns void, so callers cannot learn from it whether the native call
        /// succeeded.
        /// </summary>
        public override void ForteMicAECEnable_set(string ep, bool enable)
        {
            // The discard converts the native result and then throws it away. To confirm that a
            // value took effect, read it back with the matching getter.
            _ = Convert.ToBoolean(NativeMethods.ForteMicAECEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Same forwarding pattern as the AEC pair above, applied to the BF exports.
        /// </summary>
        public override bool ForteMicBFEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicBFEnable_get(ep));
        }
        public override void ForteMicBFEnable_set(string ep, bool enable)
        {
            // true is sent as 1 and false as 0. The result is discarded, as in the other setters.
            _ = Convert.ToBoolean(NativeMethods.ForteMicBFEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Microphone-side NS state. The separate ForteSpeakerNS pair further down calls different
        /// exports.
        /// </summary>
        public override bool ForteMicNSEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicNSEnable_get(ep));
        }
        public override void ForteMicNSEnable_set(string ep, bool enable)
        {
            // Writes the microphone NS flag for this endpoint only. Other endpoints keep their own
            // values on the native side.
            _ = Convert.ToBoolean(NativeMethods.ForteMicNSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the FFP flag through the same zero/nonzero conversion.
        /// </summary>
        public override bool ForteMicFFPEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_get(ep));
        }
        public override void ForteMicFFPEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for FFP and drops the returned status.
            _ = Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the KSS flag for the endpoint.
        /// </summary>
        public override bool ForteMicKSSEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_get(ep));
        }
        public override void ForteMicKSSEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for KSS and ignores the status.
            _ = Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the VR flag for the endpoint.
        /// </summary>
        public override bool ForteMicVREnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicVREnable_get(ep));
        }
        public override void ForteMicVREnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for VR. No retry is made and no error is raised if the native side
            // refuses.
            _ = Convert.ToBoolean(NativeMethods.ForteMicVREnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the BYPASS flag. This class does not coordinate it with the other effect flags, so
        /// any interaction between them is handled natively.
        /// </summary>
        public override bool ForteMicBYPASSEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_get(ep));
        }
        public override void ForteMicBYPASSEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for BYPASS. No other flag is changed on the managed side.
            _ = Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the OnlyMyVoice flag.
        /// </summary>
        public override bool ForteMicOnlyMyVoiceEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_get(ep));
        }
        /// <summary>
        /// Each of the voice-mode setters calls only its own export, so any mutual exclusion
        /// between OnlyMyVoice, MultiVoice and FollowMyVoice is left to the native library.
        /// </summary>
        public override void ForteMicOnlyMyVoiceEnable_set(string ep, bool enable)
        {
            _ = Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the MultiVoice flag.
        /// </summary>
        public override bool ForteMicMultiVoiceEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_get(ep));
        }
        public override void ForteMicMultiVoiceEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for MultiVoice and discards the result.
            _ = Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the FollowMyVoice flag.
        /// </summary>
        public override bool ForteMicFollowMyVoiceEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_get(ep));
        }
        public override void ForteMicFollowMyVoiceEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for FollowMyVoice and discards the result.
            _ = Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Speaker-side NS state, kept distinct from the microphone NS pair through separate
        /// exports.
        /// </summary>
        public override bool ForteSpeakerNSEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_get(ep));
        }
        public override void ForteSpeakerNSEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for speaker NS and discards the result.
            _ = Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Support queries call a separate export from the *_get state readers above. A feature can
        /// therefore report as supported while currently switched off, and the two answers are
        /// never combined here.
        /// </summary>
        public override bool IsForteMicBFSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBFSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the AEC support export using the same zero test.
        /// </summary>
        public override bool IsForteMicAECSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicAECSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the microphone NS support export.
        /// </summary>
        public override bool IsForteMicNSSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicNSSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the FFP support export.
        /// </summary>
        public override bool IsForteMicFFPSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFFPSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the KSS support export.
        /// </summary>
        public override bool IsForteMicKSSSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicKSSSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the VR support export.
        /// </summary>
        public override bool IsForteMicVRSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicVRSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the BYPASS support export.
        /// </summary>
        public override bool IsForteMicBYPASSSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBYPASSSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the OnlyMyVoice support export.
        /// </summary>
        public override bool IsForteMicOnlyMyVoiceSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the MultiVoice support export.
        /// </summary>
        public override bool IsForteMicMultiVoiceSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the FollowMyVoice support export.
        /// </summary>
        public override bool IsForteMicFollowMyVoiceSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceSupport_get(ep));
        }

        /// <summary>
        /// Forwards to the speaker NS support export.
        /// </summary>
        public override bool IsForteSpeakerNSSupport_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteSpeakerNSSupport_get(ep));
        }

        /// <summary>
        /// Visibility is a third per-feature native flag, independent of support and of the on/off
        /// state. This class does not check it against IsForteMicBFSupport_get, so a caller may see
        /// any combination of the two.
        /// </summary>
        public override bool IsForteMicBFVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBFVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the AEC visibility export.
        /// </summary>
        public override bool IsForteMicAECVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicAECVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the microphone NS visibility export.
        /// </summary>
        public override bool IsForteMicNSVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicNSVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the FFP visibility export.
        /// </summary>
        public override bool IsForteMicFFPVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFFPVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the KSS visibility export.
        /// </summary>
        public override bool IsForteMicKSSVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicKSSVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the VR visibility export.
        /// </summary>
        public override bool IsForteMicVRVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicVRVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the BYPASS visibility export.
        /// </summary>
        public override bool IsForteMicBYPASSVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBYPASSVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the OnlyMyVoice visibility export.
        /// </summary>
        public override bool IsForteMicOnlyMyVoiceVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the MultiVoice visibility export.
        /// </summary>
        public override bool IsForteMicMultiVoiceVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the FollowMyVoice visibility export.
        /// </summary>
        public override bool IsForteMicFollowMyVoiceVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceVisible_get(ep));
        }

        /// <summary>
        /// Forwards to the speaker NS visibility export.
        /// </summary>
        public override bool IsForteSpeakerNSVisible_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteSpeakerNSVisible_get(ep));
        }

        /// <summary>
        /// The out int is marshaled as a pointer that the native export writes through. The bool
        /// result tells the caller whether iRetType holds a value the library actually reported.
        /// </summary>
        public override bool GetFMUIType(string ep, out int iRetType)
        {
            return Convert.ToBoolean(NativeMethods.GetFMUIType(ep, out iRetType));
        }

        /// <summary>
        /// Three separate out flags, one per mode, are returned by a single native call. They are
        /// plain ints, so the caller applies its own zero/nonzero test to each one.
        /// </summary>
        public override bool GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support)
        {
            // Arguments are passed in the same positional order as the C signature: private,
            // share, then env. Swapping two of them would still compile, because all three are
            // int.
            return Convert.ToBoolean(NativeMethods.GetSupportedModes(ep, out ret_is_PrivateMode_support, out ret_is_ShareMode_support, out ret_is_EnvMode_support));
        }

        /// <summary>
        /// Fetches seven effect states in one native call instead of seven separate getters. Note
        /// that OnlyMyVoice, MultiVoice, FollowMyVoice, speaker NS and howling detection are not
        /// part of this set.
        /// </summary>
        public override bool GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS)
        {
            // The out arguments must stay in the order BF, AEC, NS, FFP, KSS, VR, BYPASS to match
            // the C signature. Every one is int, so a reordering would compile and silently mix
            // the values.
            return Convert.ToBoolean(NativeMethods.GetAllSettings(ep, out ret_BF, out ret_AEC, out ret_NS, out ret_FFP, out ret_KSS, out ret_VR, out ret_BYPASS));
        }

        /// <summary>
        /// Reads the howling-detection flag for the endpoint. These wrappers follow the same zero
        /// test as the others.
        /// </summary>
        public override bool ForteHowlingDetectionEnable_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_get(ep));
        }

        public override void ForteHowlingDetectionEnable_set(string ep, bool enable)
        {
            // Sends 1 or 0 for howling detection and discards the native status.
            _ = Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_set(ep, Convert.ToInt32(enable)));
        }

        public override bool IsForteHowlingDetectionSupport_get(string ep)
        {
            // Forwards to the howling-detection support export.
            return Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionSupport_get(ep));
        }

        public override bool IsForteHowlingDetectionVisible_get(string ep)
        {
            // Forwards to the howling-detection visibility export.
            return Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionVisible_get(ep));
        }

        /// <summary>
        /// A read-only status with no setter in this class. Each call queries the native side
        /// afresh rather than returning a cached value.
        /// </summary>
        public override bool IsForteHowlingEliminateDone_get(string ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteHowlingEliminateDone_get(ep));
        }
    }
}
