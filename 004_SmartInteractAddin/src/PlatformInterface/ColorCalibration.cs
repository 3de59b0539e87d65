using System.Runtime.InteropServices;

namespace PlatformInterface
{
    /// <summary>
    /// Colour temperature through the panel's colour calibration, over the native ColorCalibration.dll
    /// beside the add-in. Used on allow-listed machines only.
    /// </summary>
    public class ColorCalibration
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ColorCalibration.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint CC_GetColorTemperature(bool fromDevice);

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ColorCalibration.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CC_SetColorTemperature(int target, int current, int remove);

        /// <summary>
        /// The temperature the panel shows, in kelvin; fromDevice reads the device instead of the
        /// last value applied. 0 when no value can be read.
        /// </summary>
        public uint GetColorTemperature(bool fromDevice)
        {
            return CC_GetColorTemperature(fromDevice);
        }

        /// <summary>
        /// Moves the panel from current to target kelvin; remove 1 applies it without a transition.
        /// </summary>
        public int SetColorTemperature(int target, int current, int remove)
        {
            return CC_SetColorTemperature(target, current, remove);
        }
    }
}
