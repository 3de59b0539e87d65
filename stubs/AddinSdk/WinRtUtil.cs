// Stand-in for the SDK's WinRT helpers (Evritra.VantageService.Utilities.WinRTHelper.WinRtUtil): the
// package family name of a running process, through kernel32's GetPackageFamilyName.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.VantageService.Utilities.WinRTHelper
{
    public static class WinRtUtil
    {
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>The process's package family name, or null when it has none or cannot be opened.</summary>
        public static string GetPackageFamilyName(uint processId)
        {
            var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                uint length = 256;
                var name = new StringBuilder((int)length);
                return GetPackageFamilyName(process, ref length, name) == 0 ? name.ToString() : null;
            }
            finally
            {
                CloseHandle(process);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPackageFamilyName(IntPtr process, ref uint length, StringBuilder name);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
