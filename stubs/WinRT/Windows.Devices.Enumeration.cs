// Stand-in for the WinRT device enumeration (Windows.Devices.Enumeration.DeviceInformation.FindAllAsync).
// No Windows device interfaces exist here: a query finds no device, as on a machine without one.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceClass
    {
        All,
        AudioCapture,
        AudioRender,
        PortableStorageDevice,
        VideoCapture,
        ImageScanner,
        Location
    }

    public enum Panel
    {
        Unknown,
        Front,
        Back,
        Top,
        Bottom,
        Left,
        Right
    }

    public sealed class EnclosureLocation
    {
        public Panel Panel { get; set; }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; set; }
        public EnclosureLocation EnclosureLocation { get; set; }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(DeviceClass deviceClass) =>
            Task.FromResult(new DeviceInformationCollection()).AsAsyncOperation();
    }

    public sealed class DeviceInformationCollection : List<DeviceInformation>
    {
    }
}
