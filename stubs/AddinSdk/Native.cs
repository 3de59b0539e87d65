// Stand-in for the add-in SDK's Win32 declarations (Evritra.VantageService.Utilities.Native):
// the process DPI awareness call of shcore.dll, which is absent off Windows.
using System.Runtime.InteropServices;

namespace Evritra.VantageService.Utilities.Native
{
    public static class NativeMethods
    {
        public const int PROCESS_PER_MONITOR_DPI_AWARE = 2;

        [DllImport("shcore.dll")]
        public static extern int SetProcessDpiAwareness(int value);
    }
}
