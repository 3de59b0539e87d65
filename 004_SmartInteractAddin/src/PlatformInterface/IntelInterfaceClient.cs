using System;
using System.Runtime.InteropServices;

namespace PlatformInterface
{
    /// <summary>
    /// Colour temperature through the Intel graphics driver, over the native IntelInterface.dll
    /// beside the add-in, which uses the driver's control library (IGCL) or its CUI service.
    /// </summary>
    public class IntelInterfaceClient
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("IntelInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int II_Initialize();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("IntelInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void II_UnInitialize();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("IntelInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint II_GetColorTemperature();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("IntelInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int II_SetColorTemperature(int target, int current);

        /// <summary>
        /// 0 when the control library (IGCL) is usable, 1 when the CUI service is, -1 when neither:
        /// also when the interface or the driver is not installed.
        /// </summary>
        public int Initialize()
        {
            try
            {
                return II_Initialize();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return -1;
            }
        }

        public void UnInitialize()
        {
            II_UnInitialize();
        }

        /// <summary>The temperature the panel shows, in kelvin; 0 when the driver gives none.</summary>
        public uint GetColorTemperature()
        {
            return II_GetColorTemperature();
        }

        public int SetColorTemperature(int target, int current)
        {
            return II_SetColorTemperature(target, current);
        }
    }
}
