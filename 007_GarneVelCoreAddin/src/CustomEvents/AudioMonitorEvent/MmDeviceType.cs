/*
 * Lists audio device connection types; Unknown is fixed at 255, the others are 0 through 3.
 */
namespace GarneVel.CoreAddin.CustomEvents.AudioMonitorEvent
{
    public enum MmDeviceType
    {
        AudioTypeInternal,
        AudioType3Point5Mm,
        AudioTypeBlueTooth,
        AudioTypeUsb,
        AudioTypeUnknown = 255,
    };
}
