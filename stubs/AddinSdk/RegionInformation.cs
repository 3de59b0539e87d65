// Stand-in for the SDK's region information (Evritra.VantageService.Utilities.DeviceInformation.RegionInformation):
// the channel an app was delivered through, as metrics report it.
namespace Evritra.VantageService.Utilities.DeviceInformation.RegionInformation
{
    public enum DeliveryChannel
    {
        Unknown,
        Store,
        Preload
    }
}
