/*
 * A thin P/Invoke layer over GestureInner.dll using the cdecl convention. Its public static
 * methods forward capability queries, listen start and stop, setting changes and the Tof uninit
 * call to the native exports.
 */
using System.Runtime.InteropServices;

namespace SmartInteractAddin.ContractHandlers.SmartGesture
{
    public class SmartGestureWrapper
    {
        /// <summary>
        /// The feature types of GI_SettingControl, as the responder maps the setting keys.
        /// </summary>
        public const int TouchPad = 1;
        public const int TouchPanel = 2;
        public const int Tof = 3;

        /// <summary>
        /// AssemblyDirectory search means the DLL is looked for next to the add-in assembly rather
        /// than in the system folders.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GI_StartListen();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GI_CloseListen();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GI_SettingControl(int type, int val);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GI_GetTouchAbility(ref int pad, ref int panel);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GI_GetTofAbility(ref int tof);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("GestureInner.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void GI_UninitTof();

        /// <summary>
        /// The native call fills pad and panel through the refs, and its return code is passed
        /// straight back.
        /// </summary>
        public static int GetTouchCapability(ref int pad, ref int panel)
        {
            return GI_GetTouchAbility(ref pad, ref panel);
        }

        public static int GetTofCapability(ref int tof)
        {
            return GI_GetTofAbility(ref tof);
        }

        /// <summary>
        /// Returns 0 whatever GI_StartListen returns, because the native result is not passed on.
        /// StopGestureMonitor below behaves the same way.
        /// </summary>
        public static int StartGestureMonitor()
        {
            int ret = 0;
            GI_StartListen();
            return ret;
        }

        public static int StopGestureMonitor()
        {
            int ret = 0;
            GI_CloseListen();
            return ret;
        }

        /// <summary>
        /// The type is expected to be one of the constants above, and the native return value is
        /// discarded.
        /// </summary>
        public static void UpdateGestureSettings(int type, int val)
        {
           GI_SettingControl(type, val);
        }

        public static void UninitTofFusion()
        {
            GI_UninitTof();
        }
    }
}
