/*
 * Two payload classes for the LVF RPC. StructLayout Sequential keeps their fields in declaration
 * order, so each payload can be marshalled as a flat block. The post-processing payload holds the
 * function mode and image settings such as brightness, noise reduction, sharpness and contrast.
 * The configuration payload holds state, battery and power status, and two support flags.
 */
namespace ObmeRio.Models
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Post-processing payload of the LVF RPC (device property by device id)
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class LVFCTRL_POSTPROCESSING_RPCPAYLOAD
    {
        /// <summary>
        /// The reserved fields hold their places so the named fields after them stay at fixed
        /// offsets, which means reordering or removing any field changes the layout.
        /// </summary>
        public uint reserved1;
        public uint reserved2;
        public uint reserved3;
        public uint reserved4;
        public uint LvfCurrentFuncMode;
        public uint LvfYTnr;
        public uint LvfBrightness;
        public int lvfPOProfileId;
        public int LvfNoiseReductionY;
        public int LvfNoiseReductionCC;
        public int LvfSharpness;
        public int LvfSaturation;
        public int LvfContrast;
        public int LvfDisplaySplit;
        public uint LvfMode;
    }

    /// <summary>
    /// LVF configuration payload of the LVF RPC
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class LVF_CONFIGURATION_PAYLOAD
    {
        public uint reserved1;
        public uint reserved2;
        public uint reserved3;
        public uint reserved4;
        public uint reserved5;
        public uint reserved6;
        public uint reserved7;
        public uint reserved8;
        public uint reserved9;
        public uint LvfCurrentState;
        public uint LvfPOFuncMode;
        public uint LvfBatteryPercentage;
        public uint LvfPowerModeStatus;
        /// <summary>
        /// MarshalAs Bool marshals the flag as a 4-byte Win32 BOOL, where zero is false and nonzero
        /// is true.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool LvfIsDeviceSupported;
        [MarshalAs(UnmanagedType.Bool)]
        public bool LvfIsCameraSupported;
    }
}
