/*
 * Camera controller kinds, extended control kinds with fixed numbers, and a contract to check and
 * toggle background blur and auto framing.
 */
namespace BrivoRix.ContractHandlers.Meet
{
    public enum ControllerType
    {
        VideoProcAmp,
        CameraControl,
        ExtendedCameraControl,
        /// <summary>
        /// Other is pinned to int.MaxValue so it stays apart from the implicit values 0 to 2 above.
        /// </summary>
        Other = int.MaxValue
    }
    public enum ExtendedControlKind
    {
        VideoHdr = 30,
        BackgroundSegmentation = 41,
        DigitalWindow = 43,
    }
    public interface IMep
    {
        bool IsBackgroundBlurAvailable();
        bool IsAutoFramingAvailable();
        void BackgroundBlur(bool enable);
        void AutoFraming(bool enable);
    }
}
