/*
 * Routes the program's audio-effect client calls to the exports of one native library, so callers
 * can query and switch per-endpoint effect flags without touching interop code. Each override
 * passes its endpoint id string to one extern in the nested NativeMethods class. The native int
 * status or flag comes back through Convert.ToBoolean, so zero reads as false and any other value
 * as true. Setters send the bool as 0 or 1 and drop the native result. Apart from the callback
 * delegate kept in internal_cb_instance, all state lives on the native side, which these calls
 * read and change.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ForteMicClient.RpcClient
{
    /// <summary>
    /// Adds no instance fields and only fills in the AbstractClient members, so code written
    /// against the base type can use this class unchanged. Every override is one synchronous
    /// P/Invoke call made on the caller's thread, and nothing here adds locking or caching around
    /// it.
    /// </summary>
    internal class RPcClientNet6 : AbstractClient
    {
        /// <summary>
        /// Registers the effect-change callback with the native side and keeps the managed delegate
        /// reachable while native code holds a pointer to it.
        /// </summary>
        public override bool init_internal_callback(RenleliaEffectChangeEventHandler_internal cb)
        {
            // The new delegate over cb.Invoke is stored in internal_cb_instance so that a managed
            // reference outlives this call. Native code keeps only the function pointer, and if
            // the garbage collector reclaimed the delegate, a later native callback would land on
            // freed memory. A null cb throws here, before the native setter is reached. A second
            // call replaces the stored delegate after the native side has been handed the new
            // pointer.
            internal_cb_instance = new RenleliaEffectChangeEventHandler_internal(cb.Invoke);
            // The native setter returns void, so there is no status to check, and the method
            // reports true whatever the native side did with the pointer.
            NativeMethods.set_RenleliaEffectChangeEventHandler_internal(internal_cb_instance);
            return true;
        }
        /// <summary>
        /// Maps the native int with Convert.ToBoolean, which only tests for zero. A return of 1
        /// gives true and 0 gives false, and a negative code such as -1 also gives true.
        /// </summary>
        public override bool init()
        {
            return Convert.ToBoolean(NativeMethods.init());
        }
        /// <summary>
        /// Uses the same zero/non-zero mapping as init. The callback delegate in
        /// internal_cb_instance is not cleared here, so it stays referenced after Deinit returns.
        /// </summary>
        public override bool Deinit()
        {
            return Convert.ToBoolean(NativeMethods.Deinit());
        }

        /// <summary>
        /// The endpoint id is marshaled as a null-terminated UTF-16 buffer because of
        /// CharSet.Unicode. A null string reaches the native side as a null pointer rather than as
        /// an empty string.
        /// </summary>
        public override bool initEndpoint(String szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.initEndpoint(szEndpointId));
        }
        /// <summary>
        /// Forwards the endpoint id unchanged. The bool only reports whether the native call
        /// returned non-zero; the refreshed properties themselves are read later through the
        /// Is…Support_get and Is…Visible_get calls.
        /// </summary>
        public override bool UpdateSupportProperty(string szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.UpdateSupportProperty(szEndpointId));
        }
        /// <summary>
        /// Asks IsSupportEP about one endpoint. The parameterless overload below asks a different
        /// native export entirely, so the two overloads are not interchangeable.
        /// </summary>
        public override bool IsSupport(String szEndpointId)
        {
            return Convert.ToBoolean(NativeMethods.IsSupportEP(szEndpointId));
        }
        /// <summary>
        /// Takes no endpoint and reads the native Is_now_Rpc_init_ok flag instead. It answers a
        /// global readiness question, not whether any particular endpoint is supported.
        /// </summary>
        public override bool IsSupport()
        {
            return Convert.ToBoolean(NativeMethods.Is_now_Rpc_init_ok());
        }


        /// <summary>
        /// Takes no endpoint id, so the native side alone decides what is reset. The result is the
        /// usual non-zero-is-true status.
        /// </summary>
        public override bool RestoreDefault()
        {
            return Convert.ToBoolean(NativeMethods.RestoreDefault());
        }
        /// <summary>
        /// Getter pattern used by every _get wrapper below: the native int flag for endpoint ep
        /// becomes true when non-zero. A native 2 reads the same as 1.
        /// </summary>
        public override bool ForteMicAECEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicAECEnable_get(ep));
        }
        /// <summary>
        /// Setter pattern used by every _set wrapper below. Convert.ToInt32 sends true as 1 and
        /// false as 0. The native int result is converted and then discarded because the method is
        /// void, so the caller learns the applied state only by reading it back with the matching
        /// _get call.
        /// </summary>
        public override void ForteMicAECEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicAECEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// The overrides appear in a different order from the externs, but each wrapper names its
        /// extern directly, so reordering either list changes nothing.
        /// </summary>
        public override bool ForteMicBFEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicBFEnable_get(ep));
        }
        public override void ForteMicBFEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicBFEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Same getter shape; the ep string is passed through with no trimming or validation.
        /// </summary>
        public override bool ForteMicNSEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicNSEnable_get(ep));
        }
        public override void ForteMicNSEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicNSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Same getter shape; an endpoint the native side does not recognise still yields a bool,
        /// false if it returns 0.
        /// </summary>
        public override bool ForteMicFFPEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_get(ep));
        }
        public override void ForteMicFFPEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Same getter shape as the AEC wrapper.
        /// </summary>
        public override bool ForteMicKSSEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_get(ep));
        }
        public override void ForteMicKSSEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Same getter shape as the AEC wrapper.
        /// </summary>
        public override bool ForteMicVREnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicVREnable_get(ep));
        }
        /// <summary>
        /// Same setter shape; the native status is dropped.
        /// </summary>
        public override void ForteMicVREnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicVREnable_set(ep, Convert.ToInt32(enable)));
        }
        /// <summary>
        /// Reads the BYPASS flag on its own. Nothing here ties it to the other effect flags, so any
        /// combination of sets is passed straight through and the native side decides how they
        /// interact.
        /// </summary>
        public override bool ForteMicBYPASSEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_get(ep));
        }
        public override void ForteMicBYPASSEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_set(ep, Convert.ToInt32(enable)));
        }
        /// <summary>
        /// Begins three separate voice flags with independent get and set pairs. This class does
        /// not make them mutually exclusive; setting one leaves the others untouched on this side.
        /// </summary>
        public override bool ForteMicOnlyMyVoiceEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_get(ep));
        }
        public override void ForteMicOnlyMyVoiceEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }
        /// <summary>
        /// Same getter shape as the OnlyMyVoice wrapper.
        /// </summary>
        public override bool ForteMicMultiVoiceEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_get(ep));
        }
        public override void ForteMicMultiVoiceEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }
        /// <summary>
        /// Same getter shape as the OnlyMyVoice wrapper.
        /// </summary>
        public override bool ForteMicFollowMyVoiceEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_get(ep));
        }
        public override void ForteMicFollowMyVoiceEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Despite the Speaker prefix, this wrapper takes and forwards the same endpoint id string
        /// as the Mic wrappers.
        /// </summary>
        public override bool ForteSpeakerNSEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_get(ep));
        }
        public override void ForteSpeakerNSEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_set(ep, Convert.ToInt32(enable)));
        }
        //---------------------------------------------------
        public override bool IsForteMicBFSupport_get(String ep)
        {
            // Begins the Support family: read-only queries returning the native non-zero flag for
            // whether an effect is available on ep. UpdateSupportProperty can be called beforehand
            // to refresh these on the native side.
            return Convert.ToBoolean(NativeMethods.IsForteMicBFSupport_get(ep));
        }
        /// <summary>
        /// Same Support shape; no setter exists for any Support flag.
        /// </summary>
        public override bool IsForteMicAECSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicAECSupport_get(ep));
        }
        public override bool IsForteMicNSSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicNSSupport_get(ep));
        }
        public override bool IsForteMicFFPSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFFPSupport_get(ep));
        }
        public override bool IsForteMicKSSSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicKSSSupport_get(ep));
        }
        /// <summary>
        /// Same Support shape.
        /// </summary>
        public override bool IsForteMicVRSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicVRSupport_get(ep));
        }
        /// <summary>
        /// Same Support shape for BYPASS.
        /// </summary>
        public override bool IsForteMicBYPASSSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBYPASSSupport_get(ep));
        }
        public override bool IsForteMicOnlyMyVoiceSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceSupport_get(ep));
        }
        public override bool IsForteMicMultiVoiceSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceSupport_get(ep));
        }
        public override bool IsForteMicFollowMyVoiceSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceSupport_get(ep));
        }
        /// <summary>
        /// Same Support shape for the speaker flag, still keyed by the endpoint id.
        /// </summary>
        public override bool IsForteSpeakerNSSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteSpeakerNSSupport_get(ep));
        }

        //---------------------------------------------------
        public override bool IsForteMicBFVisible_get(String ep)
        {
            // Begins the Visible family: separate native flags, distinct from the Support ones,
            // each mapped zero to false. Both families can be read independently for the same ep.
            return Convert.ToBoolean(NativeMethods.IsForteMicBFVisible_get(ep));
        }
        public override bool IsForteMicAECVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicAECVisible_get(ep));
        }
        public override bool IsForteMicNSVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicNSVisible_get(ep));
        }
        public override bool IsForteMicFFPVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFFPVisible_get(ep));
        }
        public override bool IsForteMicKSSVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicKSSVisible_get(ep));
        }
        /// <summary>
        /// Same Visible shape.
        /// </summary>
        public override bool IsForteMicVRVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicVRVisible_get(ep));
        }
        public override bool IsForteMicBYPASSVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicBYPASSVisible_get(ep));
        }
        public override bool IsForteMicOnlyMyVoiceVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceVisible_get(ep));
        }
        public override bool IsForteMicMultiVoiceVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceVisible_get(ep));
        }
        public override bool IsForteMicFollowMyVoiceVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceVisible_get(ep));
        }
        /// <summary>
        /// Same Visible shape for the speaker flag.
        /// </summary>
        public override bool IsForteSpeakerNSVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteSpeakerNSVisible_get(ep));
        }
        /// <summary>
        /// iRetType is filled through a pointer to the caller's int, and its value is passed on raw
        /// with no mapping here. The bool covers only the native return status.
        /// </summary>
        public override bool GetFMUIType(String ep, out int iRetType)
        {
            return Convert.ToBoolean(NativeMethods.GetFMUIType(ep, out iRetType));
        }

        /// <summary>
        /// The three mode outputs stay raw ints and are not converted to bool, so callers apply
        /// their own zero test. If the native side writes 1, 0, 1, those exact values reach the
        /// caller.
        /// </summary>
        public override bool GetSupportedModes(String ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support)
        {
            return Convert.ToBoolean(NativeMethods.GetSupportedModes(ep, out ret_is_PrivateMode_support, out ret_is_ShareMode_support, out ret_is_EnvMode_support));
        }

        /// <summary>
        /// Reads seven flags in one native call instead of seven calls. Out parameters are
        /// marshaled by position, so their order must match the native prototype: BF, AEC, NS, FFP,
        /// KSS, VR, BYPASS. OnlyMyVoice, MultiVoice, FollowMyVoice, SpeakerNS and HowlingDetection
        /// are not part of this call and need their own getters.
        /// </summary>
        public override bool GetAllSettings(String ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS)
        {
            return Convert.ToBoolean(NativeMethods.GetAllSettings(ep, out ret_BF, out ret_AEC, out ret_NS, out ret_FFP, out ret_KSS, out ret_VR, out ret_BYPASS));
        }

        /// <summary>
        /// Howling-detection wrappers follow the same enable, support and visible pattern as the
        /// mic flags.
        /// </summary>
        public override bool ForteHowlingDetectionEnable_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_get(ep));
        }
        /// <summary>
        /// Same setter shape; the native status is discarded.
        /// </summary>
        public override void ForteHowlingDetectionEnable_set(String ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_set(ep, Convert.ToInt32(enable)));
        }
        public override bool IsForteHowlingDetectionSupport_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionSupport_get(ep));
        }
        public override bool IsForteHowlingDetectionVisible_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionVisible_get(ep));
        }
        /// <summary>
        /// A read-only state flag with no matching setter; it returns true when the native call
        /// reports non-zero for ep.
        /// </summary>
        public override bool IsForteHowlingEliminateDone_get(String ep)
        {
            return Convert.ToBoolean(NativeMethods.IsForteHowlingEliminateDone_get(ep));
        }
        /// <summary>
        /// Must be a const because DllImport arguments have to be compile-time constants. The bare
        /// file name is resolved through the normal DLL search when the first extern is called. If
        /// the file is absent, a DllNotFoundException surfaces at that first call, not when the
        /// client is constructed.
        /// </summary>
        const String NativeDllName = "FMAPOCTLAPI.dll";
        /// <summary>
        /// Protected, so derived clients can call these externs directly. Every declaration uses
        /// Cdecl and CharSet.Unicode to match the extern "C" prototypes that take WCHAR*. An export
        /// absent from the library raises EntryPointNotFoundException only when that specific
        /// method is first called.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// The delegate is marshaled as an unmanaged function pointer that stays valid only
            /// while the delegate object is alive, which is why init_internal_callback stores it in
            /// a field.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern void set_RenleliaEffectChangeEventHandler_internal(RenleliaEffectChangeEventHandler_internal cb);
            /// <summary>
            /// Returns int rather than bool, so the zero/non-zero conversion happens in the
            /// wrappers, not in the marshaler.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int init();
            /// <summary>
            /// Same int-status shape as init.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int Deinit();

            /// <summary>
            /// Strings passed by value are marshaled in one direction only, so anything native code
            /// writes into strEP is not copied back.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int initEndpoint(String strEP);

            ///extern "C" __declspec(dllexport) int UpdateSupportProperty(WCHAR* strEP);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int UpdateSupportProperty(String strEP);

            ///extern "C" __declspec(dllexport) int IsSupportEP(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsSupportEP(String strEP);
            ///extern "C" __declspec(dllexport) BOOL Is_now_Rpc_init_ok();
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int Is_now_Rpc_init_ok();
            ///extern "C" __declspec(dllexport) int RestoreDefault();
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int RestoreDefault();
            ///extern "C" __declspec(dllexport) int ForteMicBFEnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicBFEnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicBFEnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicBFEnable_set(String ep, int enable);
            ///extern "C" __declspec(dllexport) int ForteMicAECEnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicAECEnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicAECEnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicAECEnable_set(String ep, int enable);
            ///extern "C" __declspec(dllexport) int ForteMicNSEnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicNSEnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicNSEnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicNSEnable_set(String ep, int enable);
            ///extern "C" __declspec(dllexport) int ForteMicFFPEnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicFFPEnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicFFPEnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicFFPEnable_set(String ep, int enable);
            ///extern "C" __declspec(dllexport) int ForteMicKSSEnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicKSSEnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicKSSEnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicKSSEnable_set(String ep, int enable);
            ///extern "C" __declspec(dllexport) int ForteMicVREnable_get(WCHAR* ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicVREnable_get(String ep);
            ///extern "C" __declspec(dllexport) int ForteMicVREnable_set(WCHAR* ep, int enable);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicVREnable_set(String ep, int enable);

            /// <summary>
            /// Same signature shape as the BF pair: a UTF-16 endpoint id in, an int flag out.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicBYPASSEnable_get(String ep);

            /// <summary>
            /// enable carries the 0 or 1 produced by Convert.ToInt32 in the wrapper.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicBYPASSEnable_set(String ep, int enable);
            /// <summary>
            /// Same shape as the BF getter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicOnlyMyVoiceEnable_get(String ep);

            /// <summary>
            /// Same shape as the BF setter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicOnlyMyVoiceEnable_set(String ep, int enable);
            /// <summary>
            /// Same shape as the BF getter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicMultiVoiceEnable_get(String ep);

            /// <summary>
            /// Same shape as the BF setter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicMultiVoiceEnable_set(String ep, int enable);
            /// <summary>
            /// Same shape as the BF getter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicFollowMyVoiceEnable_get(String ep);

            /// <summary>
            /// Same shape as the BF setter.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteMicFollowMyVoiceEnable_set(String ep, int enable);
            /// <summary>
            /// Same shape as the mic getters despite the Speaker prefix.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteSpeakerNSEnable_get(String ep);

            /// <summary>
            /// Same setter shape, with enable as an int.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteSpeakerNSEnable_set(String ep, int enable);
            /// <summary>
            /// Same getter shape.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteHowlingDetectionEnable_get(String ep);

            /// <summary>
            /// Same setter shape.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int ForteHowlingDetectionEnable_set(String ep, int enable);

            /// <summary>
            /// The Support externs all take only the endpoint id and return an int flag.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicBFSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicAECSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicNSSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicFFPSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicKSSSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicVRSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicBYPASSSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicOnlyMyVoiceSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicMultiVoiceSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicFollowMyVoiceSupport_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteSpeakerNSSupport_get(String ep);

            /// <summary>
            /// Same Support shape for howling detection.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteHowlingDetectionSupport_get(String ep);

            /// <summary>
            /// The Visible externs mirror the Support list, entry for entry, under their own export
            /// names.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicBFVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicAECVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicNSVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicFFPVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicKSSVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicVRVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicBYPASSVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicOnlyMyVoiceVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicMultiVoiceVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteMicFollowMyVoiceVisible_get(String ep);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteSpeakerNSVisible_get(String ep);

            /// <summary>
            /// Same Visible shape for howling detection.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteHowlingDetectionVisible_get(String ep);

            /// <summary>
            /// Has no paired setter among the externs.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int IsForteHowlingEliminateDone_get(String ep);

            /// <summary>
            /// out int is blittable, so the marshaler hands native code a pointer straight to the
            /// caller's int.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetFMUIType(string ep, out int iRetType);


            /// <summary>
            /// The name is marshaled as a UTF-16 string and an int status is returned. It is
            /// reachable through NativeMethods by this class and its derived classes.
            /// </summary>
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int SetUWPAppName(string szName);


            ///extern "C" __declspec(dllexport) int GetSupportedModes( WCHAR* ep, int* ret_is_PrivateMode_support, int* ret_is_ShareMode_support, int* ret_is_EnvMode_support);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support);
            ///extern "C" __declspec(dllexport) int GetAllSettings( WCHAR* ep, int *ret_BF, int *ret_AEC, int *ret_NS, int *ret_FFP, int *ret_KSS, int *ret_VR, int *ret_BYPASS);
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS);


            ///extern "C" __declspec(dllexport) int GetVersionNumber(WCHAR* retVer, int bufSize)
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetVersionNumber(StringBuilder retVer, int bufSize);
            ///extern "C" __declspec(dllexport) int GetUIVersionNumber(WCHAR* retVer, int bufSize)
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetUIVersionNumber(StringBuilder retVer, int bufSize);
            ///extern "C" __declspec(dllexport) int GetVendorName(WCHAR* retVer, int bufSize)
            [DllImport(NativeDllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
            internal static extern int GetVendorName(StringBuilder retVer, int bufSize);

        }//end protected static class NativeMethods
    }
}
