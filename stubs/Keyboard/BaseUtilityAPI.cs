// Stand-in for the keyboard driver's utility interface (BaseUtilityAPI, BaseUtilErrorCode): the
// Fn-key, keyboard-version and privacy calls that the keyboard add-in's BaseUtilityAgent wraps.
// No keyboard driver is installed here, so every call fails as it does when the driver's library
// is missing; the agent's own failure path answers.
using System;

namespace Evritra.Keyboard.BaseUtility
{
    public enum BaseUtilErrorCode
    {
        SUCCESS
    }

    public static class BaseUtilityAPI
    {
        private static BaseUtilErrorCode NoDriver()
        {
            throw new DllNotFoundException("The keyboard driver's utility interface is not installed.");
        }

        public static BaseUtilErrorCode GetRainbowDllInstallDirectory(ref string directory) => NoDriver();
        public static BaseUtilErrorCode GetAppSelDlgInstallPath(ref string installPath) => NoDriver();
        public static BaseUtilErrorCode GetKeyboardLayoutOptions(ref uint options) => NoDriver();
        public static BaseUtilErrorCode GetFunctionState(ref uint state) => NoDriver();
        public static BaseUtilErrorCode GetKeyboardVersion(ref uint version) => NoDriver();
        public static BaseUtilErrorCode IsExecutable(string fileName) => NoDriver();
        public static BaseUtilErrorCode SelectPrimaryFunction(bool enable, ref bool reboot) => NoDriver();
        public static BaseUtilErrorCode SetFnKeyLocation(bool location, ref bool reboot) => NoDriver();
        public static BaseUtilErrorCode GetFnKeyLocation(ref bool location) => NoDriver();
        public static BaseUtilErrorCode GetFnAsCtrlState(ref uint value) => NoDriver();
        public static BaseUtilErrorCode SetFnAsCtrl(uint value) => NoDriver();
        public static BaseUtilErrorCode EnableFnSticky(bool enable) => NoDriver();
        public static BaseUtilErrorCode LockFnLock(bool lockFn) => NoDriver();
        public static BaseUtilErrorCode RestartMachine() => NoDriver();
        public static BaseUtilErrorCode GetShadowConfig(ref uint config) => NoDriver();
        public static BaseUtilErrorCode EnablePasswordPrivacy(bool windowsPassword, bool applicationPassword) => NoDriver();
        public static BaseUtilErrorCode SetShadowLevel(uint level) => NoDriver();
    }
}
