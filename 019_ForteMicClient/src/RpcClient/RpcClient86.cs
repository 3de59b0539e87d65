/*
 * Exposes a native audio-effect control library to managed code by overriding each AbstractClient
 * member with a thin wrapper around a matching P/Invoke entry point in FMAPOCTLAPI.dll. A caller
 * invokes an override, which passes the endpoint id string and any flag as an int, calls the
 * native export, and turns the integer result back into a bool with Convert.ToBoolean. The only
 * managed-side state touched here is the callback delegate kept in internal_cb_instance, which
 * lets native code raise effect-change notifications. The class checks nothing itself and enforces
 * no call order, so any sequencing of init, initEndpoint and the per-effect calls is left to
 * callers and to the native side.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ForteMicClient.RpcClient
{
    /// <summary>
    /// Each override keeps the name and shape of its native export. Adding an effect therefore
    /// means one DllImport declaration plus a one-line override that converts between bool and int
    /// in the same way as its neighbours.
    /// </summary>
    class RPcClient86 : AbstractClient
    {
        /// <summary>
        /// Every declaration shares the same attributes. Strings are marshalled as UTF-16 wide
        /// pointers, the cdecl convention has the caller pop the arguments, and with SetLastError
        /// false Marshal.GetLastWin32Error tells nothing about these calls.
        /// </summary>
        protected static class NativeMethods
        {
            /// <summary>
            /// This is a relative path, so the library loads only if the native loader's search
            /// finds the x86 subfolder. A missing file shows up as DllNotFoundException on the
            /// first call into any entry, and a missing export as EntryPointNotFoundException on
            /// that entry's first call.
            /// </summary>
            const string NativeDllName = @"x86\FMAPOCTLAPI.dll";

            /// <summary>
            /// Hands native code a function pointer for the delegate. That pointer stays valid only
            /// while the delegate is reachable from managed code, which is why the caller keeps its
            /// own reference to it.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern void set_RenleliaEffectChangeEventHandler_internal(RenleliaEffectChangeEventHandler_internal cb);

            /// <summary>
            /// The wrappers read every int result in this block as false when it is 0 and true for
            /// any other value.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int init();

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int Deinit();

            /// <summary>
            /// Takes the same endpoint id string that the later per-endpoint calls receive as ep.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int initEndpoint(string strEP);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int UpdateSupportProperty(string strEP);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsSupportEP(string strEP);

            /// <summary>
            /// This is the only status query without an endpoint argument, and it backs the
            /// parameterless IsSupport override.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int Is_now_Rpc_init_ok();

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int RestoreDefault();

            /// <summary>
            /// From here to ForteHowlingDetectionEnable_set the exports come in get/set pairs, one
            /// pair per effect. Each get returns the current state as an int, and each set takes
            /// the new state as an int that the wrappers fill with 1 or 0.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBFEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBFEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicAECEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicAECEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicNSEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicNSEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFFPEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFFPEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicKSSEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicKSSEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicVREnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicVREnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBYPASSEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicBYPASSEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicOnlyMyVoiceEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicOnlyMyVoiceEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicMultiVoiceEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicMultiVoiceEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFollowMyVoiceEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteMicFollowMyVoiceEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteSpeakerNSEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteSpeakerNSEnable_set(string ep, int enable);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteHowlingDetectionEnable_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int ForteHowlingDetectionEnable_set(string ep, int enable);

            /// <summary>
            /// These are the support queries, one per effect, and each reports for the given
            /// endpoint as an int.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBFSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicAECSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicNSSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFFPSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicKSSSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicVRSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBYPASSSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicOnlyMyVoiceSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicMultiVoiceSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFollowMyVoiceSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteSpeakerNSSupport_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingDetectionSupport_get(string ep);

            /// <summary>
            /// The visibility queries mirror the support list effect for effect. The wrappers
            /// convert both sets the same way, so a caller tells supported from visible only by
            /// calling both.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBFVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicAECVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicNSVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFFPVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicKSSVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicVRVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicBYPASSVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicOnlyMyVoiceVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicMultiVoiceVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteMicFollowMyVoiceVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteSpeakerNSVisible_get(string ep);

            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingDetectionVisible_get(string ep);

            /// <summary>
            /// This query has no get/set pair and no support or visible counterpart, so the managed
            /// side can only read it.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int IsForteHowlingEliminateDone_get(string ep);

            /// <summary>
            /// The return value is the status, and the type value comes back through the out int,
            /// which the marshaller passes as a pointer to the caller's variable.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetFMUIType(string ep, out int iRetType);

            /// <summary>
            /// Takes a single name string, marshalled as UTF-16, and no endpoint.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int SetUWPAppName(string szName);

            /// <summary>
            /// The native call writes three out flags, one per mode, and they reach managed code as
            /// raw ints rather than bools.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support);

            /// <summary>
            /// Reads seven effect states in one call, in the order BF, AEC, NS, FFP, KSS, VR,
            /// BYPASS. OnlyMyVoice, MultiVoice, FollowMyVoice, speaker NS and howling detection
            /// have no out parameter here, so they must be read through their own getters.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS);

            /// <summary>
            /// The native side fills the StringBuilder, so the caller must create it with enough
            /// capacity and pass that capacity as bufSize. For example, new StringBuilder(64) with
            /// bufSize 64 gives the native side a 64-character UTF-16 buffer, and the marshaller
            /// copies back no more than the builder holds.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetVersionNumber(StringBuilder retVer, int bufSize);

            /// <summary>
            /// Uses the same buffer contract as GetVersionNumber: the builder's capacity and
            /// bufSize must agree.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetUIVersionNumber(StringBuilder retVer, int bufSize);

            /// <summary>
            /// Uses the same buffer contract as the two version calls above.
            /// </summary>
            [DllImport(NativeDllName, SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
            internal static extern int GetVendorName(StringBuilder retVer, int bufSize);
        }

        /// <summary>
        /// Registers the caller's handler with the native library and always returns true. The
        /// export returns void, so no native status is available to report.
        /// </summary>
        public override bool init_internal_callback(RenleliaEffectChangeEventHandler_internal cb)
        {
            // Wrapping cb in a new delegate and storing it in the inherited field gives a managed
            // root for the exact object whose pointer native code keeps. Without that root the
            // garbage collector could reclaim the delegate while native code still calls it. A
            // second call overwrites the field, so the old delegate loses this root while native
            // code receives the new one.
            internal_cb_instance = new RenleliaEffectChangeEventHandler_internal(cb);
            NativeMethods.set_RenleliaEffectChangeEventHandler_internal(internal_cb_instance);
            return true;

        }

        /// <summary>
        /// Returns true whenever native init returns nonzero. For example, a native result of 1 or
        /// -1 gives true, and 0 gives false.
        /// </summary>
        public override bool init()
        {
            return (Convert.ToBoolean(NativeMethods.init()));
        }

        /// <summary>
        /// Uses the same conversion as init. This override leaves internal_cb_instance untouched,
        /// so the registered delegate stays referenced after Deinit.
        /// </summary>
        public override bool Deinit()
        {
            return (Convert.ToBoolean(NativeMethods.Deinit()));
        }

        /// <summary>
        /// Passes the endpoint id through unchanged. A null id is marshalled as a null pointer, and
        /// how that is handled is up to the native side.
        /// </summary>
        public override bool initEndpoint(string szEndpointId)
        {
            return (Convert.ToBoolean(NativeMethods.initEndpoint(szEndpointId)));
        }

        /// <summary>
        /// Only a success flag comes back to the caller from this call.
        /// </summary>
        public override bool UpdateSupportProperty(string szEndpointId)
        {
            return (Convert.ToBoolean(NativeMethods.UpdateSupportProperty(szEndpointId)));
        }

        /// <summary>
        /// This endpoint-specific check forwards to the IsSupportEP export, whose name differs from
        /// the override's.
        /// </summary>
        public override bool IsSupport(string szEndpointId)
        {
            return (Convert.ToBoolean(NativeMethods.IsSupportEP(szEndpointId)));

        }

        /// <summary>
        /// This overload takes no endpoint and forwards to Is_now_Rpc_init_ok, so its answer is not
        /// about any particular endpoint.
        /// </summary>
        public override bool IsSupport()
        {
            return (Convert.ToBoolean(NativeMethods.Is_now_Rpc_init_ok()));
        }

        /// <summary>
        /// Unlike the per-effect calls, this takes no endpoint argument.
        /// </summary>
        public override bool RestoreDefault()
        {
            return (Convert.ToBoolean(NativeMethods.RestoreDefault()));
        }

        /// <summary>
        /// All per-effect getters below follow this shape: the native int becomes false only when
        /// it is exactly 0.
        /// </summary>
        public override bool ForteMicAECEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicAECEnable_get(ep)));
        }

        /// <summary>
        /// Setters return void, so a caller cannot learn from them whether the native set
        /// succeeded.
        /// </summary>
        public override void ForteMicAECEnable_set(string ep, bool enable)
        {
            // Convert.ToInt32 turns true into 1 and false into 0 before the call. The native
            // status is then converted with Convert.ToBoolean and the result is dropped.
            Convert.ToBoolean(NativeMethods.ForteMicAECEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads the BF flag alone, as one native call, using the same zero-is-false rule as the
        /// AEC getter.
        /// </summary>
        public override bool ForteMicBFEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicBFEnable_get(ep)));
        }

        /// <summary>
        /// Sends 1 for true and 0 for false. Nothing here reads the state back, so a caller that
        /// needs to confirm the change must call the getter.
        /// </summary>
        public override void ForteMicBFEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicBFEnable_set(ep, Convert.ToInt32(enable)));
        }

        public override bool ForteMicNSEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicNSEnable_get(ep)));
        }

        /// <summary>
        /// Follows the same pattern as the AEC and BF setters, with the native status discarded
        /// after conversion.
        /// </summary>
        public override void ForteMicNSEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicNSEnable_set(ep, Convert.ToInt32(enable)));
        }

        public override bool ForteMicFFPEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_get(ep)));
        }

        /// <summary>
        /// Follows the same int conversion as the other setters. The FFP state is also one of the
        /// seven outs of GetAllSettings, so either path reads it back.
        /// </summary>
        public override void ForteMicFFPEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicFFPEnable_set(ep, Convert.ToInt32(enable)));
        }

        public override bool ForteMicKSSEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_get(ep)));
        }

        /// <summary>
        /// KSS is also covered by GetAllSettings, which returns its raw int rather than this bool.
        /// </summary>
        public override void ForteMicKSSEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicKSSEnable_set(ep, Convert.ToInt32(enable)));
        }

        public override bool ForteMicVREnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicVREnable_get(ep)));
        }

        /// <summary>
        /// VR is the last effect before BYPASS in the GetAllSettings order, and this setter changes
        /// only that one flag.
        /// </summary>
        public override void ForteMicVREnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicVREnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// Reads only the bypass flag. Each effect getter queries the native library on its own, so
        /// this value is not combined with any other on the managed side.
        /// </summary>
        public override bool ForteMicBYPASSEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_get(ep)));
        }

        public override void ForteMicBYPASSEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicBYPASSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// GetAllSettings does not cover OnlyMyVoice, so this getter is the only read path for it
        /// in this class.
        /// </summary>
        public override bool ForteMicOnlyMyVoiceEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_get(ep)));
        }

        public override void ForteMicOnlyMyVoiceEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicOnlyMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// GetAllSettings does not return MultiVoice either, so it is read here one endpoint at a
        /// time.
        /// </summary>
        public override bool ForteMicMultiVoiceEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_get(ep)));
        }

        public override void ForteMicMultiVoiceEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicMultiVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// FollowMyVoice, like the other two voice effects, can be read only through this
        /// individual getter.
        /// </summary>
        public override bool ForteMicFollowMyVoiceEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_get(ep)));
        }

        public override void ForteMicFollowMyVoiceEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteMicFollowMyVoiceEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// This speaker-side effect is keyed by the same ep string as the mic effects, and the
        /// wrapper makes no distinction between kinds of endpoint.
        /// </summary>
        public override bool ForteSpeakerNSEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_get(ep)));
        }

        public override void ForteSpeakerNSEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteSpeakerNSEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// The support getters from here to IsForteSpeakerNSSupport_get each forward one export and
        /// apply the zero-is-false rule. A native 0 reads as unsupported, and any other value reads
        /// as supported.
        /// </summary>
        public override bool IsForteMicBFSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicBFSupport_get(ep)));
        }

        public override bool IsForteMicAECSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicAECSupport_get(ep)));
        }

        public override bool IsForteMicNSSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicNSSupport_get(ep)));
        }

        public override bool IsForteMicFFPSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicFFPSupport_get(ep)));
        }

        public override bool IsForteMicKSSSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicKSSSupport_get(ep)));
        }

        public override bool IsForteMicVRSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicVRSupport_get(ep)));
        }

        public override bool IsForteMicBYPASSSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicBYPASSSupport_get(ep)));
        }

        public override bool IsForteMicOnlyMyVoiceSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceSupport_get(ep)));
        }

        public override bool IsForteMicMultiVoiceSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceSupport_get(ep)));
        }

        public override bool IsForteMicFollowMyVoiceSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceSupport_get(ep)));
        }

        /// <summary>
        /// This is the last support getter in the run. Howling detection has its own support getter
        /// further down, next to its get/set pair.
        /// </summary>
        public override bool IsForteSpeakerNSSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteSpeakerNSSupport_get(ep)));
        }

        /// <summary>
        /// The visible getters follow. Nothing in this class combines a visible result with the
        /// matching support result, so each answer stands on its own.
        /// </summary>
        public override bool IsForteMicBFVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicBFVisible_get(ep)));
        }

        public override bool IsForteMicAECVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicAECVisible_get(ep)));
        }

        public override bool IsForteMicNSVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicNSVisible_get(ep)));
        }

        public override bool IsForteMicFFPVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicFFPVisible_get(ep)));
        }

        public override bool IsForteMicKSSVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicKSSVisible_get(ep)));
        }

        public override bool IsForteMicVRVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicVRVisible_get(ep)));
        }

        public override bool IsForteMicBYPASSVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicBYPASSVisible_get(ep)));
        }

        public override bool IsForteMicOnlyMyVoiceVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicOnlyMyVoiceVisible_get(ep)));
        }

        public override bool IsForteMicMultiVoiceVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicMultiVoiceVisible_get(ep)));
        }

        public override bool IsForteMicFollowMyVoiceVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteMicFollowMyVoiceVisible_get(ep)));
        }

        /// <summary>
        /// This is the last visible getter in the run. Howling detection's visible getter sits with
        /// its other calls below.
        /// </summary>
        public override bool IsForteSpeakerNSVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteSpeakerNSVisible_get(ep)));
        }

        /// <summary>
        /// The bool is the converted native status, and iRetType is passed straight through. This
        /// wrapper does not check one against the other.
        /// </summary>
        public override bool GetFMUIType(string ep, out int iRetType)
        {
            return (Convert.ToBoolean(NativeMethods.GetFMUIType(ep, out iRetType)));
        }

        /// <summary>
        /// The three mode values are not converted to bool here, so callers reading them as flags
        /// must apply their own zero test.
        /// </summary>
        public override bool GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support)
        {
            return (Convert.ToBoolean(NativeMethods.GetSupportedModes(ep, out ret_is_PrivateMode_support, out ret_is_ShareMode_support, out ret_is_EnvMode_support)));
        }

        /// <summary>
        /// The native call writes the seven outs directly. Reading ret_AEC here and then calling
        /// ForteMicAECEnable_get makes two separate native calls, so the two values can differ if
        /// the state changed in between.
        /// </summary>
        public override bool GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS)
        {
            return (Convert.ToBoolean(NativeMethods.GetAllSettings(ep, out ret_BF, out ret_AEC, out ret_NS, out ret_FFP, out ret_KSS, out ret_VR, out ret_BYPASS)));
        }

        /// <summary>
        /// The howling detection getter is grouped apart from the mic effects but uses the same
        /// zero-is-false conversion.
        /// </summary>
        public override bool ForteHowlingDetectionEnable_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_get(ep)));
        }

        /// <summary>
        /// As with the other setters, true is sent as 1 and false as 0, and no status reaches the
        /// caller.
        /// </summary>
        public override void ForteHowlingDetectionEnable_set(string ep, bool enable)
        {
            Convert.ToBoolean(NativeMethods.ForteHowlingDetectionEnable_set(ep, Convert.ToInt32(enable)));
        }

        /// <summary>
        /// This support check follows the same rule as the mic support getters, with a native 0
        /// meaning unsupported.
        /// </summary>
        public override bool IsForteHowlingDetectionSupport_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionSupport_get(ep)));
        }

        /// <summary>
        /// Visibility for howling detection is queried separately from its support value and
        /// converted the same way.
        /// </summary>
        public override bool IsForteHowlingDetectionVisible_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteHowlingDetectionVisible_get(ep)));
        }

        /// <summary>
        /// Reports a done state rather than an enable flag. There is no matching setter, so the
        /// managed side can only read it.
        /// </summary>
        public override bool IsForteHowlingEliminateDone_get(string ep)
        {
            return (Convert.ToBoolean(NativeMethods.IsForteHowlingEliminateDone_get(ep)));
        }
    }
}
