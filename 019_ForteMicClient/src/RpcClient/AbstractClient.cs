/*
 * Declares the contract that concrete clients implement to read and switch audio effect features,
 * each call keyed by an endpoint id string. Each boolean feature has a get/set pair, plus separate
 * queries for whether it is supported and whether it is visible. Lifecycle calls return bool
 * results, and the bulk queries return their values through out parameters. A callback of the
 * internal handler type is passed to init_internal_callback, and a protected field is available
 * for subclasses to hold it.
 */
using System;
using System.Runtime.InteropServices;
using static ForteMicClient.RpcClient.AbstractClient;

namespace ForteMicClient.RpcClient
{
	internal abstract class AbstractClient
	{
		/// <summary>
		/// The Cdecl attribute lets an instance of this delegate be marshalled as a native function
		/// pointer that uses the C calling convention, where the caller cleans the stack.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void RenleliaEffectChangeEventHandler(string szEndpointId, Int32 nEffectType);

		/// <summary>
		/// Holding the delegate in a field keeps it reachable; a delegate handed out as a native
		/// function pointer can be garbage collected if no managed reference to it remains.
		/// </summary>
		protected RenleliaEffectChangeEventHandler_internal internal_cb_instance;
		public abstract bool init_internal_callback(RenleliaEffectChangeEventHandler_internal cb);
		public abstract bool init();
		public abstract bool Deinit();
		public abstract bool initEndpoint(string szEndpointId);
		public abstract bool UpdateSupportProperty(string szEndpointId);
		public abstract bool IsSupport();
		public abstract bool RestoreDefault();
		public abstract bool IsSupport(string szEndpointId);

		/// <summary>
		/// The setters return void, so a failed write is not reported to the caller; reading back
		/// with the matching getter is the only way this contract offers to confirm a change.
		/// </summary>
		public abstract bool ForteMicAECEnable_get(string ep);
		public abstract void ForteMicAECEnable_set(string ep, bool enable);

		public abstract bool ForteMicBFEnable_get(string ep);
		public abstract void ForteMicBFEnable_set(string ep, bool enable);

		public abstract bool ForteMicNSEnable_get(string ep);
		public abstract void ForteMicNSEnable_set(string ep, bool enable);

		public abstract bool ForteMicFFPEnable_get(string ep);
		public abstract void ForteMicFFPEnable_set(string ep, bool enable);

		public abstract bool ForteMicKSSEnable_get(string ep);
		public abstract void ForteMicKSSEnable_set(string ep, bool enable);

		public abstract bool ForteMicVREnable_get(string ep);
		public abstract void ForteMicVREnable_set(string ep, bool enable);

		public abstract bool ForteMicBYPASSEnable_get(string ep);
		public abstract void ForteMicBYPASSEnable_set(string ep, bool enable);

		public abstract bool ForteMicOnlyMyVoiceEnable_get(string ep);
		public abstract void ForteMicOnlyMyVoiceEnable_set(string ep, bool enable);

		public abstract bool ForteMicMultiVoiceEnable_get(string ep);
		public abstract void ForteMicMultiVoiceEnable_set(string ep, bool enable);

		public abstract bool ForteMicFollowMyVoiceEnable_get(string ep);
		public abstract void ForteMicFollowMyVoiceEnable_set(string ep, bool enable);

		public abstract bool ForteSpeakerNSEnable_get(string ep);
		public abstract void ForteSpeakerNSEnable_set(string ep, bool enable);

		public abstract bool ForteHowlingDetectionEnable_get(string ep);
		public abstract void ForteHowlingDetectionEnable_set(string ep, bool enable);

		public abstract bool IsForteMicAECSupport_get(string ep);
		public abstract bool IsForteMicBFSupport_get(string ep);
		public abstract bool IsForteMicNSSupport_get(string ep);
		public abstract bool IsForteMicFFPSupport_get(string ep);
		public abstract bool IsForteMicKSSSupport_get(string ep);
		public abstract bool IsForteMicVRSupport_get(string ep);
		public abstract bool IsForteMicBYPASSSupport_get(string ep);
		public abstract bool IsForteMicOnlyMyVoiceSupport_get(string ep);
		public abstract bool IsForteMicMultiVoiceSupport_get(string ep);
		public abstract bool IsForteMicFollowMyVoiceSupport_get(string ep);
		public abstract bool IsForteSpeakerNSSupport_get(string ep);
		public abstract bool IsForteHowlingDetectionSupport_get(string ep);

		public abstract bool IsForteMicAECVisible_get(string ep);
		public abstract bool IsForteMicBFVisible_get(string ep);
		public abstract bool IsForteMicNSVisible_get(string ep);
		public abstract bool IsForteMicFFPVisible_get(string ep);
		public abstract bool IsForteMicKSSVisible_get(string ep);
		public abstract bool IsForteMicVRVisible_get(string ep);
		public abstract bool IsForteMicBYPASSVisible_get(string ep);
		public abstract bool IsForteMicOnlyMyVoiceVisible_get(string ep);
		public abstract bool IsForteMicMultiVoiceVisible_get(string ep);
		public abstract bool IsForteMicFollowMyVoiceVisible_get(string ep);
		public abstract bool IsForteSpeakerNSVisible_get(string ep);
		public abstract bool IsForteHowlingDetectionVisible_get(string ep);
		public abstract bool IsForteHowlingEliminateDone_get(string ep);
		/// <summary>
		/// Unlike the per-feature getters, these return a bool status and deliver their values as
		/// int out parameters, which C# requires every implementation to assign before returning.
		/// </summary>
		public abstract bool GetFMUIType(string ep, out int iRetType);
		public abstract bool GetSupportedModes(string ep, out int ret_is_PrivateMode_support, out int ret_is_ShareMode_support, out int ret_is_EnvMode_support);
		/// <summary>
		/// Returns seven feature states in one call, in the out parameter order BF, AEC, NS, FFP,
		/// KSS, VR, BYPASS, which differs from the getter order above, where AEC comes before BF.
		/// </summary>
		public abstract bool GetAllSettings(string ep, out int ret_BF, out int ret_AEC, out int ret_NS, out int ret_FFP, out int ret_KSS, out int ret_VR, out int ret_BYPASS);
	}
}
