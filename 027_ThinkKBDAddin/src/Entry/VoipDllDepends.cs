/*
 * Exposes four functions of the native UtilityVoipInterface.dll as static delegate fields, which
 * callers invoke like ordinary methods. Each field is built when the class is first used, by
 * passing the DLL path and a matching MethodTemplate member to
 * RuntimeFullPathDllImport.CreatePInvokeMethod.
 */
using System.IO;
using System.Reflection;
using Evritra.RuntimeFullPathDllImport;

namespace ThinkKBDAddin.Entry
{
	internal static class VoipDllDepends
	{
		/// <summary>
		/// The DLL is looked for in the folder of this assembly. This field must stay above the
		/// delegate fields, because static initializers run in textual order and they would
		/// otherwise receive a null path.
		/// </summary>
		private static string utilityInterfacePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\UtilityVoipInterface.dll";

		public static VoipDllDepends.GetKeyboardVersionDelegate GetKeyboardVersion = RuntimeFullPathDllImport<VoipDllDepends.GetKeyboardVersionDelegate>.CreatePInvokeMethod(VoipDllDepends.utilityInterfacePath, new VoipDllDepends.GetKeyboardVersionDelegate(MethodTemplate.UT_IF_GetKeyboardVersion));

		public static VoipDllDepends.GetSupportedAppCountDelegate GetSupportedAppCount = RuntimeFullPathDllImport<VoipDllDepends.GetSupportedAppCountDelegate>.CreatePInvokeMethod(VoipDllDepends.utilityInterfacePath, new VoipDllDepends.GetSupportedAppCountDelegate(MethodTemplate.UT_IF_GetSupportedAppCount));

		public static VoipDllDepends.GetUserSelectedAppDelegate GetUserSelectedApp = RuntimeFullPathDllImport<VoipDllDepends.GetUserSelectedAppDelegate>.CreatePInvokeMethod(VoipDllDepends.utilityInterfacePath, new VoipDllDepends.GetUserSelectedAppDelegate(MethodTemplate.UT_IF_GetUserSelectedApp));

		public static VoipDllDepends.SetUserSelectedAppDelegate SetUserSelectedApp = RuntimeFullPathDllImport<VoipDllDepends.SetUserSelectedAppDelegate>.CreatePInvokeMethod(VoipDllDepends.utilityInterfacePath, new VoipDllDepends.SetUserSelectedAppDelegate(MethodTemplate.UT_IF_SetUserSelectedApp));

		public delegate uint GetKeyboardVersionDelegate();

		public delegate uint GetSupportedAppCountDelegate();

		/// <summary>
		/// Callers may omit isSysPermission, and the delegate then passes false.
		/// </summary>
		public delegate uint GetUserSelectedAppDelegate(bool isSysPermission = false);

		public delegate bool SetUserSelectedAppDelegate(uint index, bool isSysPermission = false);
	}
}
