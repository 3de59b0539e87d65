using System;
using System.Runtime.InteropServices;

namespace PlatformInterface
{
    /// <summary>
    /// Colour temperature through the AMD display library (ADL), over the native ADLInterface.dll
    /// beside the add-in.
    /// </summary>
    public class ADLInterfaceClient
    {
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ADLInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ADL_Initialize();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ADLInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ADL_UnInitialize();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ADLInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ADL_CheckDriverVersion();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ADLInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint ADL_GetColorTemperature();

        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        [DllImport("ADLInterface.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ADL_SetColorTemperature(int target, int current);

        /// <summary>0 when ADL is usable; -1 when not, also when the interface or the driver is not installed.</summary>
        public int Initialize()
        {
            try
            {
                return ADL_Initialize();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return -1;
            }
        }

        public void UnInitialize()
        {
            ADL_UnInitialize();
        }

        /// <summary>True when the installed graphics driver is 20.50 or later.</summary>
        public bool CheckDriverVersion()
        {
            return ADL_CheckDriverVersion();
        }

        public uint GetColorTemperature()
        {
            return ADL_GetColorTemperature();
        }

        public int SetColorTemperature(int target, int current)
        {
            return ADL_SetColorTemperature(target, current);
        }
    }
}
